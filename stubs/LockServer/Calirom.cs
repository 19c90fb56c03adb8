// Stand-in for the Calirom lock server that KeyCalirom (src/KeyCalirom.cs) talks to over TCP:
//   mono LockServer.exe Calirom <port>
// On connect it sends a 6-byte greeting; then each request is a frame (4-byte big-endian length of
// the rest, type byte 16, 4-byte big-endian JSON length, Latin-1 JSON {"token","command","params"})
// and is answered with a frame of the same shape holding {"command","data"}, "data" being a JSON
// string. It keeps clients, rooms, reservations and cards in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LockServer
{
    public static class Calirom
    {
        private class Reservation
        {
            public string Id, ClientId, Room, BeginDate, EndDate;
            public bool CheckedOut;
        }

        private class Card
        {
            public string Id;
            public List<string> ReservationIds = new List<string>();
        }

        private class State
        {
            public List<string> Clients = new List<string>();
            public List<string> Rooms = new List<string>();           // room id = index + 1
            public Dictionary<string, Reservation> Reservations = new Dictionary<string, Reservation>();
            public Dictionary<string, Card> Cards = new Dictionary<string, Card>();    // by card number
            public int Connections;
        }

        public static void Serve(string[] args)
        {
            var state = new State();
            Net.Listen(int.Parse(args[1]), stream => ServeConnection(stream, state));
        }

        private static void ServeConnection(NetworkStream stream, State state)
        {
            // Greeting: a 2-byte block (identification byte, connection number).
            int connection = Interlocked.Increment(ref state.Connections);
            stream.Write(new byte[] { 0, 0, 0, 2, 1, (byte)connection }, 0, 6);
            while (true)
            {
                byte[] head = ReadFull(stream, 4);
                if (head == null)
                    return;
                byte[] rest = ReadFull(stream, BigEndian(head, 0));
                string request = Net.Latin1.GetString(rest, 5, BigEndian(rest, 1));
                Console.WriteLine("Calirom <- " + request);
                JObject json = Parse(request);
                string command = (string)json["command"];
                string parameters = (string)json["params"];
                string data;
                lock (state)
                    data = Answer(state, command, parameters == "" ? new JObject() : Parse(parameters));
                string reply = JsonConvert.SerializeObject(new Dictionary<string, string> { { "command", command }, { "data", data } });
                Console.WriteLine("Calirom -> " + reply);
                byte[] payload = Net.Latin1.GetBytes(reply);
                byte[] frame = new byte[payload.Length + 9];
                PutBigEndian(frame, 0, payload.Length + 5);
                frame[4] = 16;
                PutBigEndian(frame, 5, payload.Length);
                Array.Copy(payload, 0, frame, 9, payload.Length);
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>The "data" string for one command. Errors: a number as data, or "error" other than "0" (1 unknown client, 2 unknown reservation).</summary>
        private static string Answer(State state, string command, JObject p)
        {
            Reservation reservation;
            switch (command)
            {
                case "203": // add client
                    state.Clients.Add(p["firstName"] + " " + p["lastName"]);
                    return Result("0", "clientId", state.Clients.Count.ToString());
                case "406": // reservations of a room
                    return JsonConvert.SerializeObject(state.Reservations.Values
                        .Where(r => !r.CheckedOut && r.Room == (string)p["roomNumber"])
                        .Select(r => new Dictionary<string, string> { { "reservationId", r.Id }, { "beginDate", r.BeginDate }, { "endDate", r.EndDate } }));
                case "403": // add reservation
                    if (!int.TryParse((string)p["clientId"], out int client) || client < 1 || client > state.Clients.Count)
                        return Result("1");
                    reservation = new Reservation { Id = (state.Reservations.Count + 1).ToString(), ClientId = client.ToString() };
                    state.Reservations[reservation.Id] = reservation;
                    SetReservation(state, reservation, p);
                    return Result("0", "reservationId", reservation.Id);
                case "404": // update reservation
                    if (!state.Reservations.TryGetValue((string)p["reservationId"], out reservation) || reservation.CheckedOut)
                        return Result("2");
                    SetReservation(state, reservation, p);
                    return Result("0", "reservationId", reservation.Id);
                case "407": // check out
                    if (!state.Reservations.TryGetValue((string)p["reservationId"], out reservation))
                        return Result("2");
                    reservation.CheckedOut = true;
                    return Result("0", "reservationId", reservation.Id);
                case "501": // key for a card
                    if (!state.Reservations.TryGetValue((string)p["reservationId"], out reservation) || reservation.CheckedOut)
                        return Result("2");
                    string number = (string)p["cardNumber"];
                    if (!state.Cards.TryGetValue(number, out Card card))
                        state.Cards[number] = card = new Card { Id = (state.Cards.Count + 1).ToString() };
                    // The card is encoded anew: it keeps only the stays still open, plus this one.
                    card.ReservationIds = ActiveReservations(state, card).Concat(new[] { reservation.Id }).Distinct().ToList();
                    Console.WriteLine("card " + number + " (id " + card.Id + ") opens room " + reservation.Room + " from " + p["enabledDate"] + " to " + p["expireDate"]);
                    return Result("0", "cardId", card.Id);
                case "508": // a card's reservations
                    if (!state.Cards.TryGetValue((string)p["cardNumber"], out card))
                        return "0";
                    return JsonConvert.SerializeObject(new Dictionary<string, string> { { "error", "0" }, { "cardId", card.Id }, { "reservationIds", string.Join(",", ActiveReservations(state, card)) } });
                case "154": // a card's rooms
                    card = state.Cards.Values.FirstOrDefault(c => c.Id == (string)p["cardId"]);
                    if (card == null)
                        return "-1";
                    return JsonConvert.SerializeObject(ActiveReservations(state, card)
                        .Select(id => new Dictionary<string, string> { { "roomId", RoomId(state, state.Reservations[id].Room) } }));
                case "151": // a room
                    if (!int.TryParse((string)p["roomId"], out int room) || room < 1 || room > state.Rooms.Count)
                        return "-1";
                    return JsonConvert.SerializeObject(new Dictionary<string, string> { { "roomId", room.ToString() }, { "number", state.Rooms[room - 1] } });
                default:
                    return "-1";
            }
        }

        private static void SetReservation(State state, Reservation reservation, JObject p)
        {
            reservation.Room = (string)p["roomNumbers"];
            reservation.BeginDate = (string)p["beginDate"];
            reservation.EndDate = (string)p["endDate"];
            RoomId(state, reservation.Room);
            Console.WriteLine("reservation " + reservation.Id + ": client " + reservation.ClientId + ", room " + reservation.Room + ", " + reservation.BeginDate + " - " + reservation.EndDate + " (made " + p["reservationDate"] + ")");
        }

        private static IEnumerable<string> ActiveReservations(State state, Card card)
        {
            return card.ReservationIds.Where(id => !state.Reservations[id].CheckedOut);
        }

        private static string RoomId(State state, string number)
        {
            if (!state.Rooms.Contains(number))
                state.Rooms.Add(number);
            return (state.Rooms.IndexOf(number) + 1).ToString();
        }

        private static string Result(string error, string name = null, string value = null)
        {
            var result = new Dictionary<string, string> { { "error", error } };
            if (name != null)
                result[name] = value;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>Dates stay the text the client sent.</summary>
        private static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static byte[] ReadFull(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static int BigEndian(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static void PutBigEndian(byte[] bytes, int offset, int value)
        {
            bytes[offset] = (byte)(value >> 24);
            bytes[offset + 1] = (byte)(value >> 16);
            bytes[offset + 2] = (byte)(value >> 8);
            bytes[offset + 3] = (byte)value;
        }
    }
}
