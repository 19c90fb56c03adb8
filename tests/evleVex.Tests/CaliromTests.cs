using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace evleVex.Tests
{
    /// <summary>Calirom and Calirom V2 key jobs through the program's HTTP server against the lock-server stand-in.</summary>
    public class CaliromTests
    {
        private static Preference CaliromV2Preference(params string[] cards)
        {
            var pref = Harness.NewPreference();
            pref.KeyType = "Calirom V2";
            pref.KeyCommunicationSocket = true;
            pref.PostKeyIp = "127.0.0.1";
            pref.PostKeyPort = Harness.StartLockServer("CaliromV2", cards).ToString();
            pref.APIVersion = "1.1";
            pref.APIReceptionIP = "192.168.1.20";
            pref.APITimeOut = "1";
            return pref;
        }

        private static JObject Post(Preference pref, Dictionary<string, string> message)
        {
            // Serializes the string dictionary as a JSON object, posts it with the preference's
            // link and message settings, and parses the reply; a reply that is not a JSON object
            // makes JObject.Parse throw.
            return JObject.Parse(Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, JsonConvert.SerializeObject(message)));
        }

        private static Dictionary<string, string> WriteKeyForTwoRooms()
        {
            var rooms = new[]
            {
                new { ID = "P1", RoomNo = "101", EndDate = "2030-06-05 12:00", PMS_firstName = "Ștefan", PMS_lastName = "Mărculescu", NumberOfCards = 1 },
                new { ID = "P2", RoomNo = "102", EndDate = "2030-06-05 12:00", PMS_firstName = "Ștefan", PMS_lastName = "Mărculescu", NumberOfCards = 1 },
            };
            // RoomsNumber carries the room list as a JSON string nested in the outer message,
            // because the dictionary holds only strings; the guest name's non-ASCII letters are
            // checked later in the server log.
            return new Dictionary<string, string> { { "Action", "writeKey" }, { "Token", "t1" }, { "RoomsNumber", JsonConvert.SerializeObject(rooms) } };
        }

        private static string RoomsData(JObject answer)
        {
            // Each entry becomes PMS_ID:ReservationId:CardNumber, joined by spaces, e.g.
            // "P1:1:1001 P2:2:1002"; an answer without RoomsData makes Select throw on the null
            // token.
            return string.Join(" ", answer["RoomsData"].Select(r => r["PMS_ID"] + ":" + r["ReservationId"] + ":" + r["CardNumber"]));
        }

        [Fact]
        public void CaliromV2_WritesKeyThenReadsTheCardsReservation()
        {
            // Cards 1001, 1002, 1001: the write should put 1001 on P1 (reservation 1) and 1002 on
            // P2 (reservation 2), and the third card, 1001 again, is what the later read must
            // report as P1's reservation 1.
            var pref = CaliromV2Preference("1001", "1002", "1001");
            var form = Harness.Start(pref);
            // The lock-server stand-in runs in this process and logs the guest name it received.
            var serverLog = new StringWriter();
            var console = Console.Out;
            // Console.SetOut is process-wide, so any console output until the finally block also
            // lands in serverLog.
            Console.SetOut(serverLog);
            try
            {
                JObject written = Post(pref, WriteKeyForTwoRooms());
                Assert.Equal("success", (string)written["status"]);
                Assert.Equal("P1:1:1001 P2:2:1002", RoomsData(written));
                Assert.Contains("client Ștefan Mărculescu", serverLog.ToString());

                JObject read = Post(pref, new Dictionary<string, string> { { "Action", "getCardReservation" }, { "Token", "t1" } });
                Assert.Equal("success", (string)read["status"]);
                Assert.Equal("Room", (string)read["cardType"]);
                Assert.Equal("1001", (string)read["cardNumber"]);
                Assert.Equal("1", (string)read["reservationID"]);
                Assert.Equal("P1", (string)read["PMS_ID"]);
            }
            finally
            {
                Console.SetOut(console);
                Harness.Stop(form);
            }
        }

        [Fact]
        public void CaliromV2_CardReadTwiceInOneWriteWaitsForAnother()
        {
            // Here 1001 comes twice before 1002, yet the expected rooms match the first fact, so
            // the repeated 1001 must not be written for room 102.
            var pref = CaliromV2Preference("1001", "1001", "1002");
            // The server's answers arrive in pieces, as over a slow network.
            pref.PostKeyPort = Harness.SlowLink(int.Parse(pref.PostKeyPort), 16, 10).ToString();
            var form = Harness.Start(pref);
            try
            {
                JObject written = Post(pref, WriteKeyForTwoRooms());
                Assert.Equal("success", (string)written["status"]);
                Assert.Equal("P1:1:1001 P2:2:1002", RoomsData(written));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Calirom_UpdateReservationAddsClientAndReservation()
        {
            var pref = Harness.NewPreference();
            pref.KeyType = "Calirom";
            pref.KeyCommunicationSocket = true;
            pref.KeyCommunicationSerial = false;
            pref.PostKeyIp = "127.0.0.1";
            // Each answer comes later than the half second that the program first waits.
            pref.PostKeyPort = Harness.SlowLink(Harness.StartLockServer("Calirom"), 65536, 700).ToString();
            var form = Harness.Start(pref);
            // The lock-server stand-in runs in this process and logs the reservation it saved.
            var serverLog = new StringWriter();
            var console = Console.Out;
            Console.SetOut(serverLog);
            try
            {
                // The serial reader is not needed for an update; it counts as configured without
                // StartService opening a port.
                Setting.Preference.KeyCommunicationSerial = true;
                // Dates go as two-digit parts; the log check below expects year 30 to reach the
                // server as 2030, with seconds added to the times.
                JObject answer = Post(pref, new Dictionary<string, string>
                {
                    { "Action", "updateReservation" }, { "Token", "t1" }, { "Room", "12" }, { "Client", "Ion Popescu" },
                    { "StartYear", "30" }, { "StartMonth", "06" }, { "StartDay", "01" }, { "StartHour", "14" }, { "StartMinute", "00" },
                    { "EndYear", "30" }, { "EndMonth", "06" }, { "EndDay", "05" }, { "EndHour", "12" }, { "EndMinute", "00" },
                });
                Assert.Equal("success", (string)answer["status"]);
                Assert.Equal("1", (string)answer["reservationID"]);
                Assert.Equal("1", (string)answer["ClientId"]);
                Assert.Contains("room 12, 2030-06-01 14:00:00 - 2030-06-05 12:00:00", serverLog.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Harness.Stop(form);
            }
        }
    }
}
