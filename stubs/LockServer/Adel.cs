// Stand-in for the Adel lock system's server (see Program.cs), as KeyAdel talks to it: one
// frame STX, source and target address, command letter, '|'-separated fields, ETX; nothing is
// sent back. It keeps the key on the encoder, so a read or erase logs what was written.
using System;
using System.Linq;

namespace LockServer
{
    public static class Adel
    {
        private static string key = "";

        public static void Serve(string[] args)
        {
            Net.Listen(int.Parse(args[1]), stream =>
            {
                string frame;
                while ((frame = Net.ReadUntil(stream, "\x03")) != null)
                    Take(frame.Substring(frame.IndexOf('\x02') + 1).TrimEnd('\x03'));
            });
        }

        private static void Take(string text)
        {
            string[] parts = text.Split('|');
            string head = parts[0];
            char command = head[head.Length - 1];
            Console.WriteLine("addresses: " + head.Substring(0, head.Length - 1) + ", command: " + command);
            foreach (string field in parts.Skip(1))
                Console.WriteLine("  " + field[0] + " = " + field.Substring(1));
            lock (typeof(Adel))
            {
                switch (command)
                {
                    case 'I':
                        key = string.Join("|", parts.Skip(1));
                        Console.WriteLine("key written: " + key);
                        break;
                    case 'B':
                        Console.WriteLine("key read: " + (key == "" ? "no key on the encoder" : key));
                        break;
                    case 'E':
                        Console.WriteLine("key erased: " + (key == "" ? "no key on the encoder" : key));
                        key = "";
                        break;
                    default:
                        Console.WriteLine("unknown command " + command);
                        break;
                }
            }
        }
    }
}
