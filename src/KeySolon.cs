/*
 * Talks to a lock management server over TCP using pipe-delimited text messages framed by STX and
 * ETX. A caller sets KeyPost with a JSON object, which picks the Action and copies and checks the
 * guest and reservation fields, then calls Execute, which maps the action to one or more numbered
 * commands. Each command passes through the same chain. SetSendMessage builds the request from the
 * shared properties, SendReciveData opens a fresh connection, sends the request and collects the
 * reply, and ParseResponseMessage checks framing and status and copies result fields into
 * properties such as CardID. Outcomes are reported through ErrorMessage and SolonStatus, and
 * Execute catches exceptions and stores their messages there.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Web;
using System.Collections.Generic;

namespace evleVex
{
    class KeySolon
    {
        /// <summary>
        /// OpenConection, SendReciveData and CloseConnection share these two fields, and
        /// SendReciveData replaces both for every command it sends.
        /// </summary>
        private TcpClient _TcpClient;
        private NetworkStream _NwStream;
        private string _KeyPost;
        /// <summary>
        /// The code tables are filled once in the constructor; ParseResponseMessage reads the error
        /// and card type tables to turn reply codes into text.
        /// </summary>
        private Dictionary<string, string> _KeyPostJson, _SolonErrorCode, _SolonResponseCode, _SolonCardTypeCode;

        public string ServerIP { get; set; }
        public int ServerPort { get; set; }
        public string AuthCode { get; set; }
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public bool SetTimeout { get; set; }
        /// <summary>
        /// ErrorMessage is the single channel for failures: empty means the last step succeeded,
        /// and each stage checks or overwrites it.
        /// </summary>
        public string ErrorMessage { get; set; }
        public string SendMessage { get; set; }
        public string ResponseMessage { get; set; }
        public string Action { get; set; }
        public string GuestID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ReservationID { get; set; }
        public string RoomCode { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string CardID { get; set; }
        public string CardType { get; set; }
        public string CardDetail { get; set; }
        public string GuestList { get; set; }
        public string ReservationList { get; set; }
        /// <summary>
        /// Holds OK or NOK, set only by a reply that passes the framing and status checks in
        /// ParseResponseMessage.
        /// </summary>
        public string SolonStatus { get; set; }

        public KeySolon()
        {
            SendMessage = "";
            ResponseMessage = "";
            ErrorMessage = "";
            // These placeholder guest values stand until a writeCard or updateReservation KeyPost
            // replaces them.
            GuestID = "EVVAREX_0001";
            FirstName = "Evvarex";
            LastName = "Booking";
            ServerIP = Setting.Preference.SolonIP;
            // If the configured port is not a number, int.Parse throws FormatException here,
            // before any code table is built.
            ServerPort = int.Parse(Setting.Preference.SolonPort);
            AuthCode = Setting.Preference.SolonAuthCode;
            SetSolonResponseCode();
            SetSolonErrorCode();
            SetSolonCardTypeCode();
        }
        private void SetSolonResponseCode()
        {
            _SolonResponseCode = new Dictionary<string, string>();
            _SolonResponseCode.Add("200", "Unknown command response");
            _SolonResponseCode.Add("201", "Retrieve RFID card serial number response");
            _SolonResponseCode.Add("202", "Retrieve details for RFID card response");
            _SolonResponseCode.Add("203", "Create guest card response");
            _SolonResponseCode.Add("204", "Wipe and deactivate RFID card response");
            _SolonResponseCode.Add("210", "Get guest list response");
            _SolonResponseCode.Add("211", "Add / edit guest response");
            _SolonResponseCode.Add("214", "Set guest PMS ID response");
            _SolonResponseCode.Add("220", "Get reservation list response");
            _SolonResponseCode.Add("221", "Add / edit reservation response");
            _SolonResponseCode.Add("222", "Delete reservation response");
            _SolonResponseCode.Add("223", "Restore reservation response");
            _SolonResponseCode.Add("224", "Set reservation PMS ID response");
        }
        private void SetSolonErrorCode()
        {
            // Keyed by the fourth field of a NOK reply; when the key is absent,
            // ParseResponseMessage falls back to a generic message that includes the raw code.
            _SolonErrorCode = new Dictionary<string, string>();
            _SolonErrorCode.Add("401", "Invalid request string");
            _SolonErrorCode.Add("402", "Invalid authentication code");
            _SolonErrorCode.Add("403", "Invalid command code");
            _SolonErrorCode.Add("404", "Invalid command parameter count");
            _SolonErrorCode.Add("406", "Database communication error");
            _SolonErrorCode.Add("407", "Invalid room code");
            _SolonErrorCode.Add("408", "Invalid common door code");
            _SolonErrorCode.Add("409", "The supplied");
            _SolonErrorCode.Add("410", "The supplied VALID_TO format is not supported");
            _SolonErrorCode.Add("411", "The specified validity interval is not valid");
            _SolonErrorCode.Add("412", "Guest’s first name was not provided");
            _SolonErrorCode.Add("413", "Guest’s last name was not provided");
            _SolonErrorCode.Add("414", "Guest’s third party PMS ID was not provided");
            _SolonErrorCode.Add("415", "Reservation’s third party PMS ID was not provided");
            _SolonErrorCode.Add("416", "No valid room codes were provided");
            _SolonErrorCode.Add("417", "The supplied FROM_DATE format is not supported");
            _SolonErrorCode.Add("418", "The supplied TO_DATE format is not supported");
            _SolonErrorCode.Add("419", "The specified stay interval is not valid");
            _SolonErrorCode.Add("420", "The supplied GUEST_PMS_ID was not found");
            _SolonErrorCode.Add("421", "The supplied RESERVATION_PMS_ID was not found");
            _SolonErrorCode.Add("422", "No room lock code has been set");
            _SolonErrorCode.Add("423", "No common door lock code has been set");
            _SolonErrorCode.Add("424", "The supplied INCLUDE_PAST_RESERVATIONS parameter is not valid");
            _SolonErrorCode.Add("425", "Guest’s SOLON.RM® ID was not provided");
            _SolonErrorCode.Add("426", "The supplied guest SOLON.RM® ID is not valid");
            _SolonErrorCode.Add("427", "Reservation’s SOLON.RM® ID was not provided");
            _SolonErrorCode.Add("428", "The supplied reservation SOLON.RM® ID is not valid");
            _SolonErrorCode.Add("429", "The supplied CARD ID is invalid");

        }
        private void SetSolonCardTypeCode()
        {
            // Keyed by the card type in a 202 reply, and used to add a readable label to
            // CardDetail.
            _SolonCardTypeCode = new Dictionary<string, string>();
            _SolonCardTypeCode.Add("300", "Unknown card");
            _SolonCardTypeCode.Add("301", "Guest access card");
            _SolonCardTypeCode.Add("302", "Housekepper access card");
            _SolonCardTypeCode.Add("303", "Maintenance access card");
            _SolonCardTypeCode.Add("304", "Administrator access card");
            _SolonCardTypeCode.Add("305", "Unknown access card");
            _SolonCardTypeCode.Add("311", "Card for reporting a lost RFID card");
            _SolonCardTypeCode.Add("312", "Card for reporting a found RFID card");
            _SolonCardTypeCode.Add("321", "Address card");
        }
        public string KeyPost
        {
            get { return _KeyPost; }
            set
            {
                _KeyPost = value;
                _KeyPostJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                // A missing Action becomes empty and lands in the default branch below, which sets
                // Wrong action sent.
                Action = _KeyPostJson.ContainsKey("Action") ? _KeyPostJson["Action"] : "";
                Setting.Log(_KeyPost);
                switch (Action)
                {
                    case "writeCard":
                    case "updateReservation":
                        // Missing keys become empty strings, which replace the placeholder values
                        // set in the constructor.
                        GuestID = _KeyPostJson.ContainsKey("GuestID") ? _KeyPostJson["GuestID"] : "";
                        FirstName = _KeyPostJson.ContainsKey("FirstName") ? _KeyPostJson["FirstName"] : "";
                        LastName = _KeyPostJson.ContainsKey("LastName") ? _KeyPostJson["LastName"] : "";
                        ReservationID = _KeyPostJson.ContainsKey("ReservationId") ? _KeyPostJson["ReservationId"] : "";
                        RoomCode = _KeyPostJson.ContainsKey("RoomCode") ? _KeyPostJson["RoomCode"] : "";
                        StartDate = _KeyPostJson.ContainsKey("StartDate") ? _KeyPostJson["StartDate"] : "";
                        EndDate = _KeyPostJson.ContainsKey("EndDate") ? _KeyPostJson["EndDate"] : "";
                        // Each empty field adds its own message ending in a semicolon, so missing
                        // GuestID and EndDate give GuestID is empty or missing;EndDate is empty or
                        // missing;.
                        ErrorMessage = (GuestID == "" ? "GuestID is empty or missing;" : "");
                        ErrorMessage += (FirstName == "" ? "FirstName is empty or missing;" : "");
                        ErrorMessage += (LastName == "" ? "LastName is empty or missing;" : "");
                        ErrorMessage += (ReservationID == "" ? "ReservationId is empty or missing;" : "");
                        ErrorMessage += (RoomCode == "" ? "RoomCode is empty or missing;" : "");
                        ErrorMessage += (StartDate == "" ? "StartDate is empty or missing;" : "");
                        ErrorMessage += (EndDate == "" ? "EndDate is empty or missing;" : "");
                        break;
                    case "deleteReservation":
                        ReservationID = _KeyPostJson.ContainsKey("ReservationId") ? _KeyPostJson["ReservationId"] : "";
                        // Delete needs only the reservation id; the other fields keep their
                        // previous values.
                        ErrorMessage = (ReservationID == "" ? "ReservationId is empty or missing" : "");
                        break;
                    case "readCard":
                    // The read actions take no input, and ErrorMessage is left as it was.
                    case "readSNCard":
                        break;
                    default:
                        ErrorMessage = "Wrong action sent";
                        break;

                }
            }
        }
        private void SetSendMessage(string _Command)
        {
            // Clearing here means each command starts without the previous command's error.
            ErrorMessage = "";
            // The layout is STX, auth code, command code, the command's fields, then ETX, all
            // joined by pipes; with auth code A1 and reservation R7, command 122 gives
            // STX|A1|122|R7|ETX.
            SendMessage = "STX|";
            SendMessage += AuthCode + "|";
            switch (_Command)
            {
                case "101":
                    SendMessage += "101|";
                    break;
                case "102":
                    SendMessage += "102|";
                    break;
                case "103":
                    SendMessage += "103|";
                    SendMessage += Field("GuestID", GuestID) + "|";
                    SendMessage += Field("ReservationId", ReservationID) + "|";
                    // This adds an empty field after the reservation id, so 103 carries three
                    // parameter fields.
                    SendMessage += "|";
                    break;
                case "104":
                    SendMessage += "104|";
                    break;
                case "110":
                    SendMessage += "110|";
                    break;
                case "111":
                    SendMessage += "111|";
                    SendMessage += Field("GuestID", GuestID) + "|";
                    SendMessage += Field("FirstName", FirstName) + "|";
                    SendMessage += Field("LastName", LastName) + "|";
                    break;
                case "120":
                    SendMessage += "120|0|";
                    break;
                case "121":
                    SendMessage += "121|";
                    SendMessage += Field("ReservationId", ReservationID) + "|";
                    SendMessage += Field("GuestID", GuestID) + "|";
                    SendMessage += Field("RoomCode", RoomCode) + "|";
                    SendMessage += Field("StartDate", StartDate) + "|";
                    SendMessage += Field("EndDate", EndDate) + "|";
                    break;
                case "122":
                    SendMessage += "122|";
                    SendMessage += Field("ReservationId", ReservationID) + "|";
                    break;
                case "123":
                    SendMessage += "123|";
                    SendMessage += Field("ReservationId", ReservationID) + "|";
                    break;
                default:
                    // An unknown code still gets ETX appended, and the ErrorMessage set here makes
                    // ParseResponseMessage skip the reply.
                    ErrorMessage = "Wrong Command";
                    break;
            }
            SendMessage += "ETX";
        }
        private static string Field(string name, string value)
        {
            // A pipe inside a value would split it into extra fields, so such a value is refused
            // with an ArgumentException, which Execute catches into ErrorMessage. A null value
            // passes through and adds nothing to the message.
            if (value != null && value.IndexOf('|') >= 0)
            {
                throw new ArgumentException(name + " must not contain '|'");
            }
            return value;
        }
        private void ParseResponseMessage()
        {
            // SendReciveData failed: its error stays, and no reply is parsed.
            if (ErrorMessage != "")
            {
                return;
            }
            if (ResponseMessage == "")
            {
                ErrorMessage = "Empty ResponseMessage";
                return;
            }
            // After the split, index 1 holds the reply code, index 2 holds OK or NOK, index 3
            // holds the first value, and the last element must be ETX.
            string[] ResponseArray = ResponseMessage.Split('|');
            if (ResponseArray[0] != "STX")
            {
                ErrorMessage = "Wrong Response Command - Start";
                return;
            }
            // With fewer than four parts there is no status field at index 2 or value at index 3
            // to read.
            if (ResponseArray.Count() < 4)
            {
                ErrorMessage = "Wrong Response Command - Count";
                return;
            }
            if (ResponseArray[ResponseArray.Count() - 1] != "ETX")
            {
                ErrorMessage = "Wrong Receive Command - End";
                return;
            }
            if (ResponseArray[2] != "NOK" && ResponseArray[2] != "OK")
            {
                ErrorMessage = "Wrong Receive Command - Status";
                return;
            }
            if (ResponseArray[2] == "NOK")
            {
                SolonStatus = "NOK";
                // In a NOK reply the fourth field is the error code, which the error table turns
                // into text.
                if (_SolonErrorCode.ContainsKey(ResponseArray[3]))
                {
                    ErrorMessage = _SolonErrorCode[ResponseArray[3]];
                }
                else
                {
                    ErrorMessage = "Wrong Receive Code Error - " + ResponseArray[3];
                }
                return;
            }
            SolonStatus = "OK";
            // Only the reply codes listed below are accepted; any other code after an OK becomes
            // Wrong Response Code.
            switch (ResponseArray[1])
            {
                case "201":
                    // For example, STX|201|OK|XYZ|ETX sets CardID to XYZ.
                    CardID = ResponseArray[3];
                    break;
                case "202":
                    CardType = ResponseArray[3];
                    CardDetail = CardType;
                    CardDetail += _SolonCardTypeCode.ContainsKey(CardType) ? " - " + _SolonCardTypeCode[CardType] : "";
                    // Appends each field between the type and the closing ETX, each after a
                    // semicolon, so STX|202|OK|301|A|B|ETX gives 301 - Guest access card;A;B.
                    for (int i = 4; i < ResponseArray.Count() - 1; i++)
                    {
                        CardDetail += (CardDetail != "" ? ";" : "");
                        CardDetail += ResponseArray[i];
                    }
                    break;
                case "203":
                    CardID = ResponseArray[3];
                    break;
                case "204":
                    CardID = ResponseArray[3];
                    break;
                case "210":
                    GuestList = ResponseArray[3];
                    break;
                case "211":
                case "221":
                case "222":
                case "223":
                    // These replies carry no data to store; success is just the OK status.
                    break;
                case "220":
                    ReservationList = ResponseArray[3];
                    break;
                default:
                    ErrorMessage = "Wrong Response Code";
                    break;
            }

        }
        /// <summary>
        /// Each of these helpers opens a connection, but SendReciveData opens its own client as
        /// well. SendReciveData closes the first client before it replaces the reference.
        /// </summary>
        private void ReadCard()
        {
            // If the server cannot be reached, OpenConection throws and Execute catches it, so
            // nothing is sent.
            OpenConection();
            Setting.Log("ReadCard");
            SetSendMessage("102");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
            CloseConnection();
        }
        private void ReadSNCard()
        {
            OpenConection();
            Setting.Log("Read SN Card");
            SetSendMessage("101");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
            CloseConnection();
        }
        private void DeleteReservation()
        {
            OpenConection();
            Setting.Log("Delete reservation");
            SetSendMessage("122");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
            CloseConnection();

        }
        private void UpdateReservation()
        {
            // Commands 111, 123 and 121 run in that order, each on its own connection, and a
            // failed 111 stops the sequence.
            Setting.Log("Add/Edit Guest");
            SetSendMessage("111");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
            if (ErrorMessage != "") return;
            Setting.Log("Restore Reservation");
            // SetSendMessage clears ErrorMessage, so an error from 123 is only logged and the
            // caller sees the outcome of 121.
            SetSendMessage("123");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
            Setting.Log("Add/Edit Reservation");
            SetSendMessage("121");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
        }
        private void WriteCard()
        {
            // Uses the GuestID and ReservationID already set by KeyPost.
            Setting.Log("Write Card");
            SetSendMessage("103");
            SendReciveData();
            ParseResponseMessage();
            Setting.Log("Status: " + SolonStatus + (ErrorMessage != "" ? " - " + ErrorMessage : ""));
        }
        public void Execute()
        {
            // This also clears any validation message from KeyPost, so a caller sees that result
            // only by reading ErrorMessage before calling Execute.
            ErrorMessage = "";
            try
            {
                switch (Action)
                {
                    case "readCard":
                        ReadCard();
                        break;
                    case "readSNCard":
                        ReadSNCard();
                        break;
                    case "writeCard":
                        UpdateReservation();
                        // The card is written only when the last UpdateReservation step reported
                        // no error.
                        if (ErrorMessage == "")
                        {
                            WriteCard();
                        }
                        break;
                    case "updateReservation":
                        UpdateReservation();
                        break;
                    case "deleteReservation":
                        DeleteReservation();
                        break;
                    default:
                        ErrorMessage = "Wrong action;";
                        break;

                }
            }
            catch (Exception err)
            {
                // Exceptions from connecting, closing or Field end up here, so Execute itself does
                // not throw.
                ErrorMessage = err.Message;
            }
        }
        private void OpenConection()
        {
            try
            {
                // This constructor both resolves the host and connects, so a failure to reach
                // ServerIP:ServerPort throws here.
                _TcpClient = new TcpClient(ServerIP, ServerPort);
                _NwStream = _TcpClient.GetStream();
            }
            catch (Exception err)
            {
                Console.WriteLine("Exception: " + err.ToString());
                // After the full exception is written to the console, it is rethrown carrying only
                // the message.
                throw new Exception(err.Message);
            }
        }
        private void CloseConnection()
        {
            try
            {
                _TcpClient.Close();
            }
            catch (Exception err)
            {
                Console.WriteLine("Exception: " + err.ToString());
                throw new Exception(err.Message);
            }
        }
        /// <summary>
        /// Opens a new connection for each call and reads, with no timeout, until the reply ends
        /// with ETX or the server closes. Socket errors are stored in ErrorMessage and not thrown.
        /// </summary>
        private void SendReciveData()
        {
            ResponseMessage = "";
            try
            {
                _TcpClient?.Close();
                _TcpClient = new TcpClient(ServerIP, ServerPort);
                _NwStream = _TcpClient.GetStream();
                // The auth code is masked as *** in the log. The empty check matters because
                // string.Replace throws ArgumentException when the search string is empty.
                Setting.Log("Sent:" + (string.IsNullOrEmpty(AuthCode) ? SendMessage : SendMessage.Replace(AuthCode, "***")));
                byte[] bytesToSend = ASCIIEncoding.ASCII.GetBytes(SendMessage);
                _NwStream.Write(bytesToSend, 0, bytesToSend.Length);
                byte[] bytesToRead = new byte[_TcpClient.ReceiveBufferSize];
                int bytesRead;
                do
                {
                    // Read blocks until data arrives; a return of zero bytes means the server
                    // closed the connection, which also ends the loop.
                    bytesRead = _NwStream.Read(bytesToRead, 0, _TcpClient.ReceiveBufferSize);
                    ResponseMessage += Encoding.ASCII.GetString(bytesToRead, 0, bytesRead);
                }
                while (bytesRead > 0 && !ResponseMessage.EndsWith("ETX"));
                Setting.Log("Response:" + ResponseMessage);
            }
            catch (SocketException err)
            {
                // Both catch branches store the message without rethrowing, so callers detect
                // failure only through ErrorMessage.
                ErrorMessage = err.Message;
            }
            catch (Exception err)
            {
                ErrorMessage = err.Message;
            }
            finally
            {
                // Runs on both success and failure, closing the client opened above.
                _TcpClient?.Close();
            }
        }
    }
}
