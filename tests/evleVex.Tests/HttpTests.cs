/*
 * Checks the HTTP server's life cycle and its fixed answers: starting from saved settings,
 * answering a CORS preflight, rejecting an unknown POST link, and stopping and restarting on the
 * same port. Each test starts MainForm through Harness.Start and stops it in finally. The service
 * state is read from the form's status box, which shows "Pornit" while serving and "Oprit" after
 * StopService.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace evleVex.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Reads the private mtxtStatus toolbar box by reflection, since the form exposes no status
        /// property.
        /// </summary>
        private static string Status(MainForm form)
        {
            var status = (ToolStripTextBox)typeof(MainForm).GetField("mtxtStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return status.Text;
        }

        [Fact]
        public void StartsFromSavedSettingsAndAnswersGet()
        {
            var form = Harness.Start(Harness.NewPreference());
            try
            {
                Assert.Equal("Pornit", Status(form));
                // Any GET path gets the same success JSON; "/oricare" is just an arbitrary path.
                Assert.Equal("{\"status\":\"success\"}", Harness.Get("/oricare"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void OptionsAnswersThePreflight()
        {
            var preference = Harness.NewPreference();
            preference.OriginTrialToken = "token123";
            var form = Harness.Start(preference);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{preference.Port}/bon");
                request.Method = "OPTIONS";
                // The requested headers must come back unchanged in Access-Control-Allow-Headers,
                // and OriginTrialToken must come back as the Origin-Trial header.
                request.Headers["Access-Control-Request-Headers"] = "content-type";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                    Assert.Contains("POST", response.Headers["Access-Control-Allow-Methods"]);
                    Assert.Equal("content-type", response.Headers["Access-Control-Allow-Headers"]);
                    Assert.Equal("token123", response.Headers["Origin-Trial"]);
                }
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void PostToAnUnknownLinkAnswersError()
        {
            var form = Harness.Start(Harness.NewPreference());
            try
            {
                // A single field "a=b" posted to a link the server does not handle.
                string answer = Harness.Post("/necunoscut", "a", "b");
                Assert.StartsWith("{\"status\":\"error\",\"message\":", answer);
                Assert.Contains("Actiunea trimisa este gresita!", answer);
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void StopFreesThePortAndStartServesItAgain()
        {
            var form = Harness.Start(Harness.NewPreference());
            try
            {
                form.StopService();
                Assert.Equal("Oprit", Status(form));
                // Connecting must fail after StopService, which shows the listener was really
                // closed and not only marked as stopped.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", Setting.Preference.Port));
                form.StartService();
                // StartService is called on the same form. Waiting is needed because the port may
                // not accept connections at once.
                Harness.WaitForPort(Setting.Preference.Port);
                Assert.Equal("Pornit", Status(form));
                Assert.Equal("{\"status\":\"success\"}", Harness.Get("/"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }
    }
}
