/*
 * Sends key jobs for Salto, Adel, Visioline and Solon.RM through the program's HTTP server to a
 * lock server. Harness.StartLockServer runs that server on a background thread on a free loopback
 * port. Each test points its Preference at that port, starts MainForm, posts messages to
 * PostKeyLink in the field named by PostKeyMessage, and compares the exact JSON answers. The
 * Visioline and Solon tests send several posts in order to one server, so later answers depend on
 * what earlier posts stored there.
 */
using Xunit;

namespace evleVex.Tests
{
    /// <summary>Key jobs through the program's HTTP server against the lock-server stand-in.</summary>
    public class LockTests
    {
        private static Preference KeyPreference(string keyType)
        {
            var pref = Harness.NewPreference();
            pref.KeyType = keyType;
            return pref;
        }

        [Fact]
        public void Salto_SendsCommandBySocket()
        {
            var pref = KeyPreference("Salto");
            // Socket on and serial off, so the command goes over TCP to PostKeyIp and PostKeyPort.
            pref.KeyCommunicationSerial = false;
            pref.KeyCommunicationSocket = true;
            pref.PostKeyIp = "127.0.0.1";
            // The port comes back as an int and is stored in the Preference as text.
            pref.PostKeyPort = Harness.StartLockServer("Salto").ToString();
            var form = Harness.Start(pref);
            try
            {
                // Salto's command is '#'-separated text, not JSON.
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "CN#1#101#1200#1200#250601#250605"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Adel_WritesKey()
        {
            var pref = KeyPreference("Adel");
            pref.AdelSource = "IK";
            pref.AdelTarget = "IP";
            pref.PostKeyIp = "127.0.0.1";
            pref.PostKeyPort = Harness.StartLockServer("Adel").ToString();
            var form = Harness.Start(pref);
            try
            {
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.PostKeyLink, pref.PostKeyMessage,
                    "{\"Action\":\"writeKey\",\"KeyCode\":\"0101\",\"StartYear\":\"25\",\"StartMonth\":\"06\",\"StartDay\":\"01\",\"StartHour\":\"14\",\"StartMinute\":\"00\"}"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Visioline_ReadsWrittenCard_AndErrsWithoutCard()
        {
            var pref = KeyPreference("Visioline");
            pref.VisiolineIP = "127.0.0.1";
            pref.VisiolinePort = Harness.StartLockServer("Visioline").ToString();
            var form = Harness.Start(pref);
            try
            {
                // The answer is not checked. This post only stores a card for encoder 1, which the
                // read below returns.
                Harness.Post(pref.PostKeyLink, pref.PostKeyMessage,
                    "{\"Action\":\"writeKey\",\"EncoderNumber\":\"1\",\"RoomNumber\":\"101\",\"StartDate\":\"202506011400\",\"EndDate\":\"202506051200\"}");
                // The read on encoder 1 echoes the written start, end and room values after
                // CCB;RC0;EA1, with status success.
                Assert.Equal("{\"status\":\"success\",\"message\":\"CCB;RC0;EA1;CI202506011400;CO202506051200;GR101;\"}",
                    Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"readKey\",\"EncoderNumber\":\"1\"}"));
                // Nothing was written for encoder 2, so the answer carries RC1 and the status is
                // error.
                Assert.Equal("{\"status\":\"error\",\"message\":\"CCB;RC1;EA2;\"}",
                    Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"readKey\",\"EncoderNumber\":\"2\"}"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        private static Preference SolonPreference(string authCode)
        {
            var pref = KeyPreference("Solon.RM");
            pref.SolonIP = "127.0.0.1";
            // "1234" follows the port and is the code this server accepts. SolonPreference("1234")
            // therefore matches it, and "9999" does not.
            pref.SolonPort = Harness.StartLockServer("Solon", "1234").ToString();
            pref.SolonAuthCode = authCode;
            return pref;
        }

        [Fact]
        public void Solon_WritesCard_ReadsItsDetails_DeletesReservation()
        {
            var pref = SolonPreference("1234");
            var form = Harness.Start(pref);
            try
            {
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.PostKeyLink, pref.PostKeyMessage,
                    "{\"Action\":\"writeCard\",\"GuestID\":\"G1\",\"FirstName\":\"Ion\",\"LastName\":\"Pop\",\"ReservationId\":\"R1\",\"RoomCode\":\"101\",\"StartDate\":\"2025-06-01\",\"EndDate\":\"2025-06-05\"}"));
                // card_detail is "301 - Guest access card" followed by the written fields joined
                // with ';', with first and last name joined by a space.
                Assert.Equal("{\"status\":\"success\",\"card_detail\":\"301 - Guest access card;G1;Ion Pop;R1;101;2025-06-01;2025-06-05\"}",
                    Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"readCard\"}"));
                // The order matters: R2 was never written and gives an error, while R1, written
                // above, is then deleted with success.
                Assert.Equal("{\"status\":\"error\",\"message\":\"The supplied RESERVATION_PMS_ID was not found\"}",
                    Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"deleteReservation\",\"ReservationId\":\"R2\"}"));
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"deleteReservation\",\"ReservationId\":\"R1\"}"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Solon_WrongAuthCode_AnswersError()
        {
            var pref = SolonPreference("9999");
            var form = Harness.Start(pref);
            try
            {
                // With the wrong code even readSNCard is refused, with the server's message passed
                // through.
                Assert.Equal("{\"status\":\"error\",\"message\":\"Invalid authentication code\"}",
                    Harness.Post(pref.PostKeyLink, pref.PostKeyMessage, "{\"Action\":\"readSNCard\"}"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }
    }
}
