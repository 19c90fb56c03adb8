// Stand-in for the SOLON.RM lock server (see Program.cs), as KeySolon talks to it: one request
// "STX|auth|command|parameters|ETX" per connection, answered "STX|<command+100>|OK|value|ETX" or
// "STX|<command+100>|NOK|<error code>|ETX". The auth code is the third command-line argument.
// It keeps guests (111), reservations (121 add/edit, 122 delete, 123 restore) and the card on
// the encoder, which 103 encodes for a guest's reservation, 101 reads the serial of and 102 the
// type and details of.
using System;
using System.Collections.Generic;

namespace LockServer
{
    public static class Solon
    {
        private class Reservation
        {
            public string Room, From, To;
            public bool Deleted;
        }

        private static readonly Dictionary<string, string[]> guests = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, Reservation> reservations = new Dictionary<string, Reservation>();
        // The card on the encoder: its serial, and what 103 wrote on it (empty while blank).
        private static readonly string cardSerial = new Random().Next(0x10000000, int.MaxValue).ToString("X8");
        private static string[] cardData = new string[0];

        public static void Serve(string[] args)
        {
            string authCode = args.Length > 2 ? args[2] : "";
            Console.WriteLine("card on the encoder: " + cardSerial);
            Net.Listen(int.Parse(args[1]), stream =>
            {
                string request = Net.ReadUntil(stream, "ETX");
                if (request == null)
                    return;
                string[] fields = request.Split('|');
                Console.WriteLine("received: " + string.Join("|", fields[0], "***", string.Join("|", fields, 2, fields.Length - 2)));
                string code = (int.Parse(fields[2]) + 100).ToString();
                string answer;
                lock (guests)
                    answer = "STX|" + code + "|" + Answer(fields, authCode) + "|ETX";
                Console.WriteLine("answer: " + answer);
                Net.Write(stream, answer);
            });
        }

        /// <summary>"OK|value" or "NOK|error code" for the request's fields: STX, auth, command, parameters..., ETX.</summary>
        private static string Answer(string[] f, string authCode)
        {
            if (f[1] != authCode)
                return "NOK|402";
            switch (f[2])
            {
                case "101":
                    return "OK|" + cardSerial;
                case "102":
                    if (cardData.Length == 0)
                        return "OK|300";
                    return "OK|301|" + string.Join("|", cardData);
                case "103":
                    if (!guests.ContainsKey(f[3]))
                        return "NOK|420";
                    if (!reservations.ContainsKey(f[4]) || reservations[f[4]].Deleted)
                        return "NOK|421";
                    Reservation r = reservations[f[4]];
                    cardData = new[] { f[3], guests[f[3]][0] + " " + guests[f[3]][1], f[4], r.Room, r.From, r.To };
                    Console.WriteLine("card " + cardSerial + " encoded: " + string.Join(", ", cardData));
                    return "OK|" + cardSerial;
                case "111":
                    if (f[3] == "")
                        return "NOK|414";
                    if (f[4] == "")
                        return "NOK|412";
                    if (f[5] == "")
                        return "NOK|413";
                    guests[f[3]] = new[] { f[4], f[5] };
                    return "OK|" + f[3];
                case "121":
                    if (f[3] == "")
                        return "NOK|415";
                    if (!guests.ContainsKey(f[4]))
                        return "NOK|420";
                    if (f[5] == "")
                        return "NOK|416";
                    reservations[f[3]] = new Reservation { Room = f[5], From = f[6], To = f[7] };
                    return "OK|" + f[3];
                case "122":
                case "123":
                    if (!reservations.ContainsKey(f[3]))
                        return "NOK|421";
                    reservations[f[3]].Deleted = f[2] == "122";
                    return "OK|" + f[3];
                default:
                    return "NOK|403";
            }
        }
    }
}
