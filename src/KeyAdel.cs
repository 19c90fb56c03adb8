using System;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Net;

namespace evleVex
{
    /// <summary>
    /// Holds one TCP connection to the lock system, opened in the constructor, and builds
    /// pipe-separated commands prefixed by the configured source and target addresses.
    /// </summary>
    class KeyAdel
    {
        private struct TcpConnectionData
        {
            public string IP;
            public string Port;
        }
        private TcpConnectionData _TcpConnectionData;
        private string _SourceAddress;
        private string _TargetAddress;
        private string _Action;
        private string _KeyPost;
        private System.Collections.Generic.Dictionary<string, string> _KeyPostJson;
        private System.Net.Sockets.Socket _Socket;
        private string _StartDate = "201710031245";
        private string _EndDate = "201710082353";
        private string _RoomNumber = "012201";

        public KeyAdel()
        {
            _TcpConnectionData.IP = Setting.Preference.PostKeyIp;
            _TcpConnectionData.Port = Setting.Preference.PostKeyPort;
            _SourceAddress = Setting.Preference.AdelSource;
            _TargetAddress = Setting.Preference.AdelTarget;
            // IPAddress.Parse and int.Parse throw on a malformed setting before the socket is
            // created.
            IPEndPoint IPE_END_POINT = new System.Net.IPEndPoint(IPAddress.Parse(_TcpConnectionData.IP), int.Parse(_TcpConnectionData.Port));
            _Socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _Socket.Connect(IPE_END_POINT);
            }
            catch (SocketException e)
            {
                // The socket is closed, and the error is rethrown as a plain Exception carrying
                // only the message, so callers cannot catch SocketException here.
                _Socket.Close();
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// action
        /// </summary>
        public string Action
        {
            get
            {
                return _Action;
            }
            set
            {
                _Action = value;
            }
        }

        /// <summary>
        /// KeyCode. RoomNumber for ADEL.
        /// </summary>
        public string RoomNumber
        {
            get
            {
                return _RoomNumber;
            }
            set
            {
                _RoomNumber = value;
            }
        }

        /// <summary>
        /// StartDate
        /// </summary>
        public string StartDate
        {
            get
            {
                return _StartDate;
            }
            set
            {
                _StartDate = value;
            }
        }

        /// <summary>
        /// EndDate
        /// </summary>
        public string EndDate
        {
            get
            {
                return _EndDate;
            }
            set
            {
                _EndDate = value;
            }
        }

        /// <summary>
        /// Json
        /// </summary>
        public string KeyPost
        {
            get
            {
                return _KeyPost;
            }
            set
            {
                _KeyPost = value;
                // KeyPost is parsed into a flat string map, so nested objects or arrays in the
                // JSON make deserialization throw and leave the dates, room and action unchanged.
                _KeyPostJson = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(value);

                if (
                _KeyPostJson.ContainsKey("StartYear") &&
                _KeyPostJson.ContainsKey("StartMonth") &&
                _KeyPostJson.ContainsKey("StartDay") &&
                _KeyPostJson.ContainsKey("StartHour") &&
                _KeyPostJson.ContainsKey("StartMinute")
                )
                {
                    // A date is only replaced when all five parts are present; otherwise the
                    // previous value stays. Parts are joined as given, so two-digit parts give 12
                    // digits, e.g. 17,10,03,12,45 -> "201710031245".
                    _StartDate = "20" + _KeyPostJson["StartYear"];
                    _StartDate += _KeyPostJson["StartMonth"];
                    _StartDate += _KeyPostJson["StartDay"];
                    _StartDate += _KeyPostJson["StartHour"];
                    _StartDate += _KeyPostJson["StartMinute"];
                }
                if (
                _KeyPostJson.ContainsKey("EndYear") &&
                _KeyPostJson.ContainsKey("EndMonth") &&
                _KeyPostJson.ContainsKey("EndDay") &&
                _KeyPostJson.ContainsKey("EndHour") &&
                _KeyPostJson.ContainsKey("EndMinute")
                )
                {
                    _EndDate = "20" + _KeyPostJson["EndYear"];
                    _EndDate += _KeyPostJson["EndMonth"];
                    _EndDate += _KeyPostJson["EndDay"];
                    _EndDate += _KeyPostJson["EndHour"];
                    _EndDate += _KeyPostJson["EndMinute"];
                }

                // Unlike the dates, a missing KeyCode or Action clears the field to an empty
                // string rather than keeping the earlier value.
                _RoomNumber = _KeyPostJson.ContainsKey("KeyCode") ? _KeyPostJson["KeyCode"] : "";
                _Action = _KeyPostJson.ContainsKey("Action") ? _KeyPostJson["Action"] : "";
            }
        }

        /// <summary>
        /// OpenSocket
        /// </summary>
        public void OpenSocket()
        {
            // A connected or closed socket can't connect again, so the old one is closed and a
            // new one connects; this works after the constructor and after CloseSocket alike.
            IPEndPoint IPE_END_POINT = new System.Net.IPEndPoint(IPAddress.Parse(_TcpConnectionData.IP), int.Parse(_TcpConnectionData.Port));
            _Socket.Close();
            _Socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _Socket.Connect(IPE_END_POINT);
            }
            catch (SocketException e)
            {
                _Socket.Close();
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// CloseSocket
        /// </summary>
        public void CloseSocket()
        {
            _Socket.Close();
        }

        /// <summary>
        /// Data encoding. Use ISO-8859-1 encoding to convert to byte. Then add 2 and 3 for STX and ETX.
        /// </summary>
        /// <param name="command">command string</param>
        /// <returns>byte data</returns>
        private byte[] EncodeToByte(string command)
        {
            // ISO-8859-1 maps each char to one byte; chars outside it become '?' instead of
            // failing.
            Byte[] Temp_Byte = Encoding.GetEncoding("iso-8859-1").GetBytes(command);
            // Frame is STX, payload, ETX, so the array is two bytes longer than the payload, e.g.
            // 5 payload bytes give 7.
            Byte[] Byte_Data = new byte[Temp_Byte.Length + 2];
            // 0x02
            Byte_Data[0] = 0x02;
            // Store original data
            Array.Copy(Temp_Byte, 0, Byte_Data, 1, Temp_Byte.Length);
            // 0x03
            Byte_Data[Byte_Data.Length - 1] = 0x03;

            return Byte_Data;
        }

        /// <summary>
        /// Send Data
        /// </summary>
        /// <param name="data">string</param>
        private void SendData(string data)
        {
            Byte[] Byte_Data = EncodeToByte(data);
            // A single Send call is made and its returned byte count is not checked; no reply is
            // read.
            _Socket.Send(Byte_Data);
        }

        /// <summary>
        /// Field value for the command text. A value may not hold the field separator or control characters.
        /// </summary>
        /// <param name="value">field value</param>
        /// <returns>field value</returns>
        private static string FieldValue(string value)
        {
            // Null passes through and concatenates as an empty field.
            if (value == null)
            {
                return value;
            }
            foreach (char c in value)
            {
                // Rejecting '|' keeps a value from splitting into extra fields, and rejecting
                // control chars keeps STX/ETX out of the payload.
                if (c == '|' || char.IsControl(c))
                {
                    throw new FormatException("Invalid character in key field value.");
                }
            }
            return value;
        }

        /// <summary>
        /// Write Key
        /// </summary>
        public void WriteKey()
        {
            // IKIPI|R012201|D201710031245|O201710082353|M01|Z1
            string Command = _SourceAddress + _TargetAddress + "I";
            Command += "|R" + FieldValue(this.RoomNumber);
            Command += "|D" + FieldValue(this.StartDate);
            Command += "|O" + FieldValue(this.EndDate);
            // M01 and Z1 are sent unchanged with every command.
            Command += "|M01";
            Command += "|Z1";
            SendData(Command);
        }

        /// <summary>
        /// Read Key
        /// </summary>
        public void ReadKey()
        {
            // IKIPB|R012201|M01|Z1
            string Command = _SourceAddress + _TargetAddress + "B";
            Command += "|R" + FieldValue(this.RoomNumber);
            Command += "|M01";
            Command += "|Z1";
            SendData(Command);
        }

        /// <summary>
        /// Erase Key
        /// </summary>
        public void EraseKey()
        {
            // IKIPE|M01|Z1
            string Command = _SourceAddress + _TargetAddress + "E";
            Command += "|M01";
            Command += "|Z1";
            SendData(Command);
        }
    }
}
