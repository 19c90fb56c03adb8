/*
 * Runs key-writing jobs for the Resel, Romdaf and Romdaf V2 key types through the program's HTTP
 * server and checks what the encoder wrote into a card file in the temp folder. WriteKey deletes
 * the old card file, starts MainForm with the test's Preference, posts the JSON key message and
 * stops the form. The card read afterwards therefore comes only from that one post. Resel cards
 * are checked as raw 16-byte blocks, and Romdaf cards as name=value text lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace evleVex.Tests
{
    /// <summary>Key jobs through the program's HTTP server against the native encoder stand-ins (stubs/native), read back from their card files.</summary>
    public class EncoderTests
    {
        /// <summary>
        /// JSON fields without braces, spliced between the other fields of each key message. The
        /// two-digit values show up on the cards joined or as single bytes, for example
        /// BTime=2612131400 from 26, 12, 13, 14 and 00.
        /// </summary>
        private const string Dates = "\"StartYear\":\"26\",\"StartMonth\":\"12\",\"StartDay\":\"13\",\"StartHour\":\"14\",\"StartMinute\":\"00\","
            + "\"EndYear\":\"26\",\"EndMonth\":\"12\",\"EndDay\":\"15\",\"EndHour\":\"12\",\"EndMinute\":\"30\"";

        /// <summary>Starts the program with a fresh card on the encoder and posts the key message.</summary>
        private static string WriteKey(Preference pref, string card, string json)
        {
            // Deleting first means a job that writes nothing leaves no card, instead of one left
            // by an earlier test. File.Delete does nothing when the file is absent.
            File.Delete(CardPath(card));
            var form = Harness.Start(pref);
            try
            {
                // The JSON goes as the one form field named by PostKeyMessage. Harness.Post
                // returns the body even for an HTTP error status, so error answers can be asserted
                // too.
                return Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, json);
            }
            finally
            {
                // Stopping in finally frees the port and the tray icon even when the post throws.
                // Tests run one after another and share Setting.Preference.
                Harness.Stop(form);
            }
        }

        /// <summary>
        /// For example, "resel" gives evleVex-resel.card in the temp folder.
        /// </summary>
        private static string CardPath(string card) => Path.Combine(Path.GetTempPath(), "evleVex-" + card + ".card");

        private static Preference ReselPreference()
        {
            var pref = Harness.NewPreference();
            pref.KeyType = "Resel";
            pref.KeyCommunicationSerial = true;
            return pref;
        }

        [Fact]
        public void Resel_WritesBlocks()
        {
            var pref = ReselPreference();
            Assert.Equal("{\"status\":\"success\"}", WriteKey(pref, "resel",
                "{\"HotelCode\":\"1\",\"FloorCode\":\"2\",\"RoomCode\":\"1A\"," + Dates + ",\"AccessGroups\":\"7,8;9\"}"));

            byte[] card = File.ReadAllBytes(CardPath("resel"));
            // Block 4 is bytes 64 to 79. After a leading 1 come hotel 1, floor 2 and room "1A" as
            // the single byte 0x1A. Then come 26 12 13 and 26 12 15, followed by 14 0 and 12 30.
            // The first access group "7,8" ends the block.
            Assert.Equal(new byte[] { 1, 1, 2, 0x1A, 26, 12, 13, 26, 12, 15, 14, 0, 12, 30, 7, 8 }, card.Skip(4 * 16).Take(16));
            // The group after ';' ("9") starts block 5, and 255 fills the rest of it. Blocks 6 and
            // 8 are all 255, and block 7 is not checked.
            Assert.Equal(new byte[] { 9 }.Concat(Enumerable.Repeat((byte)255, 15)), card.Skip(5 * 16).Take(16));
            Assert.Equal(Enumerable.Repeat((byte)255, 16), card.Skip(6 * 16).Take(16));
            Assert.Equal(Enumerable.Repeat((byte)255, 16), card.Skip(8 * 16).Take(16));
        }

        [Fact]
        public void Resel_InvalidRoomCode_AnswersError()
        {
            // "ZZ" cannot become a byte the way "1A" does, so the answer is an error whose message
            // names the value.
            string answer = WriteKey(ReselPreference(), "resel", "{\"HotelCode\":\"1\",\"FloorCode\":\"2\",\"RoomCode\":\"ZZ\"," + Dates + "}");

            Assert.StartsWith("{\"status\":\"error\"", answer);
            Assert.Contains("ZZ - RoomCode nu este valid!", answer);
        }

        [Fact]
        public void Romdaf_WritesGuestCard()
        {
            var pref = Harness.NewPreference();
            pref.KeyType = "Romdaf";
            Assert.Equal("{\"status\":\"success\"}", WriteKey(pref, "romdaf", "{\"KeyCode\":\"010203\",\"CoID\":\"16711830\"," + Dates + "}"));

            string[] card = File.ReadAllLines(CardPath("romdaf"));
            Assert.StartsWith("Card=551501", card[0]);
            Assert.Contains("dlsCoID=16711830", card);
            Assert.Contains("CardNo=0", card);
            Assert.Contains("dai=1", card);
            Assert.Contains("LLock=1", card);
            Assert.Contains("BTime=2612131400", card);
            Assert.Contains("ETime=2612151230", card);
            // LockNo is the KeyCode 010203 with 99 appended.
            Assert.Contains("LockNo=01020399", card);
        }

        [Fact]
        public void RomdafV2_IssuesGuestCard()
        {
            var pref = Harness.NewPreference();
            pref.KeyType = "Romdaf V2";
            pref.KeySoftwarePath = Path.GetTempPath();
            Assert.Equal("{\"status\":\"success\"}", WriteKey(pref, "romdafv2", "{\"HotelCode\":\"1\",\"FloorCode\":\"02\",\"RoomCode\":\"03\"," + Dates + "}"));

            string[] card = File.ReadAllLines(CardPath("romdafv2"));
            // Room=1203 is built from hotel 1, floor 02 and room 03.
            Assert.Contains("Room=1203", card);
            Assert.Contains("CBgnDate=2612131400", card);
            Assert.Contains("CEndDate=2612151230", card);
            // The first line must start with CardNo=, and CNum must repeat its value, which
            // Substring takes after the prefix.
            Assert.Contains("CNum=" + card[0].Substring("CardNo=".Length), card);
        }
    }
}
