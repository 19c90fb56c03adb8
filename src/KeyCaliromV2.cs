/*
 * Turns a posted JSON request into key-card work against a server reached over a TCP connection,
 * and reports the outcome as JSON fragments. The KeyPost setter runs first: it parses the request
 * into a token, an action and either one facility record or a dictionary of rooms. Execute then
 * opens the connection, runs the workflow chosen by the action, and closes the connection. A
 * workflow may loop over card reads while a KeyMessage window is shown, then sends create, update,
 * checkout or delete requests. Each request is a header, a numeric command and a payload, answered
 * by one JSON reply whose error-code and error-message fill ErrorCode and ErrorMessage, where
 * empty means success. GetDataJSON is read last and renders the fields those steps left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;

namespace evleVex
{
    /// <summary>
    /// An instance carries state from KeyPost through Execute to the JSON getters, so those three
    /// are expected in that order on the same object.
    /// </summary>
    class KeyCaliromV2
    {
        private KeyMessage _KeyMessageForm;
        /// <summary>
        /// Set by OpenConection at the start of Execute and used by SendData and ReceiveData; both
        /// stay null until Execute has run.
        /// </summary>
        private TcpClient _TcpClient;
        private NetworkStream _NwStream;
        
        private string _API_ServerIP = "";
        private int _API_ServerPort = 0;
        private string _API_Token = "";
        private string _API_Version = "";
        private string _API_ReceptionIP = "";
        /// <summary>
        /// JSON_Card inserts this text unquoted as the timeout value, so it must hold numeric text
        /// for the request to be valid JSON.
        /// </summary>
        private string _API_TimeOut = "";

        private int _NumberOfCards = 1;
        /// <summary>
        /// Card numbers from the latest ReadCard reply, joined with commas; the write workflows
        /// also use the whole string as the duplicate-check key in _ReadKey.
        /// </summary>
        private string _Cards = "";
        /// <summary>
        /// Filled by ReadCard from the reply's reservation object; "-7" when a reservation is
        /// present without a reservation-id, and empty when there is no reservation.
        /// </summary>
        private string _ReservationID = "";
        private string _PMS_ID = "";
        private string _QRCodes = "";

        private string _FacilityReservationID = "";
        private string _FacilityPMS_ID = "";

        /// <summary>
        /// Set by ReadCard to "None", "Room" or "Facility"; the facility check runs after the room
        /// check, so a card with both kinds of id reads as "Facility".
        /// </summary>
        private string _CardReadType = "";

        /// <summary>
        /// Empty means success throughout: callers test ErrorCode against "" to decide whether to
        /// continue.
        /// </summary>
        private string _ErrorCode = "";
        private string _ErrorMessage = "";

        /// <summary>
        /// Selects the workflow in Execute and the fragment in GetDataJSON; the KeyPost setter can
        /// rewrite writeFacilitiesKey to deleteFacilitiesKey.
        /// </summary>
        private string _Action = "";

        /// <summary>
        /// One room of a write request, deserialized from the RoomsNumber array. CardNumber grows
        /// into a comma-separated list as cards are scanned, and ReservationId is overwritten by
        /// the server's reply in CreateReservation.
        /// </summary>
        public class RoomData
        {
            public string ID { get; set; }
            public string RoomNo { get; set; }
            public string ReservationId { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public string PMS_firstName { get; set; }
            public string PMS_lastName { get; set; }
            public int NumberOfCards { get; set; }
            public string CardNumber { get; set; } = "";
            public string Facilities { get; set; } = "";
            public string QRCodes { get; set; } = "";
        }
        /// <summary>
        /// Key of the room that every room JSON builder reads. WriteRoomCards moves it room by
        /// room, and it must name an entry of _Rooms or the builders throw KeyNotFoundException.
        /// </summary>
        private string _CurrentRoomKey = "";
        /// <summary>
        /// Rooms keyed by their ID. Nothing resets this field when a facility request is posted, so
        /// it keeps whatever an earlier post put there.
        /// </summary>
        private Dictionary<string, RoomData> _Rooms;

        /// <summary>
        /// The single facility booking of a facility request, deserialized from the
        /// FacilitiesNumber text.
        /// </summary>
        public class FacilityData
        {
            public string ID { get; set; }
            public string FacilityReservationId { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public string PMS_firstName { get; set; }
            public string PMS_lastName { get; set; }
            public int NumberOfCards { get; set; }
            public string CardNumber { get; set; } = "";
            public string Facilities { get; set; } = "";
        }
        private FacilityData _Facilities;

        /// <summary>
        /// Maps each card scanned in the current write run to its room number, or to "" for
        /// facilities; rebuilt at the start of each write workflow so the same card cannot be taken
        /// twice in one run.
        /// </summary>
        private Dictionary<string, string> _ReadKey;
        /// <summary>
        /// True only when the last card workflow ended with an empty error code.
        /// </summary>
        private bool _ReadKeysDone = false;
        private string _KeyPost = "";
        private Dictionary<string, string> _KeyPostJson;
        private List<Dictionary<string, string>> _KeyRoomJson;
        /// <summary>
        /// When true, FacilityReservationCreate sends nothing and leaves the error fields as they
        /// were.
        /// </summary>
        private bool _IsTest = false;

        public KeyCaliromV2()
        {
            // Connection settings are read once here; int.Parse throws FormatException for a
            // non-numeric port, so construction fails before any request is made.
            _API_Version = Setting.Preference.APIVersion;
            _API_ReceptionIP = Setting.Preference.APIReceptionIP;
            _API_ServerIP = Setting.Preference.PostKeyIp;
            _API_ServerPort = int.Parse(Setting.Preference.PostKeyPort);
            _API_TimeOut = Setting.Preference.APITimeOut;
            _NumberOfCards = 1;
        }

        #region Properties

        public string API_Token { get => _API_Token; set => _API_Token = value; }
        public string API_Version { get => _API_Version; set => _API_Version = value; }
        public string API_TimeOut { get => _API_TimeOut; set => _API_TimeOut = value; }

        public string Action { get => _Action; set => _Action = value; }

        public string QRCodes { get => _QRCodes; set => _QRCodes = value; }

        public string Error
        {
            // Example: code "20012" and message "x" give "(20012) x"; with no error the result is
            // "() ".
            get => "(" + _ErrorCode + ") " + _ErrorMessage;
        }
        public string ErrorCode { get => _ErrorCode; set => _ErrorCode = value; }
        public string ErrorMessage { get => _ErrorMessage; set => _ErrorMessage = value; }
        public bool ReadKeysDone { get => _ReadKeysDone;}

        public string KeyPost
        {
            get => _KeyPost;
            set
            {
                // The posted text must be a JSON object whose values are all strings. Facility and
                // room data arrive as strings that hold JSON and are parsed a second time below,
                // because a nested object could not be read into a string value.
                _KeyPost = value;

                    _KeyPostJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                    // A post without Token gets this fixed text as its token.
                    _API_Token = _KeyPostJson.ContainsKey("Token") ? _KeyPostJson["Token"] : "API_TOKEN_PLACEHOLDER";
                    _Action = _KeyPostJson.ContainsKey("Action") ? _KeyPostJson["Action"] : "";
                    // A facility post takes precedence over room data; in that case _Rooms is not
                    // touched.
                    if (_KeyPostJson.ContainsKey("FacilitiesNumber"))
                    {
                        _Facilities = Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityData>(_KeyPostJson["FacilitiesNumber"]);
                        // Missing values become empty strings so the == "" tests below and in the
                        // payload builders work as intended.
                        if (_Facilities.CardNumber == null)
                        {
                            _Facilities.CardNumber = "";
                        }
                        if (_Facilities.FacilityReservationId == null)
                        {
                            _Facilities.FacilityReservationId = "";
                        }
                        // A facility write with no cards and no card numbers turns into a delete.
                        // Example: {"NumberOfCards":0} with no CardNumber makes Execute check the
                        // reservation out and delete it instead of asking for scans.
                        if (_Action == "writeFacilitiesKey" && _Facilities.NumberOfCards == 0 && _Facilities.CardNumber == "")
                        {
                            _Action = "deleteFacilitiesKey";
                        }
                    }
                    else
                    {
                        if (_KeyPostJson.ContainsKey("RoomsNumber"))
                        {
                            // RoomsNumber must be the text of a JSON array of room objects; its
                            // property names are matched to RoomData by Newtonsoft's default name
                            // matching.
                            RoomData[] _RoomsJson = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RoomData>>(_KeyPostJson["RoomsNumber"]).ToArray();
                            _Rooms = new Dictionary<string, RoomData>();
                            for (int roomIndex = 0; roomIndex < _RoomsJson.Length; roomIndex++)
                            {
                                // The first room's ID becomes the current key; for IDs "A" then
                                // "B" it is "A". An empty array leaves _Rooms empty and the key
                                // unchanged.
                                _CurrentRoomKey = roomIndex == 0 ? _RoomsJson[roomIndex].ID : _CurrentRoomKey;
                                // A repeated ID replaces the earlier room, while the current key
                                // still points at that ID.
                                _Rooms[_RoomsJson[roomIndex].ID] = _RoomsJson[roomIndex];
                            }
                        }
                        else
                        {
                            // Without RoomsNumber, one room is made from top-level fields. It is
                            // keyed by PMS_Id, or by "-" when PMS_Id is missing, in which case its
                            // ID is "". Only ID, ReservationId and NumberOfCards are set; RoomNo,
                            // EndDate and the names stay null.
                            _CurrentRoomKey = _KeyPostJson.ContainsKey("PMS_Id") ? _KeyPostJson["PMS_Id"] : "-";
                            _Rooms = new Dictionary<string, RoomData>();
                            _Rooms[_CurrentRoomKey] = new RoomData();
                            _Rooms[_CurrentRoomKey].NumberOfCards = 1;
                            _Rooms[_CurrentRoomKey].ID = _KeyPostJson.ContainsKey("PMS_Id") ? _KeyPostJson["PMS_Id"] : "";
                            _Rooms[_CurrentRoomKey].ReservationId = _KeyPostJson.ContainsKey("ReservationId") ? _KeyPostJson["ReservationId"] : "";
                        }
                    }


            }
        }

        #endregion

        #region JSON v1.1

        /*
                 Executa functia
               */


        public string GetDataJSON()
        {
            string _JSON = "";
            // Every fragment starts with a comma so the caller can append it after other members
            // of its own object. The actions checkoutReservation, updateReservation and
            // deleteFacilitiesKey, and any unknown action, give "".
            switch (_Action)
            {
                case "getCardReservation":
                    _JSON = GetCardDataJSON();
                    break;
                case "getQRCode":
                    _JSON = GetQRCodeJSON();
                    break;
                case "writeKey":
                    _JSON = GetRoomsDataJSON();
                    break;
                case "writeFacilitiesKey":
                    _JSON = GetFacilitiesDataJSON();
                    break;
            }
            return _JSON;
        }

        public string GetCardDataJSON()
        {
            string _JSON = "";

            _JSON += "";
            // Each member is preceded by ", ". After a room card read the result looks like ,
            // "cardType":"Room", "cardNumber":"11", "reservationID":"…", and so on. All values
            // come from the latest ReadCard, except _FacilityPMS_ID, which the facility update,
            // checkout and delete calls also set.
            _JSON += ", \"cardType\":\"" + JsonText(this._CardReadType) + "\"";
            _JSON += ", \"cardNumber\":\"" + JsonText(this._Cards) + "\"";
            _JSON += ", \"reservationID\":\"" + JsonText(this._ReservationID) + "\"";
            _JSON += ", \"PMS_ID\":\"" + JsonText(this._PMS_ID) + "\"";
            _JSON += ", \"FacilityReservationID\":\"" + JsonText(this._FacilityReservationID) + "\"";
            _JSON += ", \"FacilityPMS_ID\":\"" + JsonText(this._FacilityPMS_ID) + "\"";

            return _JSON;
        }

        public string GetQRCodeJSON()
        {
            string _JSON = "";

            _JSON += "";
            // Only the PMS_ID member is written here; the QR codes read by GetQRCode are exposed
            // through the QRCodes property instead.
            _JSON += ", \"PMS_ID\":\"" + JsonText(this._PMS_ID) + "\"";

            return _JSON;
        }

        public string GetFacilitiesDataJSON()
        {
            string _JSON = "";
            _JSON += "{";
            // Reads _Facilities, so it needs an earlier facility post; CardNumber holds the
            // scanned list and FacilityReservationId holds the id from the create or update reply.
            _JSON += "\"FacilityReservationID\":\"" + JsonText(_Facilities.FacilityReservationId) + "\"";
            _JSON += ",\"FacilityPMS_ID\":\"" + JsonText(_Facilities.ID) + "\"";
            _JSON += ",\"CardNumber\":\"" + JsonText(_Facilities.CardNumber) + "\"";
            _JSON += "}";

            _JSON = ",\"FacilitiesData\":" + _JSON;
            return _JSON;
        }

        public string GetRoomsDataJSON()
        {
            string _JSON = "";

            foreach (var _RoomData in _Rooms)
            {
                // A comma goes before every object except the first. Two rooms give
                // ,"RoomsData":[{…},{…}]; no rooms give ,"RoomsData":[].
                _JSON += (_JSON == "" ? "" : ",");
                _JSON += "{";
                _JSON += "\"PMS_ID\":\"" + JsonText(_RoomData.Value.ID) + "\"";
                _JSON += ",\"ReservationId\":\"" + JsonText(_RoomData.Value.ReservationId) + "\"";
                _JSON += ",\"CardNumber\":\"" + JsonText(_RoomData.Value.CardNumber) + "\"";
                _JSON += "}";
            }

            _JSON = ",\"RoomsData\":[" + _JSON + "]";
            return _JSON;
        }

        /*
           json_header
        */
        private string JSON_Header()
        {
            string _JSON = "";
            // Produces bare members without braces; each request builder wraps header, command and
            // payload in one object.
            _JSON += "\"version\":\"" + JsonText(_API_Version) + "\",\"token\": \"" + JsonText(_API_Token) + "\"";
            return _JSON;
        }

        /*
           json_text: string content escaped for use between JSON quotes
        */
        private static string JsonText(string pstrValue)
        {
            // JsonConvert.ToString returns a quoted JSON string literal, and removing its first
            // and last characters leaves only the escaped content. Example: a"b becomes "a\"b",
            // which becomes a\"b; null becomes an empty string.
            string _Quoted = Newtonsoft.Json.JsonConvert.ToString(pstrValue ?? "");
            return _Quoted.Substring(1, _Quoted.Length - 2);
        }

        /*
           json_command
        */
        private string JSON_Command(string pstrCommand)
        {
            string _JSON = "";
            // The command is inserted unquoted, so "202" becomes "command":202, a JSON number.
            _JSON += "\"command\":" + pstrCommand;
            return _JSON;
        }

        /*
          json_card
       */
        private string JSON_Card()
        {
            string _JSON = "";
            _JSON += "";
            _JSON += "\"reception-ip\":\"" + JsonText(_API_ReceptionIP) + "\"";
            _JSON += ",\"timeout\":" + _API_TimeOut;
            return _JSON;
        }


        /*
         json_reservation_modify
        */
        private string JSON_ReservationModify()
        {
            string _JSON = "";
            _JSON += "";
            _JSON += JSON_Reservation();
            return _JSON;
        }

        /*
         json_reservation
        */
        private string JSON_Reservation()
        {
            string _JSON = "";
            string _dtStart;
            // The start time is local time one hour from now, written without an offset; for
            // 10:15:00 it becomes T11:15:00 on the same day.
            DateTime _nDT = DateTime.Now;
            _nDT = _nDT.AddHours(1);
            _dtStart = _nDT.ToString("yyyy-MM-ddTHH:mm:ss");
            _JSON += "\"reservation\":{";
            _JSON += "\"pms-id\":\"" + JsonText(_Rooms[_CurrentRoomKey].ID) + "\"";
            _JSON += ",\"date-start\":\"" + _dtStart + "\"";
            // EndDate is expected as "yyyy-MM-dd HH:mm:ss"; replacing the space with T matches the
            // start format. A room without EndDate, such as the single room made from top-level
            // post fields, throws NullReferenceException here.
            _JSON += ",\"date-end\":\"" + JsonText(_Rooms[_CurrentRoomKey].EndDate.Replace(" ", "T")) + "\"";
            _JSON += ",\"rooms\":[{";
            _JSON += "\"room-name\":\"" + JsonText(_Rooms[_CurrentRoomKey].RoomNo) + "\"";
            // The cards member is left out when the room has no card numbers. Otherwise the comma
            // list becomes an array after escaping, which leaves commas untouched; "11,22" becomes
            // ["11","22"].
            if (_Rooms[_CurrentRoomKey].CardNumber != "")
            {
                _JSON += ",\"cards\":[\"" + JsonText(_Rooms[_CurrentRoomKey].CardNumber).Replace(",", "\",\"") + "\"]";
            }
            _JSON += "}]";
            _JSON += "}";
            _JSON += ",\"client\":{";
            _JSON += "\"first-name\":\"" + JsonText(_Rooms[_CurrentRoomKey].PMS_firstName) + "\"";
            _JSON += ",\"last-name\":\"" + JsonText(_Rooms[_CurrentRoomKey].PMS_lastName) + "\"";
            _JSON += "}";
            _JSON += ",\"perform-checkin\":true";
            return _JSON;
        }

        /*
         json_facility_modify
        */
        private string JSON_FacilityModify()
        { 
            string _JSON = "";
            _JSON += "";
            _JSON += JSON_FacilityReservation();
            return _JSON;
        }

        /*
         json_facility_reservation
        */
        private string JSON_FacilityReservation()
        {
            string _JSON = "";
            string _dtStart;
            DateTime _nDT = DateTime.Now;
            // Facility bookings start two minutes from now, unlike rooms, which start an hour
            // ahead.
            _nDT = _nDT.AddMinutes(2);
            _dtStart = _nDT.ToString("yyyy-MM-ddTHH:mm:ss");

            _JSON += "\"facility-reservation\":{";
            _JSON += "\"pms-id\":\"" + JsonText(_Facilities.ID) + "\"";
            _JSON += ",\"date-start\":\"" + _dtStart + "\"";
            _JSON += ",\"date-end\":\"" + JsonText(_Facilities.EndDate.Replace(" ", "T")) + "\"";
            // Unlike rooms, cards and facilities are always written; an empty list gives [""]. The
            // same comma replacement turns "11,22" into ["11","22"].
            _JSON += ",\"cards\":[\"" + JsonText(_Facilities.CardNumber).Replace(",", "\",\"") + "\"]";
            _JSON += ",\"facilities\":[\"" + JsonText(_Facilities.Facilities).Replace(",", "\",\"") + "\"]";
            _JSON += "}";
            _JSON += ",\"client\":{";
            _JSON += "\"first-name\":\"" + JsonText(_Facilities.PMS_firstName) + "\"";
            _JSON += ",\"last-name\":\"" + JsonText(_Facilities.PMS_lastName) + "\"";
            _JSON += "}";
            _JSON += ",\"perform-checkin\":true";
            return _JSON;
        }

        /*
         json_facility_reservation_checkout_delete
        */
        private string JSON_FacilityReservationCheckoutDelete()
        {
            string _JSON = "";
            _JSON += "";
            // Only the pms-id member; the facility delete (113) and checkout (312) commands share
            // this payload.
            _JSON += "\"pms-id\":\"" + JsonText(_Facilities.ID) + "\"";
            return _JSON;
        }

        /*
         json_add_room_card
        */
        private string JSON_AddRoomCard()
        {
            string _JSON = "";
            _JSON += "";
            // Shared by the add-cards (202) and checkout (302) commands, so both send pms-id,
            // room-name and the room's cards.
            _JSON += "\"pms-id\":\"" + JsonText(_Rooms[_CurrentRoomKey].ID) + "\"";
            _JSON += ",\"room-name\":\"" + JsonText(_Rooms[_CurrentRoomKey].RoomNo) + "\"";
            _JSON += ",\"cards\":[\"" + JsonText(_Rooms[_CurrentRoomKey].CardNumber).Replace(",", "\",\"") + "\"]";
            return _JSON;
        }

        /*
         json_checkout
        */
        private string JSON_Checkout()
        {
            string _JSON = "";
            _JSON += "";
            _JSON += "\"pms-id\":\"" + JsonText(_Rooms[_CurrentRoomKey].ID)+"\"";
            return _JSON;
        }

        /*
         json_qr_code
        */
        private string JSON_QRCode()
        {
            string _JSON = "";
            _JSON += "";
            // The trailing comma here joins the null reception-id to the pms-id member that
            // follows.
            _JSON += "\"reception-id\":null,";
            _JSON += "\"pms-id\":\"" + JsonText(_Rooms[_CurrentRoomKey].ID) + "\"";
            _JSON += ",\"room-name\":\"" + JsonText(_Rooms[_CurrentRoomKey].RoomNo) + "\"";
            return _JSON;
        }

        /*
         json_payload
        */
        private string JSON_Payload(string pstrCommand)
        {
            string _JSON = "";
            // Wraps the selected members in "payload":{…}; an unrecognised command gives an empty
            // payload object.
            _JSON += "\"payload\":{";
            switch (pstrCommand)
            {
                case "101":   // camere - reservation 
                    _JSON += JSON_Reservation();
                    break;
                case "102":   // camere - update reservation 
                    // The update commands put a pms-id member at the top of the payload, ahead of
                    // the same members the create command sends.
                    _JSON += "\"pms-id\":\"" + JsonText(_Rooms[_CurrentRoomKey].ID) + "\",";
                    _JSON += JSON_Reservation();
                    break;
                case "111":   // facilitati - reservation 
                    _JSON += JSON_FacilityReservation();
                    break;
                case "112":  // facilitati - update reservation 
                    _JSON += "\"pms-id\":\"" + JsonText(_Facilities.ID) + "\",";
                    _JSON += JSON_FacilityReservation();
                    break;
                case "113":  // delete 
                    _JSON += JSON_FacilityReservationCheckoutDelete();
                    break;
                case "312":  // checkout 
                    _JSON += JSON_FacilityReservationCheckoutDelete();
                    break;                
                case "204":   // camere - read info from card 
                    _JSON += JSON_Card();
                    break;
                case "202":   // camere - add keys to reservation
                    _JSON += JSON_AddRoomCard();
                    break;
                case "302":   // camere - checkout
                    _JSON += JSON_AddRoomCard();
                    break;
                case "211":   // get qr code data
                    _JSON += JSON_QRCode();
                    break;

            }
            _JSON += "}";

            return _JSON;
        }



        #endregion

        #region PMS Methods

        public void Execute()
        {
            // Cleared first so a code left by an earlier run cannot stop the delete step below.
            _ErrorCode = "";
            _ErrorMessage = "";

            try
            {
                // The connection is opened before dispatch, so even an unknown action connects and
                // disconnects.
                OpenConection();

                switch (_Action)
                {
                    case "getCardReservation":
                        ReadCards();
                        break;
                    case "getQRCode":
                        GetQRCode();
                        break;
                    case "writeKey":
                        WriteRoomCards();
                        break;
                    case "writeFacilitiesKey":
                        
                        WriteFacilityCards();
                        break;
                    case "deleteFacilitiesKey":
                        FacilityReservationCheckout();
                        // Delete runs only when checkout succeeded or returned one of the codes
                        // that FacilityReservationCheckout clears.
                        if (_ErrorCode != "")
                        {
                            break;
                        }
                        FacilityReservationDelete();
                        break;
                    case "checkoutReservation":
                        ReservationCheckout();
                        break;
                    case "updateReservation":
                        ReservationUpdate();
                        break;
                }
                CloseConnection();
            }
            catch (Exception ex)
            {

                System.Console.WriteLine("Exception: {0}", ex);
                // The client is closed before the rethrow as well, so a failed run leaves no
                // connection open.
                _TcpClient?.Close();
                // Callers receive a plain Exception carrying only the message, without the
                // original type or stack trace.
                throw (new Exception(ex.Message));
            }
        }

        /// <summary>
        /// Sends command 202 with the current room's cards. The reply must contain a payload
        /// object, because indexing a missing payload throws, and Execute turns that into an
        /// Exception.
        /// </summary>
        private void AddCardToReservation()
        {
            string _JSON = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += ","+JSON_Command("202");
            _JSON += "," + JSON_Payload("202");
            _JSON += "}";

            Setting.Log("AddCardToReservation");
            Setting.Log(MaskToken(_JSON));

            // Add keys to reservation
            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
            }

        }

        private void CreateReservation()
        {
            string _JSON = "";
            JObject json;


            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("101");
            _JSON += "," + JSON_Payload("101");
            _JSON += "}";

            Setting.Log("CreateReservation");
            Setting.Log(MaskToken(_JSON));

            // Create reservation 
            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            if (json != null)
            {
                // Once this code is seen, the add-cards request decides the error fields, and the
                // return skips the assignments below.
                if ((json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString() == "20008")
                {   // The pms-id of the reservation already exists! 
                    AddCardToReservation();
                    return;
                }

                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                // The reservation id from the reply is stored on the room, so GetRoomsDataJSON
                // reports it afterwards.
                _Rooms[_CurrentRoomKey].ReservationId = (json["payload"]["reservation-id"] == null ? "" : json["payload"]["reservation-id"]).ToString();
            }
            else
            {
                _ErrorCode = "-1";
                _ErrorMessage = "No data received.";
            }
        }

        private void FacilityReservationCreate()
        {
            string _JSON = "";
            JObject json;
            string _nErrorCode;

            if (!_IsTest)
            {
                _JSON += "{";
                _JSON += JSON_Header();

                _JSON += "," + JSON_Command("111");
                _JSON += "," + JSON_Payload("111");
                _JSON += "}";
                Setting.Log("Create Facility");
                Setting.Log(MaskToken(_JSON));

                // Create reservation for facilities
                SendData(_JSON);
                string _Params = ReceiveData();
                json = JObject.Parse(_Params);
                Setting.Log(json.ToString());

                if (json != null)
                {
                    _nErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                    // Either of these two codes sends an update (112) for the same booking instead
                    // of reporting an error.
                    if (_nErrorCode == "20008" || _nErrorCode== "20005")
                    {   // The pms-id of the reservation already exists! 
                        FacilityReservationUpdate();
                        return;
                    }
                    _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                    _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                    // Kept so GetFacilitiesDataJSON can report the id the server returned.
                    _Facilities.FacilityReservationId = (json["payload"]["facility-reservation-id"] == null ? "" : json["payload"]["facility-reservation-id"]).ToString();
                }
                else
                {
                    _ErrorCode = "-1";
                    _ErrorMessage = "No data received.";
                }
            }
        }

        private void FacilityReservationUpdate()
        {
            string _JSON = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("112");
            _JSON += "," + JSON_Payload("112");
            _JSON += "}";
            // Makes GetCardDataJSON report this booking's pms-id after an update.
            _FacilityPMS_ID = _Facilities.ID;
            Setting.Log("Create Facility");
            Setting.Log(MaskToken(_JSON));
            // Update Facilities reservation 
            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            Setting.Log(json.ToString());
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                _Facilities.FacilityReservationId = (json["payload"]["facility-reservation-id"] == null ? "" : json["payload"]["facility-reservation-id"]).ToString();
            }
        }

        /// <summary>
        /// Sends the same card-read command (204) as ReadCard but keeps only the qrCodes array,
        /// joined with commas into _QRCodes; it returns the error code, with "" meaning success.
        /// </summary>
        private string GetQRCode()
        {
            string _JSON = "";
            string _Params = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("204");
            _JSON += "," + JSON_Payload("204");
            _JSON += "}";
            Setting.Log("Read Card");
            Setting.Log(MaskToken(_JSON));

            // Get info from card 
            SendData(_JSON);
            _Params = ReceiveData();

            json = JObject.Parse(_Params);
            Setting.Log(json.ToString());
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                _QRCodes = (json["payload"]["qrCodes"] == null ? "" : string.Join(",", json["payload"]["qrCodes"].Values<string>().ToArray()));
            }
            else
            {
                _ErrorCode = "-1";
                _ErrorMessage = "No data received.";
            }

            return _ErrorCode;
        }


        /// <summary>
        /// Reads the card on the reader and returns the reply's error code, with "" meaning
        /// success. The write workflows use the return value to decide whether to retry, record the
        /// card or stop.
        /// </summary>
        private string ReadCard()
        {
            string _JSON = "";
            string _Params = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("204");
            _JSON += "," + JSON_Payload("204");
            _JSON += "}";
            Setting.Log("Read Card");
            Setting.Log(MaskToken(_JSON));

            // Get info from card 
            SendData(_JSON);
            _Params = ReceiveData();

            json = JObject.Parse(_Params);
            Setting.Log(json.ToString());
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                // All cards in the reply are joined; two cards on the reader give "11,22", which
                // then counts as one key in the duplicate check.
                _Cards = (json["payload"]["cards"] == null ? "" : string.Join(",", json["payload"]["cards"].Values<string>().ToArray()));
                _CardReadType = "None";
                if (json["payload"]["reservation"] != null)
                {
                    // A reservation without an id yields "-7" here, and the card type stays as it
                    // was. WriteFacilityCards accepts "-7" like "" as a card without a booking.
                    _ReservationID = (json["payload"]["reservation"]["reservation-id"] == null ? "-7" : json["payload"]["reservation"]["reservation-id"]).ToString();
                    _PMS_ID = (json["payload"]["reservation"]["pms-id"] == null ? "" : json["payload"]["reservation"]["pms-id"]).ToString();
                    if (json["payload"]["reservation"]["reservation-id"] != null)
                    {
                        _CardReadType = "Room";
                    }
                }
                else
                {
                    _ReservationID = "";
                    _PMS_ID = "";
                }

                if (json["payload"]["facility-reservation"] != null)
                {
                    _FacilityReservationID = (json["payload"]["facility-reservation"]["facility-reservation-id"] == null ? "-7" : json["payload"]["facility-reservation"]["facility-reservation-id"]).ToString();
                    _FacilityPMS_ID = (json["payload"]["facility-reservation"]["pms-id"] == null ? "" : json["payload"]["facility-reservation"]["pms-id"]).ToString();
                    if (json["payload"]["facility-reservation"]["facility-reservation-id"] != null )
                    {
                        _CardReadType = "Facility";
                    }

                }
                else
                {
                    _FacilityReservationID = "";
                    _FacilityPMS_ID = "";
                }
            }
            else
            {
                _ErrorCode = "-1";
                _ErrorMessage = "No data received.";
            }

            Setting.Log("Error:" + _ErrorCode + " / " + _ErrorMessage);
            return _ErrorCode;
        }

        private void ReadCards()
        {
            string _result = "";
            // A fresh KeyMessage window is shown, owned by a plain Form that is disposed at the
            // end.
            _KeyMessageForm = new KeyMessage("Show");
            Form _frmMsg = new Form();
            _frmMsg.TopMost = false;
            _NumberOfCards = 1;

            _ReadKeysDone = false;
            _KeyMessageForm.SetRoom("");
            if (!_KeyMessageForm.Visible)
            {
                _KeyMessageForm.Show(_frmMsg);
            }
            _KeyMessageForm.Refresh();
            _result = "-";
            // In effect this loop runs once: a successful read leaves _result empty, which fails
            // the while test, and any error code breaks out.
            while (_result == "-")
            {
                _result = this.ReadCard();
                if (_result == "")
                {
                    _KeyMessageForm.SetMessage("");
                    _KeyMessageForm.Refresh();
                    _frmMsg.Refresh();
                }
                else
                {
                    _KeyMessageForm.IsClosed = true;
                    break;
                }

                if (_KeyMessageForm.IsClosed)
                {
                    break;
                }
            }
            _KeyMessageForm.Close();
            _frmMsg.Dispose();

            // Reports success only when the read returned no error code.
            _ReadKeysDone = _ErrorCode == "";
        }

        /// <summary>
        /// Asks for NumberOfCards scans per room, then creates one reservation per room.
        /// Reservations are sent only when every scan ended without an error.
        /// </summary>
        private void WriteRoomCards()
        {
            string _result = "";
            _ReadKey = new Dictionary<string, string>();
            _KeyMessageForm = new KeyMessage("Show");
            Form _frmMsg = new Form();
            _frmMsg.TopMost = false;
            _NumberOfCards = 1;

            _ReadKeysDone = false;
            foreach (var _Room in _Rooms)
            {
                _CurrentRoomKey = _Room.Key;
                for (int i = 0; i < this._Rooms[_CurrentRoomKey].NumberOfCards; i++)
                {
                    // The window shows the room whose card is expected next.
                    _KeyMessageForm.SetRoom(this._Rooms[_CurrentRoomKey].RoomNo);
                    if (!_KeyMessageForm.Visible)
                    {
                        _KeyMessageForm.Show(_frmMsg);
                    }
                    _KeyMessageForm.Refresh();
                    _result = "-";
                    // Rescans while the card was a duplicate in this run ("-") or the server
                    // returned 20012. Any other error ends both loops through IsClosed.
                    while (_result == "-" || _result == "20012")
                    {
                        _result = this.ReadCard();
                        if (_result == "")
                        {
                            // A card already taken in this run is refused with a message naming
                            // its room. Example: a card used for room 101 and scanned again for
                            // room 102 names 101 and waits for another card.
                            if (_ReadKey.ContainsKey(_Cards))
                            {
                                _KeyMessageForm.SetMessage("Card deja atribuit camerei " + _ReadKey[_Cards] + ".");
                                _KeyMessageForm.Refresh();
                                _result = "-";
                            }
                            else
                            {
                                _ReadKey.Add(_Cards, this._Rooms[_CurrentRoomKey].RoomNo);
                                // Appends with a comma after the first card: "" plus "11" gives
                                // "11", then "11,22".
                                this._Rooms[_CurrentRoomKey].CardNumber += (this._Rooms[_CurrentRoomKey].CardNumber != "" ? "," : "") + _Cards;
                                _KeyMessageForm.SetMessage("");
                                _KeyMessageForm.Refresh();
                            }
                        }
                        else if (_result == "20012")
                        {
                            _KeyMessageForm.SetMessage("Card deja atribuit.");
                            _KeyMessageForm.Refresh();
                        }
                        else
                        {
                            // Setting IsClosed here also makes the two outer loops stop.
                            _KeyMessageForm.IsClosed = true;
                            break;
                        }
                    }

                    if (_KeyMessageForm.IsClosed)
                    {
                        break;
                    }
                }

                if (_KeyMessageForm.IsClosed)
                {
                    break;
                }
            }
            _KeyMessageForm.Close();
            _frmMsg.Dispose();
            //Declar done
            _ReadKeysDone = _ErrorCode == "";

            // When scanning failed, no reservation is created and the error from the read is kept.
            if (_ErrorCode != "")
            {
                return;
            }

            // PMS Register Info

            foreach (var _Room in _Rooms)
            {
                _CurrentRoomKey = _Room.Key;
                // Each call overwrites the error fields, so afterwards they hold the outcome of
                // the last room.
                CreateReservation();
            }

        }

        private void WriteFacilityCards()
        {
            string _result = "";
            _ReadKey = new Dictionary<string, string>();
            _KeyMessageForm = new KeyMessage("Show");
            Form _frmMsg = new Form();
            _frmMsg.TopMost = false;
            _NumberOfCards = 1;

            _ReadKeysDone = false;
            Setting.Log("WriteFacilityCards");
            for (int i = 0; i < _Facilities.NumberOfCards; i++)
            {
                // The window shows the 1-based number of the card being asked for.
                _KeyMessageForm.SetFacilities(i + 1);
                if (!_KeyMessageForm.Visible)
                {
                    _KeyMessageForm.Show(_frmMsg);
                }
                _KeyMessageForm.Refresh();
                _result = "-";
                while (_result == "-" || _result == "20012")
                {
                    _result = this.ReadCard();
                    Setting.Log("ErrorCode:"+ _result);
                    Setting.Log("Card Read:" + this._Cards);
                    if (_result == "")
                    {
                        Setting.Log("ReadKey:" + _ReadKey.ToString()+" / "+ _ReadKey.ContainsKey(_Cards));
                        if (_ReadKey.ContainsKey(_Cards))
                        {
                            _KeyMessageForm.SetMessage("Card deja scanat.");
                            _KeyMessageForm.Refresh();
                            _result = "-";
                        }
                        else if (this._FacilityReservationID == "" || this._FacilityReservationID=="-7")
                        {
                            _ReadKey.Add(_Cards, "");
                            // New cards are appended to any card numbers already present in the
                            // posted facility data.
                            this._Facilities.CardNumber += (this._Facilities.CardNumber != "" ? "," : "") + _Cards;
                            _KeyMessageForm.SetMessage("");
                            _KeyMessageForm.Refresh();
                        }
                        else
                        {
                            _KeyMessageForm.SetMessage("Card atribuit rezervarii " + this._FacilityPMS_ID + ".");
                            _KeyMessageForm.Refresh();
                            _result = "-";
                        }
                    }
                    else if (_result == "20012")
                    {
                        _KeyMessageForm.SetMessage("Card deja atribuit.");
                        _KeyMessageForm.Refresh();
                    }
                    else
                    {
                        _KeyMessageForm.IsClosed = true;
                        break;
                    }
                }

                if (_KeyMessageForm.IsClosed)
                {
                    break;
                }
            }

            _KeyMessageForm.Close();
            _frmMsg.Dispose();
            _ReadKeysDone = _ErrorCode == "";

            if (_ErrorCode != "")
            {
                return;
            }

            // The facility booking is created only when all scans ended without an error.
            FacilityReservationCreate();
        }

        private void FacilityReservationCheckout()
        {
            string _JSON = "";
            JObject json;
            // Set before sending so GetCardDataJSON reports this booking's pms-id.
            _FacilityPMS_ID = _Facilities.ID;

            _JSON += "{";
            _JSON += JSON_Header();

            _JSON += "," + JSON_Command("312");
            _JSON += "," + JSON_Payload("312");
            _JSON += "}";
            Setting.Log("Checkout Facility");
            Setting.Log(MaskToken(_JSON));
            // Checkout reservation
            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            Setting.Log(json.ToString());
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                // These two codes count as success, which lets Execute go on to the delete.
                if (_ErrorCode == "30002" || _ErrorCode=="20009")
                {
                    _ErrorCode = "";
                    _ErrorMessage = "";
                }
            }
        }

        private void FacilityReservationDelete()
        {
            string _JSON = "";
            JObject json;
            _FacilityPMS_ID = _Facilities.ID;

            _JSON += "{";
            _JSON += JSON_Header();

            _JSON += "," + JSON_Command("113");
            _JSON += "," + JSON_Payload("113");
            _JSON += "}";
            Setting.Log("Delete Facility");
            Setting.Log(MaskToken(_JSON));
            // Delete reservation
            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            Setting.Log(json.ToString());
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
                // This code counts as success, so the delete step ends with empty error fields.
                if (_ErrorCode == "20009")
                {
                    _ErrorCode = "";
                    _ErrorMessage= "";
                }
            }
        }

        /// <summary>
        /// Sends command 302, whose payload is the add-cards payload: pms-id, room-name and cards
        /// of the current room.
        /// </summary>
        private void ReservationCheckout()
        {
            string _JSON = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("302");
            _JSON += "," + JSON_Payload("302");
            _JSON += "}";

            Setting.Log("ReservationCheckout");
            Setting.Log(MaskToken(_JSON));

            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
            }
        }

        /// <summary>
        /// Sends command 102 with the current room's full reservation data, preceded by its pms-id.
        /// </summary>
        private void ReservationUpdate()
        {
            string _JSON = "";
            JObject json;

            _JSON += "{";
            _JSON += JSON_Header();
            _JSON += "," + JSON_Command("102");
            _JSON += "," + JSON_Payload("102");
            _JSON += "}";

            Setting.Log("ReservationUpdate");
            Setting.Log(MaskToken(_JSON));

            SendData(_JSON);
            string _Params = ReceiveData();
            json = JObject.Parse(_Params);
            if (json != null)
            {
                _ErrorCode = (json["payload"]["error-code"] == null ? "" : json["payload"]["error-code"]).ToString();
                _ErrorMessage = (json["payload"]["error-message"] == null ? "" : json["payload"]["error-message"]).ToString();
            }
        }
        #endregion

        #region API connection Methods

        /*
        Make_Connection
        */
        private void OpenConection()
        {
            try
            {
                // The constructor connects at once; a refused or unreachable server surfaces as a
                // plain Exception with the socket error's message.
                _TcpClient = new TcpClient(_API_ServerIP, _API_ServerPort);
                _NwStream = _TcpClient.GetStream();
            }
            catch (Exception ex)
            {

                Console.WriteLine("Exception: {0}", ex);
                throw (new Exception(ex.Message));
            }
        }


        /*
        Close_Connection
        */
        private void CloseConnection()
        {
            try
            {
                // Closing the client also closes the stream taken from it.
                _TcpClient.Close();
            }
            catch (Exception ex)
            {

                Console.WriteLine("Exception: {0}", ex);
                throw (new Exception(ex.Message));
            }
        }


        /*
        Send_Data
        */
        private void SendData(string _pstrData)
        {
            try
            {
                // UTF-8 keeps non-ASCII characters, such as accented guest names.
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(_pstrData);
                // The request goes out in one write with no delimiter or length prefix; the server
                // has to find its end from the JSON itself.
                this._NwStream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: {0}", ex);
                throw (new Exception(ex.Message));
            }
        }


        /*
         Receive_Data
        */
        private string ReceiveData()
        {
            string IncomingString;
            try
            {
                Byte[] data = new Byte[(this._TcpClient.ReceiveBufferSize)];
                List<byte> received = new List<byte>();
                int bytes;
                // Reads until the bytes make one whole JSON text, or the server closes: a reply
                // may be longer than ReceiveBufferSize or split across TCP segments.
                do
                {
                    bytes = _NwStream.Read(data, 0, this._TcpClient.ReceiveBufferSize);
                    received.AddRange(data.Take(bytes));
                    // The whole byte list is decoded again on each pass, so a multi-byte UTF-8
                    // character split across two reads decodes correctly once both parts have
                    // arrived.
                    IncomingString = System.Text.Encoding.UTF8.GetString(received.ToArray());
                }
                while (bytes > 0 && !IsWholeJson(IncomingString));
            }
            catch (Exception ex)
            {

                Console.WriteLine("Exception: {0}", ex);
                throw (new Exception(ex.Message));
            }
            // If the server closes before sending anything, this returns "", and the JObject.Parse
            // call that follows in each request method throws.
            return IncomingString;
        }

        /*
         Is_Whole_Json
        */
        private static bool IsWholeJson(string _pstrData)
        {
            try
            {
                // Only a reader error counts as incomplete: {"a":1 fails and returns false, while
                // {"a":1} succeeds. An empty string also fails here.
                JToken.Parse(_pstrData);
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        /*
         Mask_Token
        */
        private string MaskToken(string _pstrData)
        {
            // string.Replace throws on an empty search string, so an empty token leaves the text
            // unmasked instead; otherwise every occurrence of the token becomes ***.
            if (string.IsNullOrEmpty(_pstrData) || string.IsNullOrEmpty(_API_Token))
            {
                return _pstrData;
            }
            return _pstrData.Replace(_API_Token, "***");
        }

        #endregion
    }


}
