// Shared by the lock-server stand-ins (see Program.cs): a TCP accept loop that serves each
// connection on its own thread, and a reader for frames that end in a known terminator.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LockServer
{
    public static class Net
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>Accepts connections on the port until the process ends; each one is logged and served on its own thread.</summary>
        public static void Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("listening on port " + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine("connection from " + client.Client.RemoteEndPoint);
                var thread = new Thread(() =>
                {
                    try
                    {
                        using (client)
                            serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("connection error: " + e.Message);
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>Reads bytes until the text read ends with the terminator; null when the peer closed first.</summary>
        public static string ReadUntil(Stream stream, string terminator)
        {
            var text = new StringBuilder();
            while (!text.ToString().EndsWith(terminator, StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                text.Append((char)b);
            }
            return text.ToString();
        }

        public static void Write(Stream stream, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
