// Stand-in for the Visioline lock server (see Program.cs), as KeyVisioline talks to it: one
// ';'-separated ASCII command per connection, e.g. "CCA;AM1;EA1;CI..;CO..;GR101;" (write a card)
// or "CCB;EA1;AM1;TAPYN01;" (read it). It keeps the card written per encoder (EA) and answers
// RC0 with the card's fields, RC1 when it has no card for that encoder, RC2 for another command.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LockServer
{
    public static class Visioline
    {
        private static readonly Dictionary<string, string> cards = new Dictionary<string, string>();

        public static void Serve(string[] args)
        {
            Net.Listen(int.Parse(args[1]), stream =>
            {
                byte[] buffer = new byte[4096];
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                    return;
                string request = Net.Latin1.GetString(buffer, 0, count);
                Console.WriteLine("received: " + request);
                string answer = Answer(request);
                Console.WriteLine("answer: " + answer);
                Net.Write(stream, answer);
            });
        }

        private static string Answer(string request)
        {
            string[] fields = request.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string encoder = fields.FirstOrDefault(f => f.StartsWith("EA")) ?? "EA";
            lock (cards)
            {
                switch (fields[0])
                {
                    case "CCA":
                        cards[encoder] = string.Join(";", fields.Where(f => f.StartsWith("CI") || f.StartsWith("CO") || f.StartsWith("GR"))) + ";";
                        return "CCA;RC0;" + encoder + ";";
                    case "CCB":
                        if (!cards.ContainsKey(encoder))
                            return "CCB;RC1;" + encoder + ";";
                        return "CCB;RC0;" + encoder + ";" + cards[encoder];
                    default:
                        return fields[0] + ";RC2;";
                }
            }
        }
    }
}
