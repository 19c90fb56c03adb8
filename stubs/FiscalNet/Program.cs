// Stand-in for FiscalNet, the fiscal-printer program that takes receipt files and answers them.
// evleVex looks for a process whose name starts with "fiscalnet", and Mono names another process
// after its executable ("mono-sgen"), so run it with a copy of the mono runtime named fiscalnet:
//   cp "$(readlink -f "$(which mono)")" fiscalnet && ./fiscalnet FiscalNet.exe <folder>
// It watches <folder>/Bonuri for bon_<id>.txt, takes each file (prints and deletes it) and writes
// <folder>/Raspuns/bon_<id>.txt with BONOK=1 and NRBON=<receipt number, counting up>.
using System;
using System.IO;
using System.Threading;

namespace FiscalNet
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: FiscalNet <folder>");
                return;
            }
            string bonuri = Path.Combine(args[0], "Bonuri");
            string raspuns = Path.Combine(args[0], "Raspuns");
            Directory.CreateDirectory(bonuri);
            Directory.CreateDirectory(raspuns);
            int number = 0;
            while (true)
            {
                foreach (string file in Directory.GetFiles(bonuri, "bon_*.txt"))
                {
                    // the writer fills the file when it closes it; an empty file is still being written
                    if (new FileInfo(file).Length == 0)
                        continue;
                    string text = File.ReadAllText(file);
                    File.Delete(file);
                    number++;
                    Console.WriteLine($"{Path.GetFileName(file)}: bon {number}\n{text}");
                    string answer = Path.Combine(raspuns, Path.GetFileName(file));
                    File.WriteAllText(answer + ".tmp", $"BONOK=1\r\nNRBON={number}\r\n");
                    File.Delete(answer);
                    File.Move(answer + ".tmp", answer);
                }
                Thread.Sleep(200);
            }
        }
    }
}
