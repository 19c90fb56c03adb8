/*
 * Issues guest cards through a second native encoder library. The calls run in order: InitConnect
 * with the configured software path, then ReadCardNumber, which captures the serial of the card on
 * the reader into CardNumber, then WriteData. WriteData sends that serial with the room number and
 * stay window, and beeps on success. KeyPost fills the stay window and the hotel, floor and room
 * codes from JSON, and RoomNumber joins those three codes each time it is read. Any non-zero
 * native result becomes an exception, and GetError turns IssueGuestCard codes into text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;

namespace evleVex
{
    class KeyRomdafV2
    {
        /// <summary>
        /// ReadCardNumber sets this, or a caller sets it through CardNumber. WriteData needs it
        /// non-null, because Encoding.ASCII.GetBytes throws ArgumentNullException on null.
        /// </summary>
        private string _CardNumber;
        private string _KeyPost;
        private Dictionary<string, string> _KeyPostJson;

        [DllImport(@"romdafv2\MFDLL.dll")]
        extern static int initconnect(string path);

        [DllImport(@"romdafv2\MFDLL.dll")]
        extern static int GetCardNo(byte[] CardNo);

        [DllImport(@"romdafv2\MFDLL.dll")]
        extern static int ReadGuestCard(String Room, String MoreRoom, String subroom, String TLoss, String CBgnDate, String CEndDate, String CNum);

        [DllImport(@"romdafv2\MFDLL.dll")]
        extern static int IssueGuestCard(byte[] Room, byte[] MoreRoom, byte[] subroom, byte[] TLoss, byte[] CBgnDate, byte[] CEndDate, byte[] CNum);

        [DllImport(@"romdafv2\MFDLL.dll")]
        extern static int Beep(int Time);

        private string _StartDate = "1710031245";
        private string _EndDate = "1710082345";
        private string _RoomNumber = "01010199";
        /// <summary>
        /// RoomNumber joins the hotel, floor and room codes in that order; these defaults yield
        /// 010101 until KeyPost replaces them.
        /// </summary>
        private string _HotelCode = "01";
        private string _FloorCode = "01";
        private string _RoomCode = "01";

        public KeyRomdafV2()
        {

        }
        public void InitConnect()
        {
            try
            {
                Setting.Log("InitConnect() - initialize");
                // The path comes from user preferences, and any non-zero return is treated as a
                // failed connection.
                int i = initconnect(Setting.Preference.KeySoftwarePath);

                if (i != 0)
                {
                    throw new Exception("Connected failed with following code: " + i.ToString());
                }
                Setting.Log("InitConnect() - Done");
            }
            catch(Exception e)
            {
                Setting.Log("InitConnect() - Error: " + e.Message);
                // After logging, the error is rethrown as a plain Exception that carries only the
                // message.
                throw new Exception(e.Message);
            }
        }
        public void ReadCardNumber()
        {
            string str = "";
            // GetCardNo writes a zero-terminated ASCII serial into this buffer.
            byte[] CardNo = new byte[100];
            int iResult;
            int i = 0;

            Setting.Log("ReadData() - GetCardNo");
            iResult = GetCardNo(CardNo);

            if (iResult == 0)
            {
                // One character is copied per byte until the first zero byte, so the bytes for A
                // and B followed by a zero give CardNumber AB.
                while (i <= CardNo.Length && CardNo[i] != 0)
                {
                    str = str + Convert.ToChar(CardNo[i]).ToString();
                    i++;
                }
                this.CardNumber = str;
            }
            else
            {
                Setting.Log("ReadCardNumber() - Error at read the card number");
                // Any non-zero result leaves CardNumber as it was and throws.
                throw new Exception("Read card failed");
            }
        }
        public void WriteData()
        {
            int result = 1;
            // The additional room field is sent as an empty array, and the sub-room and TLoss
            // fields as the text 0.
            byte[] MoreRoom = System.Text.Encoding.ASCII.GetBytes("");
            byte[] SubRoom = System.Text.Encoding.ASCII.GetBytes("0");
            byte[] TLoss = System.Text.Encoding.ASCII.GetBytes("0");
            // RoomNumber is read once here and joins the hotel, floor and room codes as they stand
            // after the last KeyPost.
            byte[] RoomNo = System.Text.Encoding.ASCII.GetBytes(RoomNumber);
            byte[] BTime = System.Text.Encoding.ASCII.GetBytes(StartDate);
            byte[] ETime = System.Text.Encoding.ASCII.GetBytes(EndDate);
            byte[] CardNo = System.Text.Encoding.ASCII.GetBytes(CardNumber);

            try
            {
                Setting.Log("WriteData() - Write card");
                result = IssueGuestCard(RoomNo, MoreRoom, SubRoom, TLoss, BTime, ETime, CardNo);
                if (result != 0)
                {
                    // GetError maps the code to text; code 5 and any code not listed become Other
                    // error.
                    throw new Exception(this.GetError(result));
                }
                Setting.Log("WriteData() - Beep");
                Beep(1);
            }
            catch (Exception e)
            {
                // Any failure, including the mapped one above, is rethrown as a plain Exception
                // with the same message.
                throw new Exception(e.Message);
            }
        }
        private string GetError(int errorNumber)
        {
            string str = "";

            switch (errorNumber)
            {
                case 1:
                    str = "Comunication error";
                    break;
                case 2:
                    str = "Password length error";
                    break;
                case 3:
                    str = "Password error";
                    break;
                case 4:
                    str = "No card";
                    break;
                case 6:
                    str = "Room number error";
                    break;
                case 7:
                    str = "Addition room number error";
                    break;
                case 8:
                    str = "Room number missing";
                    break;
                case 9:
                    str = "Room not exist";
                    break;
                default:
                    str = "Other error";
                    break;
            }

            return str;
        }
        public string KeyPost
        {
            get { return _KeyPost; }
            set
            {
                _KeyPost = value;
                // Missing start or end parts make the dictionary indexers throw
                // KeyNotFoundException; the three codes further down are optional.
                _KeyPostJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);

                // The start parts are joined in year, month, day, hour, minute order with no
                // separators, and EndDate follows the same pattern.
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
                // RoomCode is kept exactly as sent, so its leading zeros stay; it falls back to 01
                // when absent.
                _RoomCode = _KeyPostJson.ContainsKey("RoomCode") ? _KeyPostJson["RoomCode"] : "01";
                // FloorCode and HotelCode go through int.Parse and back to text, which drops
                // leading zeros, so 02 becomes 2. A missing or empty value gives an empty code,
                // and non-numeric text throws FormatException.
                _FloorCode = _KeyPostJson.ContainsKey("FloorCode") && _KeyPostJson["FloorCode"] != "" ? int.Parse(_KeyPostJson["FloorCode"]).ToString() : "";
                _HotelCode = _KeyPostJson.ContainsKey("HotelCode") && _KeyPostJson["HotelCode"] != "" ? int.Parse(_KeyPostJson["HotelCode"]).ToString() : "";
            }
        }
        public string CardNumber
        {
            get { return _CardNumber; }
            set { _CardNumber = value; }
        }
        public string StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }
        public string EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }
        public string RoomNumber
        {
            // The codes are joined on every read with no separators; hotel 01, floor 02 and room
            // 05 from KeyPost give 1205.
            get { return _HotelCode + _FloorCode + _RoomCode; }
        }
    }
}
