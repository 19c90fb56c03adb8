/*
 * Turns a JSON request into one or more lock cards. The KeyPost setter parses the request into
 * dates, client, reservation and a room list. ReadCardNumber shows a modal dialog while the serial
 * DataReceived handler collects one 7-byte frame per room and stores each card number. SetKeyData
 * then creates the client, creates or updates the reservation and, for the writeKey action,
 * registers the card over TCP. KeyPost must be set before ReadCardNumber or SetKeyData, since both
 * read _Rooms, and OpenTcp must run before any request, since GetJsonData sends on _Socket using
 * length-prefixed JSON frames.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading;

namespace evleVex
{
    class KeyCalirom
    {
        /// <summary>
        /// Created anew by each ReadCardNumber call; the serial handler drives it through
        /// BeginInvoke.
        /// </summary>
        private KeyMessage _KeyMessageForm;
        /// <summary>
        /// Position within the current 7-byte frame in _KeyCardRead; it is reset for each new card.
        /// </summary>
        private int _KeyCardBytesRead = 0;
        private byte[] _KeyCardRead;
        private long _CardNumber;
        private string _CardId;
        private string _ReservationId;
        private string _StartDate;
        private string _EndDate;
        private string _Details;
        private string _RoomNumber;
        private string _ClientId;
        private bool _ReturnClientId;
        private string _Action;
        /// <summary>
        /// Set by ReadCardNumber and cleared on the UI thread after the last card; while false,
        /// incoming serial bytes are still read from the port but discarded.
        /// </summary>
        private bool isReadingKey = false;

        /// <summary>
        /// The raw request text, kept alongside its parsed flat string dictionary below.
        /// </summary>
        private string _KeyPost;
        private Dictionary<string, string> _KeyPostJson;

        /// <summary>
        /// One entry per card to encode. CardNumber is filled by the serial handler as a decimal
        /// string and later parsed back to a number by SetKeyData.
        /// </summary>
        public class RoomData
        {
            public string ID { get; set; }
            public string RoomNo { get; set; }
            public string ReservationId { get; set; }
            public string CardNumber { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
        }

        private RoomData[] _Rooms;

        private struct SerialConnectionData
        {
            public String PortName;
            public Int32 BaudRate;
            public Parity Parity;
            public Int32 DataBits;
            public StopBits StopBits;
            public Handshake Handshake;
        }

        private struct TcpConnectionData
        {
            public String IP;
            public String Port;
            public String Token;
        }

        /// <summary>
        /// _CardsLength mirrors _Rooms.Length as set by KeyPost; _CurrentCardRead is the index of
        /// the room whose card is awaited.
        /// </summary>
        int _CardsLength;
        int _CurrentCardRead;

        SerialConnectionData _SerialConnectionData;
        TcpConnectionData _TcpConnectionData;

        private SerialPort _SerialPort;
        private Socket _Socket;
        /// <summary>
        /// The 5-byte block that EncodeToJson cuts from a reply starting 0,0,0,2; SetKeyData sends
        /// it back after writing a key.
        /// </summary>
        private byte[] _TcpDataConection;

        /// <summary>
        /// Settings are copied from Setting.Preference once here, so later preference changes do
        /// not reach an existing instance.
        /// </summary>
        public KeyCalirom()
        {

            _SerialConnectionData.PortName = Setting.Preference.KeyPortName;
            _SerialConnectionData.BaudRate = Setting.Preference.KeyBaudRate;
            _SerialConnectionData.Parity = Setting.Preference.KeyParity;
            _SerialConnectionData.DataBits = Setting.Preference.KeyDataBits;
            _SerialConnectionData.StopBits = Setting.Preference.KeyStopBits;
            _SerialConnectionData.Handshake = Setting.Preference.KeyHandshake;

            _TcpConnectionData.IP = Setting.Preference.PostKeyIp;
            _TcpConnectionData.Port = Setting.Preference.PostKeyPort;

            // Sized to the 7-byte frame the serial handler assembles for each card.
            _KeyCardRead = new byte[7];
            _SerialPort = new SerialPort();

            /** 
             * Adaugare eveniment pentru citire date de la port Serial
             */

            Setting.Log("Adaugare eveniment DataReceived");
            // SerialPort raises DataReceived on a secondary thread, which is why the handler
            // reaches the dialog through BeginInvoke.
            _SerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(SerialPort_DataReceived);
            _CardNumber = 0;
            _ReservationId = "";
            _ReturnClientId = false;
        }

        public string ClientId
        {
            get { return _ClientId; }
        }

        public bool ReturnClientId
        {
            get { return _ReturnClientId; }
        }

        public long CardNumber
        {
            get { return _CardNumber; }
            set { _CardNumber = value; }
        }

        public string CardId
        {
            get { return _CardId; }
            set { _CardId = value; }
        }

        public string Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        public string ReservationId
        {
            get { return _ReservationId; }
            set { _ReservationId = value; }
        }

        public string RoomNumber
        {
            get { return _RoomNumber; }
            set { _RoomNumber = value; }
        }

        public RoomData[] Rooms
        {
            get { return _Rooms; }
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

        /// <summary>
        /// Parsing throws if the text is not a flat JSON object. Keys that are missing leave the
        /// old values in place for the dates, while the other fields fall back to "" or "0".
        /// </summary>
        public string KeyPost
        {
            get { return _KeyPost; }
            set
            {
                _KeyPost = value;
                _KeyPostJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);

                // With no Token key, the assignment inside the false branch stores the placeholder
                // in the field, and that same value becomes the result.
                _TcpConnectionData.Token = _KeyPostJson.ContainsKey("Token") ? _KeyPostJson["Token"] : _TcpConnectionData.Token = "TCP_TOKEN_PLACEHOLDER";

                _Action = _KeyPostJson.ContainsKey("Action") ? _KeyPostJson["Action"] : "";

                if (_KeyPostJson.ContainsKey("StartYear") && _KeyPostJson.ContainsKey("StartMonth") && _KeyPostJson.ContainsKey("StartDay") && _KeyPostJson.ContainsKey("StartHour") && _KeyPostJson.ContainsKey("StartMinute"))
                {
                    // Builds "20YY-MM-DD hh:mm:00" by concatenation without padding. StartYear
                    // "25" with StartMonth "3" gives "2025-3-…", so the parts must arrive already
                    // zero-padded.
                    _StartDate = "20" + _KeyPostJson["StartYear"];
                    _StartDate = _StartDate + "-" + _KeyPostJson["StartMonth"];
                    _StartDate = _StartDate + "-" + _KeyPostJson["StartDay"];
                    _StartDate = _StartDate + " " + _KeyPostJson["StartHour"];
                    _StartDate = _StartDate + ":" + _KeyPostJson["StartMinute"];
                    _StartDate += ":00";
                }

                if (_KeyPostJson.ContainsKey("EndYear") && _KeyPostJson.ContainsKey("EndMonth") && _KeyPostJson.ContainsKey("EndDay") && _KeyPostJson.ContainsKey("EndHour") && _KeyPostJson.ContainsKey("EndMinute"))
                {
                    _EndDate = "20" + _KeyPostJson["EndYear"];
                    _EndDate = _EndDate + "-" + _KeyPostJson["EndMonth"];
                    _EndDate = _EndDate + "-" + _KeyPostJson["EndDay"];
                    _EndDate = _EndDate + " " + _KeyPostJson["EndHour"];
                    _EndDate = _EndDate + ":" + _KeyPostJson["EndMinute"];
                    _EndDate += ":00";
                }
                _RoomNumber = _KeyPostJson.ContainsKey("Room") ? _KeyPostJson["Room"] : "";
                _Details = "Client: " + (_KeyPostJson.ContainsKey("Client") ? KeyPostJson["Client"] : "");
                // An empty or missing ClientId becomes "0", which SetKeyData and SetClient read as
                // a request to create a client.
                _ClientId = _KeyPostJson.ContainsKey("ClientId") && _KeyPostJson["ClientId"] != "" ? _KeyPostJson["ClientId"] : "0";
                _ReservationId = _KeyPostJson.ContainsKey("ReservationId") && _KeyPostJson["ReservationId"] != "" ? _KeyPostJson["ReservationId"] : "0";

                // "RoomsNumber" holds a JSON array nested as a string, giving one RoomData per
                // card. Without it, a single room is built from Room, ReservationId and the dates
                // above, without card.
                if (_KeyPostJson.ContainsKey("RoomsNumber"))
                {
                    Setting.Log(_KeyPostJson["RoomsNumber"]);
                    // Each array element maps by property name onto RoomData; elements without
                    // CardNumber leave it null until a card is read.
                    _Rooms = JsonConvert.DeserializeObject<List<RoomData>>(_KeyPostJson["RoomsNumber"]).ToArray();
                }
                else
                {
                    _Rooms = new RoomData[1];
                    _Rooms[0] = new RoomData();
                    _Rooms[0].RoomNo = _RoomNumber;
                    _Rooms[0].ReservationId = _ReservationId;
                    _Rooms[0].StartDate = _StartDate;
                    _Rooms[0].EndDate = _EndDate;
                }

                // Fixes how many frames ReadCardNumber waits for.
                _CardsLength = _Rooms.Length;
            }
        }

        public Dictionary<string, string> KeyPostJson
        {
            get { return _KeyPostJson; }
        }

        /// <summary>
        /// Parameters are applied only when the port is closed. On failure the port is closed and a
        /// plain Exception carrying only the message is thrown, so the original exception type does
        /// not reach the caller.
        /// </summary>
        private void OpenSerial(bool serialPortListen = false)
        {
            try
            {
                Setting.Log("Open Serial");
                /** Daca portul nu e deschis il deschidem */
                if (!_SerialPort.IsOpen)
                {
                    Setting.Log("Portul Serial nu e deschis!");
                    /** Setam toti parametri pentru portul Serial */
                    _SerialPort.PortName = _SerialConnectionData.PortName;
                    _SerialPort.BaudRate = _SerialConnectionData.BaudRate;
                    _SerialPort.DataBits = _SerialConnectionData.DataBits;
                    _SerialPort.Parity = _SerialConnectionData.Parity;
                    _SerialPort.StopBits = _SerialConnectionData.StopBits;
                    _SerialPort.Handshake = _SerialConnectionData.Handshake;

                    /** Deschidem portul Serial */
                    _SerialPort.Open();
                    Setting.Log("Portul " + _SerialConnectionData.PortName + "(Calirom) a fost deschis");

                }
                else
                {
                    Setting.Log("Portul Serial era deschis!");
                }
            }

            catch (Exception ex)
            {
                Setting.Log("Eroare la deschiderea portului " + _SerialConnectionData.PortName + ":\n" + ex.Message);
                if (_SerialPort.IsOpen)
                {
                    _SerialPort.Close();
                }
                throw new System.Exception(ex.Message);
            }
        }

        public void StartListenSerial()
        {
            try
            {
                // Closing an open port first forces OpenSerial into its closed-port branch, so the
                // stored parameters are applied again.
                if (_SerialPort.IsOpen)
                {
                    Setting.Log("Close Serial because it is open");
                    _SerialPort.Close();
                }
                this.OpenSerial(true);
            }
            catch (Exception ex)
            {
                Setting.Log("Error:" + ex.Message);
                if (_SerialPort.IsOpen)
                {
                    _SerialPort.Close();
                }
                throw new System.Exception(ex.Message);
            }

        }


        public void CloseSerial()
        {
            if (_SerialPort.IsOpen)
            {
                Setting.Log("Close Serial port for Key: ");
                _SerialPort.Close();
            }
        }

        /** 
         * Date de la port Serial, apel functie din mesaj
         */
        public void SerialPort_DataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            /**
             * Read all available data from Serial
             */
            if (!_SerialPort.IsOpen)
                return;

            // The handler reads everything buffered on each event, even when no key is awaited, so
            // stray bytes are drained rather than left for the next card.
            int bytesToRead = _SerialPort.BytesToRead;

            byte[] KeyReceived = new byte[bytesToRead];

            int noRead = _SerialPort.Read(KeyReceived, 0, bytesToRead);

            if (noRead == 0) return;

            if (!isReadingKey) return;

            // Fills the frame across several events if bytes arrive in pieces; bytes past the
            // seventh in the same chunk are dropped.
            for (int i = 0; i < noRead; i++)
            {
                if (_KeyCardBytesRead >= 7) break;
                _KeyCardRead[_KeyCardBytesRead] = KeyReceived[i];
                Setting.Log("Receive Data Key (" + _KeyCardBytesRead + "," + i + ") :" + KeyReceived[i]);
                _KeyCardBytesRead++;
            }

            /** Ne intereseaza doar operatia de citire */
            if (_KeyCardBytesRead >= 7)
            {
                Setting.Log("Receive Key Card For Room (" + _Rooms[_CurrentCardRead].RoomNo + ") " + (_CurrentCardRead + 1));
                // The card number is bytes 2 to 5 read big-endian; bytes 0, 1 and 6 are not used.
                // Bytes 0,1,2,3 give 65536 + 512 + 3 = 66051.
                long cardNumberBox = _KeyCardRead[2] * 256L * 256L * 256L;
                cardNumberBox += _KeyCardRead[3] * 256L * 256L;
                cardNumberBox += _KeyCardRead[4] * 256L;
                cardNumberBox += _KeyCardRead[5];
                Setting.Log("Card NUmber: " + cardNumberBox);

                _Rooms[_CurrentCardRead].CardNumber = cardNumberBox.ToString();

                _CurrentCardRead++;

                // The byte count is reset only when another room is waiting, so the next frame
                // fills _KeyCardRead from its start.
                if (_CurrentCardRead < _CardsLength)
                {
                    _KeyCardBytesRead = 0;
                }

                // Form changes must run on the dialog's thread. The delegate checks
                // _CurrentCardRead again when it runs, either showing the next room or closing the
                // dialog with OK after the last card.
                _KeyMessageForm.BeginInvoke(new EventHandler(delegate
                {
                    if (_CurrentCardRead < _CardsLength)
                    {
                        _KeyMessageForm.SetRoom(_Rooms[_CurrentCardRead].RoomNo);
                    }
                    else
                    {
                        isReadingKey = false;
                        _KeyMessageForm.DialogResult = DialogResult.OK;
                        _KeyMessageForm.Close();
                    }
                }));
                // Holds this event thread for one second after each complete card.
                System.Threading.Thread.Sleep(1000);
                Setting.Log("SerialPort_DataReceived - KeyMessageForm.DialogResult is OK");
            }
        }

        /**
         * Metoda pentru a putea citi un card de la un cititor
         */
        public void ReadCardNumber()
        {
            // Counters are reset before the dialog opens so the handler starts from room 0. _Rooms
            // must hold at least one entry, and ShowDialog blocks until the handler or the user
            // closes the form.
            Setting.Log("ReadCardNumber - Start Read Key");
            isReadingKey = true;
            _KeyCardBytesRead = 0;
            _CurrentCardRead = 0;
            _KeyMessageForm = new KeyMessage("ShowDialog");
            _KeyMessageForm.SetRoom(_Rooms[0].RoomNo);
            // A temporary, non-topmost owner form parents the dialog and is disposed right after
            // it closes.
            using (Form owner = new Form { TopMost = false })
            {
                _KeyMessageForm.ShowDialog(owner);
            }
            _KeyMessageForm.Dispose();

            // Success requires both an OK result and every room having its card; otherwise the
            // read counts as cancelled.
            if (_KeyMessageForm.DialogResult == DialogResult.OK)
            {
                if (_CurrentCardRead < _CardsLength)
                {
                    throw new System.Exception("Operatia de citire card a fost anulata!");
                }
            }
            else
            {
                throw new System.Exception("Operatia de citire card a fost anulata!");
            }
        }

        public void OpenTcp()
        {
            // The IP must be an IPv4 literal, to match InterNetwork, and the port must parse as an
            // integer. Parse errors are not SocketExceptions and pass through unchanged.
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(_TcpConnectionData.IP), int.Parse(_TcpConnectionData.Port));

            _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _Socket.Connect(ipEndPoint);
                // This timeout, set once after connecting, also bounds every single-byte Receive
                // in GetJsonData at 10 seconds.
                _Socket.ReceiveTimeout = 10000;
                // Reads up to 6 bytes of the server's greeting only to log them; the content is
                // not checked.
                byte[] firstResponse = new byte[6];
                _Socket.Receive(firstResponse);
                Setting.Log("Received First Identification data: " + String.Join(", ", firstResponse));
            }
            catch (SocketException se)
            {
                _Socket.Close();
                throw new System.Exception(se.Message);
            }

        }

        public void CloseTcp()
        {
            _Socket.Close();
        }

        /// <summary>
        /// Builds the request envelope. params is a JSON object sent as a string value, so callers
        /// pass fields whose quotes are already escaped. For example, \"roomNumber\":\"101\"
        /// becomes "params":"{\"roomNumber\":\"101\"}". An empty string gives "params":"". The
        /// command is inserted unescaped.
        /// </summary>
        private string GetJson(string command, string parameters)
        {
            if (parameters != "")
            {
                parameters = "{" + parameters + "}";
            }

            return "{"
                    + "\"token\":\"" + EscapeJson(_TcpConnectionData.Token) + "\""
                    + ",\"command\":\"" + command + "\""
                    + ",\"params\":\"" + parameters + "\""
                    + "}";
        }

        private static string EscapeJson(string value)
        {
            // JsonConvert.ToString returns a quoted JSON literal; dropping its first and last
            // characters leaves just the escaped content, so a"b becomes a\"b. Null is treated as
            // empty.
            string quoted = JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Escapes twice because the value sits in a string inside the params string: a"b becomes
        /// a\"b, then a\\\"b.
        /// </summary>
        private static string EscapeParam(string value)
        {
            return EscapeJson(EscapeJson(value));
        }


        /// <summary>
        /// Frame layout: a 4-byte big-endian count of payload+5, the type byte 16, a 4-byte
        /// big-endian payload length, then the payload. A 20-byte JSON gives 0,0,0,25,16,0,0,0,20
        /// followed by the 20 bytes, 29 bytes in total.
        /// </summary>
        private byte[] EncodeToByte(string json)
        {
            // ISO-8859-1 maps each character to one byte, so the length fields count characters;
            // characters outside that set are encoded with the default replacement '?'.
            byte[] payload = Encoding.GetEncoding("iso-8859-1").GetBytes(json);

            byte[] lengthEncode;
            byte[] headLength = BitConverter.GetBytes(payload.Length + 5);

            Array.Reverse(headLength);

            byte messagePayloadID = 16;
            byte[] jsonLength = BitConverter.GetBytes(payload.Length);

            Array.Reverse(jsonLength);

            lengthEncode = new byte[payload.Length + 9];
            Array.Copy(headLength, 0, lengthEncode, 0, headLength.Length);
            lengthEncode[headLength.Length] = messagePayloadID;
            Array.Copy(jsonLength, 0, lengthEncode, headLength.Length + 1, jsonLength.Length);
            Array.Copy(payload, 0, lengthEncode, headLength.Length + jsonLength.Length + 1, payload.Length);

            return lengthEncode;
        }

        /// <summary>
        /// Returns the payload text of a reply. An optional prefix is skipped first: one byte if
        /// the first byte is nonzero, or a 5-byte keep-alive block starting 0,0,0,2. The header
        /// after that prefix matches EncodeToByte's layout.
        /// </summary>
        private string EncodeToJson(byte[] data)
        {
            byte[] bLength = new byte[4];
            String json;
            byte[] keepAliveData ={ 0, 0, 0, 2 };
            int remove = 0;

            try
            {
                Setting.Log("EncodeToJson - Start");
                Array.Copy(data, 0, bLength, 0, 4);

                if (bLength[0] > 0)
                {
                    Setting.Log("EncodeToJson - Delete First byte great than 0");
                    remove = 1;
                }

                // For a reply of 0,0,0,2,X followed by a normal frame, the first five bytes are
                // saved and remove becomes 5, so the length is read from bytes 10 to 13 and the
                // payload starts at byte 14.
                if (Enumerable.SequenceEqual(bLength, keepAliveData))
                {
                    Setting.Log("EncodeToJson - Delete Keep Alive data");
                    _TcpDataConection = new byte[5];
                    Array.Copy(data, _TcpDataConection, 5);
                    remove = 5;
                }

                Array.Copy(data, remove + 5, bLength, 0, 4);

                // The length travels big-endian and is reversed only on little-endian hosts before
                // BitConverter reads it.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bLength);

                Setting.Log("EncodeToJson - Length byte:" + String.Join(", ", bLength));

                int length = BitConverter.ToInt32(bLength, 0);

                Setting.Log("" + length);

                json = "";

                // Convert.ToChar maps each byte to the same code point, matching the ISO-8859-1
                // encoding used when sending. Only SocketException is caught, so a short buffer's
                // index error propagates.
                for (int i = remove + 9; i < (length + remove + 9); i++)
                {
                    json += Convert.ToChar(data[i]);
                }

                return json;

            }
            catch (SocketException se)
            {
                Setting.Log("EncodeToJson ERROR: " + se.Message);
                throw new System.Exception(se.Message);
            }
        }

        /**
         * Deserializeaza obj Json in Dictionary
         */
        private Dictionary<string, string> DeserializeJsonToDictionary(byte[] data)
        {
            // An empty reply yields an empty dictionary, so callers fail their own "data" check.
            // Any value that is a nested object or array makes deserialization throw, which is why
            // callers expect "data" as a JSON string or a bare number and parse it again.
            Setting.Log("DeserializeJsonToDictionary - data:" + String.Join(", ", data));
            try
            {
                Dictionary<string, string> deserialized;
                if (data.Length != 0)
                {
                    String json = EncodeToJson(data);
                    if (json == "-1")
                    {
                        throw new System.Exception(" EncodeToJsonData: Eroare to receive ( received -1)");
                    }
                    Setting.Log("Receive data:" + json);
                    deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }
                else
                {
                    deserialized = new Dictionary<string, string>();
                }
                return deserialized;
            }
            catch (SocketException se)
            {
                Setting.Log("DeserializeJsonToDictionary ERROR: " + se.Message);
                throw new System.Exception(se.Message);
            }
        }

        /// <summary>
        /// Runs command 203 only when no client id is known, sending fixed placeholder identity
        /// fields. It succeeds only when "data" is a JSON object whose error is "0"; then it stores
        /// the returned clientId and sets ReturnClientId.
        /// </summary>
        public void SetClient()
        {
            try
            {
                if (_ClientId == "0")
                {
                    Setting.Log("Sed Data Client for Add (203)");
                    string command = "203";
                    string parameters = "\\\"firstName\\\":\\\"Valvinex\\\"";

                    parameters += ",\\\"lastName\\\":\\\"PMS\\\"";
                    parameters += ",\\\"fathersInitial\\\":\\\"P\\\"";
                    parameters += ",\\\"foreignNational\\\":\\\"0\\\"";
                    parameters += ",\\\"idSeries\\\":\\\"1\\\"";
                    parameters += ",\\\"idNumber\\\":\\\"2\\\"";
                    parameters += ",\\\"CNP\\\":\\\"-\\\"";
                    parameters += ",\\\"placeOfBirth\\\":\\\"Romania\\\"";
                    parameters += ",\\\"phone\\\":\\\"-\\\"";
                    parameters += ",\\\"fax\\\":\\\"-\\\"";
                    parameters += ",\\\"mobile\\\":\\\"-\\\"";
                    parameters += ",\\\"email\\\":\\\"-\\\"";
                    parameters += ",\\\"citizenship\\\":\\\"RO\\\"";
                    parameters += ",\\\"address\\\":\\\"-\\\"";
                    parameters += ",\\\"details\\\":\\\"null\\\"";
                    Setting.Log("Set Client:" + parameters);
                    Dictionary<string, string> jsonData = GetJsonData(command, parameters);
                    Int32 jsonDataCheck;
                    // A "data" value that parses as an Int32 is an error code rather than a result
                    // object.
                    if (jsonData.ContainsKey("data") && !Int32.TryParse(jsonData["data"], out jsonDataCheck))
                    {
                        Dictionary<string, string> dataClient = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData["data"]);
                        if (dataClient["error"] == "0")
                        {
                            _ClientId = dataClient["clientId"];
                            _ReturnClientId = true;
                        }
                        else
                        {
                            throw new System.Exception("Eroare la scrierea rezervarii ( " + dataClient["error"] + " )!");
                        }
                    }
                    else
                    {
                        throw new System.Exception("Eroare la scrierea rezervarii ( " + jsonData["data"] + " )!");
                    }
                }
            }
            catch (SocketException se)
            {
                throw new System.Exception(se.Message);
            }
        }

        public void SetReservation()
        {
            try
            {

                // A ReservationId of "0" means a new reservation; any other value updates the
                // existing one.
                bool isAdd = _ReservationId == "0";
                string command;
                string parameters;

                if (isAdd)
                {
                    Setting.Log("Check If Exist Reservations for Room: " + _RoomNumber);
                    // Before adding, command 406 lists reservations on the room and each one is
                    // checked out with 407; the replies to those checkouts are only logged.
                    command = "406";
                    parameters = "\\\"roomNumber\\\":\\\"" + EscapeParam(_RoomNumber) + "\\\"";
                    Dictionary<string, string> jsonData = GetJsonData(command, parameters);
                    // A numeric "data" (an error code) or none lists no reservation to check out.
                    if (jsonData.ContainsKey("data") && !Int32.TryParse(jsonData["data"], out _))
                    {
                        foreach (Dictionary<String, String> res in JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(jsonData["data"]))
                        {
                            Setting.Log("Reservation: " + res["reservationId"]);
                            command = "407";
                            parameters = "\\\"reservationId\\\":\\\"" + EscapeParam(res["reservationId"]) + "\\\"";
                            jsonData = GetJsonData(command, parameters);
                            Setting.Log("Checkout reservation (" + res["reservationId"] + "): " + jsonData);
                        }
                    }
                }

                // Command 403 adds using clientId, and 404 updates using reservationId. Both send
                // the local time as reservationDate, the stored start and end dates, and the
                // single _RoomNumber rather than the _Rooms list.
                command = isAdd ? "403" : "404";
                parameters = isAdd ? "\\\"clientId\\\":\\\"" + EscapeParam(_ClientId) + "\\\"" : "\\\"reservationId\\\":\\\"" + EscapeParam(_ReservationId) + "\\\"";
                parameters += ",\\\"reservationDate\\\":\\\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\\\"";
                parameters += ",\\\"beginDate\\\":\\\"" + EscapeParam(_StartDate) + "\\\"";
                parameters += ",\\\"endDate\\\":\\\"" + EscapeParam(_EndDate) + "\\\"";
                parameters += ",\\\"details\\\":\\\"\\\"";
                parameters += ",\\\"roomNumbers\\\":\\\"" + EscapeParam(_RoomNumber) + "\\\"";
                Setting.Log("Set Reservation: " + parameters);
                Dictionary<string, string> jsonReservation = GetJsonData(command, parameters);
                Int32 jsonDataCheck;
                if (jsonReservation.ContainsKey("data") && !Int32.TryParse(jsonReservation["data"], out jsonDataCheck))
                {
                    Dictionary<string, string> dataRes = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonReservation["data"]);
                    if (dataRes["error"] == "0")
                    {
                        // Set through the property so that SetKey, run next, sends the new id.
                        if (isAdd) ReservationId = dataRes["reservationId"];
                    }
                    else
                    {
                        throw new System.Exception("Eroare la scrierea rezervarii ( " + dataRes["error"] + " )!");
                    }
                }
                else
                {
                    throw new System.Exception("Eroare la scrierea rezervarii ( " + jsonReservation["data"] + " )!");
                }

            }
            catch (SocketException se)
            {
                throw new System.Exception(se.Message);
            }
        }

        /// <summary>
        /// Sends command 407 for the current ReservationId; the reply is only logged and no error
        /// field is checked.
        /// </summary>
        public void CheckoutReservation()
        {
            string command = "407";
            string parameters = "\\\"reservationId\\\":\\\"" + EscapeParam(ReservationId) + "\\\"";
            Setting.Log("Send to checkout reservation (" + ReservationId + ")");
            Dictionary<string, string> jsonData = GetJsonData(command, parameters);
            Setting.Log("Checkout reservation (" + ReservationId + "): " + jsonData);
        }

        /// <summary>
        /// Sends one request, waits 500 ms, then reads the bytes buffered and on until the whole
        /// reply is in; each receive waits up to the socket's 10-second timeout.
        /// </summary>
        private Dictionary<string, string> GetJsonData(string _command, string _parameters)
        {
            string jsonData;
            byte[] bytesToSend;
            List<byte> bytesReceived = new List<byte>();

            try
            {

                jsonData = GetJson(_command, _parameters);
                Setting.Log("GetJsonData for: command " + _command + ", params " + _parameters);

                bytesToSend = EncodeToByte(jsonData);
                _Socket.Send(bytesToSend);
                Setting.Log("Data was sent");

                Thread.Sleep(500);

                // The loop runs while bytes are buffered or fewer bytes are held than ReplyLength
                // requires. That target grows as header bytes arrive, so a frame with a 40-byte
                // payload and no prefix stops at 49 bytes. Reads are one byte at a time, and a
                // timeout surfaces as a SocketException.
                while (_Socket.Available > 0 || bytesReceived.Count < ReplyLength(bytesReceived))
                {
                    byte[] bytebuffer = new byte[1];
                    if (_Socket.Receive(bytebuffer, 1, SocketFlags.None).Equals(1))
                    {
                        bytesReceived.Add(bytebuffer[0]);
                    }
                }
                byte[] finalBytesReceived = bytesReceived.ToArray<byte>();
                Setting.Log("Data was received:" + String.Join(", ", finalBytesReceived));

                Dictionary<string, string> deserialized = DeserializeJsonToDictionary(finalBytesReceived);
                Setting.Log("Data was encode");
                return deserialized;
            }
            catch (SocketException se)
            {
                Setting.Log("GetJsonData ERROR: " + se.Message);
                throw new System.Exception(se.Message);
            }

        }

        /// <summary>
        /// The bytes that the reply needs so far, read as EncodeToJson reads it: a leading byte or
        /// keep-alive block, then the 9-byte header whose last 4 bytes give the payload length.
        /// </summary>
        private static int ReplyLength(List<byte> data)
        {
            // At least 4 bytes are needed before the prefix can be told apart.
            if (data.Count < 4)
                return 4;
            int remove = data[0] > 0 ? 1 : 0;
            // The keep-alive check overrides the one-byte case. For 0,0,0,2 the header starts at
            // byte 5, so 14 bytes are needed before the length can be read.
            if (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 2)
                remove = 5;
            if (data.Count < remove + 9)
                return remove + 9;
            // Reassembles the big-endian payload length from the same bytes that EncodeToJson
            // reads.
            return remove + 9 + (data[remove + 5] << 24 | data[remove + 6] << 16 | data[remove + 7] << 8 | data[remove + 8]);
        }

        /// <summary>
        /// Command 154 lists the card's rooms, and command 151 fetches each room by roomId. The
        /// numbers are joined with no separator, so rooms 101 and 102 give "101102".
        /// </summary>
        private string GetRoomNumbersByCardId(string _cardId)
        {
            string roomNumbers = "";
            try
            {
                string parameters = "\\\"cardId\\\":\\\"" + EscapeParam(_cardId) + "\\\"";
                Dictionary<string, string> jsonData = GetJsonData("154", parameters);
                Int32 jsonDataCheck = 0;
                if (jsonData.ContainsKey("data") && !Int32.TryParse(jsonData["data"], out jsonDataCheck))
                {
                    foreach (Dictionary<string, string> data in JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(jsonData["data"]))
                    {
                        string roomId = data["roomId"];

                        parameters = "\\\"roomId\\\":\\\"" + EscapeParam(roomId) + "\\\"";
                        jsonData = GetJsonData("151", parameters);

                        Dictionary<string, string> roomData = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData["data"]);
                        roomNumbers += roomData["number"];
                    }
                }
                else
                {
                    // jsonDataCheck holds the parsed code when "data" was numeric, and 0 when
                    // "data" was missing, because TryParse was then skipped.
                    throw new System.Exception("GetRoomNumbersByCardId Error:  " + jsonDataCheck);
                }
            }
            catch (SocketException se)
            {
                Setting.Log("GetRoomNumbersByCardId ERROR: " + se.Message);
                throw new System.Exception("GetRoomIdByCardId: " + se.Message);
            }
            return roomNumbers;
        }


        public void SetCardReservation()
        {
            try
            {
                // The card number is a long and is inserted in decimal without escaping.
                string parameters = "\\\"cardNumber\\\":\\\"" + _CardNumber + "\\\"";
                Setting.Log("Send Card Number (" + _CardNumber + "): " + parameters);
                Dictionary<string, string> jsonData = GetJsonData("508", parameters);
                Int32 jsonDataCheck = 0;
                // A non-numeric "data" must carry cardId and reservationIds; an "error" key is
                // only logged and does not stop the method.
                if (jsonData.ContainsKey("data") && !Int32.TryParse(jsonData["data"], out jsonDataCheck))
                {
                    Dictionary<string, string> cardData = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData["data"]);
                    if (cardData.ContainsKey("error"))
                    {
                        Setting.Log("data object was deserialized with error = " + cardData["error"]);
                    }
                    CardId = cardData["cardId"];
                    // Only the first id of the comma-separated reservationIds list is kept.
                    List<string> reservations = cardData["reservationIds"].Split(new char[] { ',' }).ToList<string>();
                    _ReservationId = reservations[0];
                    _RoomNumber = GetRoomNumbersByCardId(CardId);
                }
                else
                {
                    // On failure, ReservationId becomes the error code as a string, or "0" when
                    // "data" was missing, since jsonDataCheck starts at 0.
                    ReservationId = jsonDataCheck.ToString();
                }

            }
            catch (SocketException se)
            {
                Setting.Log("SetCardReservation ERROR: " + se.Message);
                throw new System.Exception(se.Message);
            }

        }

        /// <summary>
        /// Command 501 enables the card for the reservation between the start and end dates. A
        /// nonzero error, a numeric "data" or a missing "data" each throw, with distinct messages.
        /// </summary>
        private void SetKey()
        {
            try
            {
                string command = "501";
                string parameters = "\\\"reservationId\\\":\\\"" + EscapeParam(_ReservationId) + "\\\"";
                parameters += ",\\\"cardNumber\\\":\\\"" + _CardNumber + "\\\"";
                parameters += ",\\\"enabled\\\":\\\"1\\\"";
                parameters += ",\\\"enabledDate\\\":\\\"" + EscapeParam(_StartDate) + "\\\"";
                parameters += ",\\\"expireDate\\\":\\\"" + EscapeParam(_EndDate) + "\\\"";
                Setting.Log("Set Key: " + parameters);
                Dictionary<string, string> jsonData = GetJsonData(command, parameters);
                Int32 jsonDataCheck;
                if (jsonData.ContainsKey("data") && !Int32.TryParse(jsonData["data"], out jsonDataCheck))
                {
                    Dictionary<string, string> dataKey = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData["data"]);
                    if (dataKey["error"] != "0")
                    {
                        throw new System.Exception("Eroare la scrierea cardului ( data['error']=" + dataKey["error"] + " )!");
                    }
                }
                else
                {
                    if (jsonData.ContainsKey("data"))
                        throw new System.Exception("Eroare la scrierea cardului ( data = " + jsonData["data"] + " )!");
                    else
                        throw new System.Exception("Eroare la scrierea cardului ( parametrul data lipseste )!");
                }
            }
            catch (SocketException se)
            {
                throw new System.Exception(se.Message);
            }
        }

        /**
         * Key functions
         */
        public void SetKeyData(int index = -1)
        {
            // With an index, the room's stored values replace the current ones. A null CardNumber
            // gives 0 through Convert.ToInt64, and a non-numeric one throws. With the default -1,
            // the values already set by KeyPost or SetCardReservation are used.
            try
            {
                if (index >= 0)
                {
                    RoomNumber = _Rooms[index].RoomNo;
                    CardNumber = Convert.ToInt64(_Rooms[index].CardNumber);
                    ReservationId = _Rooms[index].ReservationId;
                    StartDate = _Rooms[index].StartDate;
                    EndDate = _Rooms[index].EndDate;
                }

                // The client must exist before a new reservation, because command 403 sends
                // _ClientId; an existing reservation needs no client.
                if (_ClientId == "0" && _ReservationId == "0")
                {
                    Setting.Log("Set Client");
                    SetClient();
                }
                // Runs before SetKey, because adding a reservation stores the id that command 501
                // sends.
                SetReservation();

                //cerem sa facem encodarea pentru keycard
                //singurul lucru care difera la vechi este ca nu trimite mesaj pana ce nu
                //face scriere
                if (_Action == "writeKey")
                {
                    SetKey();
                    // The block exists only if some earlier reply began with 0,0,0,2, and it stays
                    // set for later calls on this instance.
                    if (_TcpDataConection != null)
                    {
                        _Socket.Send(_TcpDataConection);
                    }
                }

            }
            catch (SocketException se)
            {
                throw new System.Exception(se.Message);
            }
        }
    }
}
