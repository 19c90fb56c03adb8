// Stand-in for the lock systems' servers (Salto, Adel, Visioline, Solon.RM, Calirom, Calirom V2),
// which command the real key encoders and can't be had here. Run with mono:
//   mono LockServer.exe <protocol> <port or path> [protocol arguments]
// Each protocol reads requests as the client code in src/ frames them, logs them to the console
// and answers from what it received and what it holds.
using System;

namespace LockServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: LockServer <Salto|Adel|Visioline|Solon|Calirom|CaliromV2> <port or path> [arguments]");
                return;
            }
            Serve(args);
        }

        /// <summary>Serves the protocol named in args[0] until the process ends.</summary>
        public static void Serve(string[] args)
        {
            switch (args[0])
            {
                case "Salto": Salto.Serve(args); break;
                case "Adel": Adel.Serve(args); break;
                case "Visioline": Visioline.Serve(args); break;
                case "Solon": Solon.Serve(args); break;
                case "Calirom": Calirom.Serve(args); break;
                case "CaliromV2": CaliromV2.Serve(args); break;
                default: Console.WriteLine("unknown protocol: " + args[0]); break;
            }
        }
    }
}
