// Stand-in for the Salto lock system's server (see Program.cs), as MyHttpServer's "Salto" key
// case talks to it: an opening byte (5) answered with ACK, then the command frame
// 2, separator, fields joined by the separator, separator, 3, 13, answered with ACK and, apart in
// time, an answer frame. Serves a TCP port, or a path: the far end of a socat pty pair for the
// serial transport.
using System;
using System.IO;
using System.Threading;

namespace LockServer
{
    public static class Salto
    {
        private const string ENQ = "\x05";
        private const string ACK = "\x06";

        public static void Serve(string[] args)
        {
            int port;
            if (int.TryParse(args[1], out port))
            {
                Net.Listen(port, stream => Talk(stream, stream));
                return;
            }
            using (var input = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var output = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                Console.WriteLine("serving " + args[1]);
                Talk(input, output);
            }
        }

        private static void Talk(Stream input, Stream output)
        {
            while (Net.ReadUntil(input, ENQ) != null)
            {
                Console.WriteLine("opening byte received, ACK sent");
                Net.Write(output, ACK);
                string frame = Net.ReadUntil(input, "\r");
                if (frame == null)
                    return;
                // The separator is the byte after STX (179).
                int start = frame.IndexOf('\x02');
                char separator = frame[start + 1];
                string body = frame.Substring(start + 2, frame.LastIndexOf('\x03') - start - 2).TrimEnd(separator);
                string[] fields = body.Split(separator);
                Console.WriteLine("command: " + string.Join(" | ", fields));
                Net.Write(output, ACK);
                // The client reads the ACK and the answer with two reads: send them apart.
                Thread.Sleep(300);
                Net.Write(output, "\x02" + separator + string.Join(separator.ToString(), fields) + separator + "\x03\r");
                Console.WriteLine("ACK and answer frame sent");
            }
        }
    }
}
