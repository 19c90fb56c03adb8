using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evleVex.Tests
{
    /// <summary>
    /// Starts the program as evleVexApplication does (MainForm with a saved Preference.conf) and
    /// talks to its HTTP server as the booking page does.
    /// </summary>
    internal static class Harness
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Settings as a first start makes them, on a free port, with no encoder and no DUDE.</summary>
        public static Preference NewPreference()
        {
            var preference = new Preference(Guid.Empty, false, FreePort());
            preference.KeyType = "";
            preference.TicketStart = false;
            return preference;
        }

        public static string ConfPath => Application.UserAppDataPath + "\\Preference.conf";

        /// <summary>Saves the settings where MainForm loads them, creates MainForm (which starts the service) and waits for the port.</summary>
        public static MainForm Start(Preference preference)
        {
            Directory.CreateDirectory(Application.UserAppDataPath);
            File.Delete(ConfPath);
            using (var stream = File.OpenWrite(ConfPath))
                preference.SaveToStream(stream);
            var form = new MainForm();
            WaitForPort(Setting.Preference.Port);
            return form;
        }

        public static void Stop(MainForm form)
        {
            form.StopService();
            // Mono's NotifyIcon does not join the components container, so the form's Dispose leaves the tray icon behind.
            ((NotifyIcon)typeof(MainForm).GetField("mNotifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Dispose();
            form.Dispose();
        }

        public static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        /// <summary>Starts the lock-server stand-in for the protocol on a free port (further arguments follow the port) and returns the port.</summary>
        public static int StartLockServer(string protocol, params string[] arguments)
        {
            int port = FreePort();
            string[] args = new[] { protocol, port.ToString() }.Concat(arguments).ToArray();
            new Thread(() => LockServer.Program.Serve(args)) { IsBackground = true }.Start();
            WaitForPort(port);
            return port;
        }

        /// <summary>
        /// A slow link to the server on the port, for the program to connect to instead: what the
        /// server sends reaches the program in pieces of at most pieceSize bytes, each after delay
        /// milliseconds. Returns the link's port.
        /// </summary>
        public static int SlowLink(int serverPort, int pieceSize, int delay)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient program = listener.AcceptTcpClient();
                    TcpClient server = new TcpClient("127.0.0.1", serverPort);
                    Pass(program, server, 65536, 0);
                    Pass(server, program, pieceSize, delay);
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Pass(TcpClient from, TcpClient to, int pieceSize, int delay)
        {
            new Thread(() =>
            {
                byte[] buffer = new byte[pieceSize];
                int count;
                try
                {
                    while ((count = from.GetStream().Read(buffer, 0, pieceSize)) > 0)
                    {
                        Thread.Sleep(delay);
                        to.GetStream().Write(buffer, 0, count);
                    }
                }
                catch (Exception)
                {
                }
                from.Close();
                to.Close();
            }) { IsBackground = true }.Start();
        }

        public static string Get(string path)
        {
            using (var client = new WebClient())
                return client.DownloadString(Url(path));
        }

        /// <summary>POSTs the fields form-encoded, as the booking page does, and returns the answer's body.</summary>
        public static string Post(string link, params string[] nameValues)
        {
            var body = new StringBuilder();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                if (body.Length > 0)
                    body.Append('&');
                body.Append(nameValues[i]).Append('=').Append(Uri.EscapeDataString(nameValues[i + 1]));
            }
            return PostBody(link, body.ToString());
        }

        /// <summary>POSTs the body as it is, as a plain form post (curl -d) does, and returns the answer's body.</summary>
        public static string PostBody(string link, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                try
                {
                    return client.UploadString(Url(link), body);
                }
                catch (WebException e) when (e.Response != null)
                {
                    using (var reader = new StreamReader(e.Response.GetResponseStream()))
                        return reader.ReadToEnd();
                }
            }
        }

        private static string Url(string path) => $"http://127.0.0.1:{Setting.Preference.Port}{path}";
    }
}
