/*
 * Sends text commands to a card encoder server over TCP, using semicolon-separated fields. KeyPost
 * reads the stay dates, room, encoder number and action from a JSON object. WriteKey and ReadKey
 * build a command from those properties and hand it to Send. Send connects with the configured
 * address and timeouts, sends the text, reads one reply and scans it for result codes. Errors,
 * including connection failures, are left in ErrorMessage instead of being thrown.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Web;
using System.Collections.Generic;

namespace evleVex
{
    class KeyVisioline
    {
        private string _KeyPost;
        private Dictionary<string, string> _KeyPostJson;
        /// <summary>
        /// Send reloads the address, port and timeouts from preferences on every call, so values
        /// set on these properties beforehand are replaced.
        /// </summary>
        public string ServerIP { get; set; }
        public int PortNo { get; set; }
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public bool SetTimeout { get; set; }
        /// <summary>
        /// Empty after a send whose reply held no error code; otherwise it holds the failing result
        /// field or the exception message.
        /// </summary>
        public string ErrorMessage { get; set; }
        public string SendMessage { get; set; }
        public string ReceiveMessage { get; set; }
        public string Action { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string RoomNumber { get; set; }
        public string EncoderNumber { get; set; }

        public KeyVisioline()
        {
            SendMessage = "";
            ReceiveMessage = "";
            ErrorMessage = "";
        }
        public string KeyPost
        {
            get { return _KeyPost; }
            set
            {
                Setting.Log("KeyPost:" + value);
                _KeyPost = value;
                _KeyPostJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                // Each missing key becomes an empty string rather than an error.
                StartDate = _KeyPostJson.ContainsKey("StartDate") ? _KeyPostJson["StartDate"] : "";
                EndDate = _KeyPostJson.ContainsKey("EndDate") ? _KeyPostJson["EndDate"] : "";
                RoomNumber = _KeyPostJson.ContainsKey("RoomNumber") ? _KeyPostJson["RoomNumber"] : "";
                EncoderNumber = _KeyPostJson.ContainsKey("EncoderNumber") ? _KeyPostJson["EncoderNumber"] : "";
                Action = _KeyPostJson.ContainsKey("Action") ? _KeyPostJson["Action"] : "";

                Setting.Log("StartDate:" + StartDate);
                Setting.Log("EndDate:" + EndDate);
                Setting.Log("RoomNumber:" + RoomNumber);
                Setting.Log("EncoderNumber:" + EncoderNumber);
                Setting.Log("Action:" + Action);

            }
        }
        public void Send()
        {
            Setting.Log("StartDate Send");
            Setting.Log("SendMessage:" + SendMessage);

            // This check runs before the try, so an empty message leaves ReceiveMessage from the
            // last send in place.
            if (SendMessage == "")
            {
                ErrorMessage = "The send message is empty!";
                return;
            }
            TcpClient tcpClient = null;
            try
            {
                ErrorMessage = "";
                ReceiveMessage = "";
                ServerIP = Setting.Preference.VisiolineIP;
                PortNo = int.Parse(Setting.Preference.VisiolinePort);
                // When SetTimeout is false, the socket keeps its default send and receive
                // timeouts.
                SetTimeout = Setting.Preference.SetTimeout;
                SendTimeout = Setting.Preference.SendTimeout;
                ReceiveTimeout = Setting.Preference.ReceiveTimeout;

                Setting.Log("Server : " + this.ServerIP + ":" + this.PortNo);
                Setting.Log("Timeout : " + (this.SetTimeout ? this.SendTimeout + ", " + this.ReceiveTimeout : "No"));
                tcpClient = new TcpClient(this.ServerIP, this.PortNo);
                if (SetTimeout)
                {
                    tcpClient.SendTimeout = this.SendTimeout;
                    tcpClient.ReceiveTimeout = this.ReceiveTimeout;
                }
                NetworkStream networkStream = tcpClient.GetStream();
                byte[] bytesToSend = ASCIIEncoding.ASCII.GetBytes(this.SendMessage);

                networkStream.Write(bytesToSend, 0, bytesToSend.Length);
                byte[] bytesToRead = new byte[tcpClient.ReceiveBufferSize];
                networkStream.ReadTimeout = 10000;
                // Only one Read is made, so ReceiveMessage holds exactly what that call returns.
                int bytesRead = networkStream.Read(bytesToRead, 0, tcpClient.ReceiveBufferSize);
                ReceiveMessage = Encoding.ASCII.GetString(bytesToRead, 0, bytesRead);
                string[] _ReceiveMessage = ReceiveMessage.Split(';');
                foreach (string message in _ReceiveMessage)
                {
                    // Fields starting with RC are result codes. Any that does not start with RC0
                    // or RC13 sets ErrorMessage, and when there are several the last one wins: a
                    // reply CCA;RC5; gives ErrorMessage RC5, while RC0 or RC13 leave it empty.
                    if (message.StartsWith("RC") && !message.StartsWith("RC0") && !message.StartsWith("RC13"))
                    {
                        ErrorMessage = message;
                        Setting.Log("Error : " + ErrorMessage);
                    }
                }
                Setting.Log("Received : " + ReceiveMessage);
            }
            catch (Exception err)
            {
                // Connection, timeout and read failures are stored here, not thrown.
                ErrorMessage = err.Message;
                Setting.Log("Error : " + ErrorMessage);
            }
            finally
            {
                tcpClient?.Close();
            }
        }

        public void WriteKey()
        {
            Setting.Log("WriteKey");
            // A semicolon in any value would split it into extra fields of the command, so such
            // data is refused before anything is sent.
            if (ContainsSeparator(EncoderNumber, StartDate, EndDate, RoomNumber))
            {
                ErrorMessage = "Key data must not contain ';'";
                Setting.Log("Error : " + ErrorMessage);
                return;
            }
            // With encoder 2, room 101 and dates S and E, the command is
            // CCA;AM1;EA2;CIS;COE;GR101;.
            SendMessage = "CCA;AM1;EA" + EncoderNumber + ";CI" + StartDate + ";CO" + EndDate + ";GR" + RoomNumber + ";";
            Send();
        }
        public void ReadKey()
        {
            Setting.Log("ReadKey");
            if (ContainsSeparator(EncoderNumber))
            {
                ErrorMessage = "Key data must not contain ';'";
                Setting.Log("Error : " + ErrorMessage);
                return;
            }
            // Reading needs only the encoder number; the other fields are fixed text.
            SendMessage = "CCB;EA" + EncoderNumber + ";AM1;TAPYN01;";
            Send();
        }
        private static bool ContainsSeparator(params string[] values)
        {
            foreach (string value in values)
            {
                // Null values are skipped, so they count as containing no separator.
                if (value != null && value.IndexOf(';') >= 0)
                {
                    return true;
                }
            }
            return false;
        }
        public void EraseKey()
        {

        }
    }
}
