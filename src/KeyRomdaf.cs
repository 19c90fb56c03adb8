/*
 * Drives a USB card encoder through native calls in proRFL.dll. InitializeUSB opens the device.
 * WriteData then reads the card on the reader, checks the start of its contents, and issues a
 * guest card from the stored dates, lock number and company id, sounding the buzzer on success.
 * The stay data comes from the KeyPost setter, which parses a JSON object; until that is set, the
 * field initializers supply the values. Native failures surface as exceptions that carry the
 * returned code, and each step is written through Setting.Log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;


namespace evleVex
{
    /// <summary>
    /// Driver for the USB encoder behind romdaf\proRFL.dll, with flagUSB fixed at
    /// ROMDAF_TYPE_PROUSB. WriteData reads the card first and then writes the guest data onto it.
    /// </summary>
    class KeyRomdaf
    {
        byte flagUSB;
        /// <summary>
        /// Replaced with a new 74-byte array on every ReadData call before the native read fills
        /// it.
        /// </summary>
        byte[] buffCard;
        /// <summary>
        /// UTF-8 text of buffCard, used only for the prefix check in ReadData.
        /// </summary>
        string dataCard;
        private string _KeyPost;
        private Dictionary<string, string> _KeyPostJson;

        [DllImport(@"romdaf\proRFL.dll")]
        extern static int initializeUSB(byte fUSB);

        [DllImport(@"romdaf\proRFL.dll")]
        extern static int ReadCard(byte fUSB, byte[] buffData);

        [DllImport(@"romdaf\proRFL.dll")]
        extern static int GuestCard(byte fUSB, int dlsCoID, byte CardNo, byte dai, byte LLock, byte pdoors,
                                      byte[] BTime, byte[] ETime, byte[] LockNo, byte[] CardHexStr);

        [DllImport(@"romdaf\proRFL.dll")]
        extern static int Buzzer(byte fUSB, byte t);

        /// <summary>
        /// These defaults apply until KeyPost is set; WriteData ASCII-encodes each string into the
        /// byte arrays that GuestCard takes.
        /// </summary>
        private string _StartDate = "1710031245";
        private string _EndDate = "1710082345";
        private string _RoomNumber = "01010199";
        private int _CompanyId = 16711829;

        public KeyRomdaf()
        {
            flagUSB = Constants.ROMDAF_TYPE_PROUSB;
        }

        public void InitializeUSB()
        {
            try
            {
                Setting.Log("InitializeUSB() - initializeUSB (flagUSB=" + flagUSB.ToString() + ")");
                int intValue = KeyRomdaf.initializeUSB(flagUSB);
                Setting.Log("InitializeUSB() - Done");
                // Any non-zero return from the native call counts as failure and is reported with
                // its code.
                if (intValue != 0)
                {
                    throw new Exception("Initialize USB failure, Error Code is: " + intValue.ToString());
                }
            }
            catch(Exception e)
            {
                Setting.Log("InitializeUSB() - Error: " + e.Message);
                // After logging, the error is rethrown as a plain Exception that carries only the
                // message, so callers see one exception type whatever failed.
                throw new Exception(e.Message);
            }
        }
        private bool ReadData()
        {
            int intValue;
            buffCard = new byte[74];

            Setting.Log("ReadData() - ReadCard");
            intValue = KeyRomdaf.ReadCard(flagUSB, buffCard);
            if (intValue != 0)
            {
                // A non-zero ReadCard result means there is no usable card data; WriteData turns
                // this false into a Read Card failure exception.
                return false;
            }
            dataCard = System.Text.Encoding.UTF8.GetString(buffCard, 0, buffCard.Length);
            // The read counts as valid only when the decoded text starts with 551501; any other
            // content is rejected the same way as a failed native call.
            if (dataCard.Substring(0, 6) != "551501")
            {
                return false;
            }
            return true;
        }
        public void WriteData()
        {
            if (ReadData())
            {
                byte dai = 1;
                byte pdoors = 0;
                byte LLock = 1;
                byte CardNo = 0;

                byte[] BTime = System.Text.Encoding.ASCII.GetBytes(this._StartDate);
                byte[] ETime = System.Text.Encoding.ASCII.GetBytes(this._EndDate);
                byte[] LockNo = System.Text.Encoding.ASCII.GetBytes(this._RoomNumber);

                int intValue;

                Setting.Log("WriteData() - GuestCard");
                // buffCard from ReadData is passed as CardHexStr, which is why the read must come
                // first.
                intValue = KeyRomdaf.GuestCard(flagUSB, this._CompanyId, CardNo, dai, LLock, pdoors, BTime, ETime, LockNo, buffCard);

                // A non-zero GuestCard result throws here, so the buzzer sounds only after a
                // successful write.
                if (intValue != 0)
                {
                    throw new Exception("Guest Card failure, Error Code is: " + intValue.ToString());
                }
                Setting.Log("WriteData() - Buzzer");
                // flagUSB is only ever set to ROMDAF_TYPE_PROUSB, so this branch always runs.
                if (flagUSB == Constants.ROMDAF_TYPE_PROUSB)
                {
                    KeyRomdaf.Buzzer(flagUSB, 20);
                }
            }
            else
            {
                throw new Exception("Read Card failure");
            }
        }
        public string KeyPost
        {
            get { return _KeyPost; }
            set
            {
                _KeyPost = value;
                // If any start or end part is absent, the dictionary indexers below throw
                // KeyNotFoundException.
                _KeyPostJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);

                // The five start parts are appended in year, month, day, hour, minute order with
                // no separators, so the result is only as wide as the parts sent: a month sent as
                // 5 rather than 05 shortens it by one. EndDate is built the same way.
                _StartDate = _KeyPostJson["StartYear"];
                _StartDate += _KeyPostJson["StartMonth"];
                _StartDate += _KeyPostJson["StartDay"];
                _StartDate += _KeyPostJson["StartHour"];
                _StartDate += _KeyPostJson["StartMinute"];
                _EndDate = _KeyPostJson["EndYear"];
                _EndDate += _KeyPostJson["EndMonth"];
                _EndDate += _KeyPostJson["EndDay"];
                _EndDate += _KeyPostJson["EndHour"];
                _EndDate += _KeyPostJson["EndMinute"];
                // The lock number is the KeyCode with 99 appended, so KeyCode 010101 becomes
                // 01010199.
                _RoomNumber = _KeyPostJson["KeyCode"] + "99";
                // CoID is optional and falls back to the same id as the field initializer;
                // int.Parse throws FormatException if the value sent is not an integer.
                _CompanyId = int.Parse(_KeyPostJson.ContainsKey("CoID") ? _KeyPostJson["CoID"] : "16711829");
            }
        }
    }
}
