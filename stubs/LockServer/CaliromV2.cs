// Stand-in for the Calirom V2 lock server and its card encoder, as KeyCaliromV2 (src/KeyCaliromV2.cs)
// talks to them over TCP:
//   mono LockServer.exe CaliromV2 <port> [card number ...]
// Each request is one UTF-8 JSON object {"version","token","command","payload"}; each answer one
// JSON object {"command","payload"}, errors as payload "error-code"/"error-message". The card numbers
// are the cards put on the encoder, one per read (204) in the order given; with none left a read
// waits the request's timeout and fails. Room and facility reservations are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LockServer
{
    public static class CaliromV2
    {
        private class Booking
        {
            public string Id, PmsId, Room, DateStart, DateEnd;
            public List<string> Cards = new List<string>();
            public List<string> Facilities = new List<string>();
            public bool CheckedOut;
        }

        private class State
        {
            public Queue<string> Encoder;
            public Dictionary<string, Booking> Rooms = new Dictionary<string, Booking>();        // by pms-id
            public Dictionary<string, Booking> Facilities = new Dictionary<string, Booking>();   // by pms-id
            public int LastId;
        }

        public static void Serve(string[] args)
        {
            var state = new State { Encoder = new Queue<string>(args.Skip(2)) };
            Net.Listen(int.Parse(args[1]), stream => ServeConnection(stream, state));
        }

        private static void ServeConnection(NetworkStream stream, State state)
        {
            var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8)) { SupportMultipleContent = true, DateParseHandling = DateParseHandling.None };
            while (reader.Read())
            {
                JObject request = JObject.Load(reader);
                Console.WriteLine("CaliromV2 <- " + request.ToString(Formatting.None));
                string command = (string)request["command"];
                JObject payload = (JObject)request["payload"] ?? new JObject();
                JObject answer;
                if (command == "204")
                    answer = ReadCard(state, payload);
                else
                    lock (state)
                        answer = Answer(state, command, payload);
                string reply = new JObject { ["command"] = request["command"], ["payload"] = answer }.ToString(Formatting.None);
                Console.WriteLine("CaliromV2 -> " + reply);
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>204: the next card on the encoder, with the reservation or facility reservation that holds it.</summary>
        private static JObject ReadCard(State state, JObject payload)
        {
            string card = null;
            lock (state)
                if (state.Encoder.Count > 0)
                    card = state.Encoder.Dequeue();
            if (card == null)
            {
                Thread.Sleep((int)(payload["timeout"] ?? 10) * 1000);
                return Error("20001", "No card on the encoder at " + payload["reception-ip"]);
            }
            var answer = new JObject { ["cards"] = new JArray(card) };
            lock (state)
            {
                Booking room = state.Rooms.Values.FirstOrDefault(b => b.Cards.Contains(card));
                if (room != null)
                    answer["reservation"] = new JObject { ["reservation-id"] = room.Id, ["pms-id"] = room.PmsId, ["room-name"] = room.Room };
                Booking facility = state.Facilities.Values.FirstOrDefault(b => b.Cards.Contains(card));
                if (facility != null)
                    answer["facility-reservation"] = new JObject { ["facility-reservation-id"] = facility.Id, ["pms-id"] = facility.PmsId };
            }
            return answer;
        }

        private static JObject Answer(State state, string command, JObject payload)
        {
            Booking booking;
            switch (command)
            {
                case "101": // room reservation
                case "102": // its update
                    JObject reservation = (JObject)payload["reservation"];
                    string pmsId = (string)(command == "101" ? reservation["pms-id"] : payload["pms-id"]);
                    if (!Find(state, state.Rooms, pmsId, command == "101", out booking, out JObject error))
                        return error;
                    JToken room = reservation["rooms"][0];
                    booking.Room = (string)room["room-name"];
                    booking.DateStart = (string)reservation["date-start"];
                    booking.DateEnd = (string)reservation["date-end"];
                    if (room["cards"] != null)
                        SetCards(state, booking, room["cards"], true);
                    Log("room reservation", booking, payload["client"]);
                    return new JObject { ["reservation-id"] = booking.Id };
                case "202": // cards added to a room reservation
                    if (!state.Rooms.TryGetValue((string)payload["pms-id"], out booking))
                        return NotFound(payload);
                    SetCards(state, booking, payload["cards"], false);
                    Log("room reservation", booking, null);
                    return new JObject { ["reservation-id"] = booking.Id };
                case "302": // room checkout
                    if (!state.Rooms.TryGetValue((string)payload["pms-id"], out booking))
                        return NotFound(payload);
                    state.Rooms.Remove(booking.PmsId);
                    Console.WriteLine("room reservation " + booking.Id + " checked out, cards " + string.Join(",", booking.Cards) + " free");
                    return new JObject { ["reservation-id"] = booking.Id };
                case "111": // facility reservation
                case "112": // its update
                    JObject facility = (JObject)payload["facility-reservation"];
                    pmsId = (string)(command == "111" ? facility["pms-id"] : payload["pms-id"]);
                    if (!Find(state, state.Facilities, pmsId, command == "111", out booking, out error))
                        return error;
                    booking.DateStart = (string)facility["date-start"];
                    booking.DateEnd = (string)facility["date-end"];
                    booking.Facilities = facility["facilities"].Values<string>().Where(f => f != "").ToList();
                    booking.CheckedOut = false;
                    SetCards(state, booking, facility["cards"], true);
                    Log("facility reservation", booking, payload["client"]);
                    return new JObject { ["facility-reservation-id"] = booking.Id };
                case "312": // facility checkout
                    if (!state.Facilities.TryGetValue((string)payload["pms-id"], out booking))
                        return NotFound(payload);
                    if (booking.CheckedOut)
                        return Error("30002", "Facility reservation " + booking.PmsId + " is already checked out");
                    booking.CheckedOut = true;
                    booking.Cards.Clear();
                    Console.WriteLine("facility reservation " + booking.Id + " checked out");
                    return new JObject { ["facility-reservation-id"] = booking.Id };
                case "113": // facility delete
                    if (!state.Facilities.TryGetValue((string)payload["pms-id"], out booking))
                        return NotFound(payload);
                    state.Facilities.Remove(booking.PmsId);
                    Console.WriteLine("facility reservation " + booking.Id + " deleted");
                    return new JObject { ["facility-reservation-id"] = booking.Id };
                default:
                    return Error("10001", "Unknown command " + command);
            }
        }

        /// <summary>A create (101/111) needs a new pms-id, an update (102/112) an existing one.</summary>
        private static bool Find(State state, Dictionary<string, Booking> bookings, string pmsId, bool create, out Booking booking, out JObject error)
        {
            error = null;
            if (bookings.TryGetValue(pmsId, out booking) == create)
            {
                error = create ? Error("20008", "The pms-id " + pmsId + " already exists") : Error("20009", "The pms-id " + pmsId + " was not found");
                return false;
            }
            if (create)
                bookings[pmsId] = booking = new Booking { PmsId = pmsId, Id = (++state.LastId).ToString() };
            return true;
        }

        /// <summary>A card encoded for this booking no longer opens any other.</summary>
        private static void SetCards(State state, Booking booking, JToken cards, bool replace)
        {
            List<string> given = cards.Values<string>().Where(c => c != "").ToList();
            foreach (Booking other in state.Rooms.Values.Concat(state.Facilities.Values))
                other.Cards.RemoveAll(c => given.Contains(c));
            booking.Cards = (replace ? given : booking.Cards.Concat(given)).Distinct().ToList();
        }

        private static void Log(string kind, Booking booking, JToken client)
        {
            Console.WriteLine(kind + " " + booking.Id + " (pms-id " + booking.PmsId + "): " + booking.Room + string.Join(",", booking.Facilities)
                + " " + booking.DateStart + " - " + booking.DateEnd + ", cards " + string.Join(",", booking.Cards)
                + (client == null ? "" : ", client " + client["first-name"] + " " + client["last-name"]));
        }

        private static JObject NotFound(JObject payload)
        {
            return Error("20009", "The pms-id " + payload["pms-id"] + " was not found");
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error-code"] = code, ["error-message"] = message };
        }
    }
}
