// Stand-in for the RawPrint library, which hands a file's bytes unchanged to the Windows print
// spooler. Here each printer is a spool file, <folder>/<printer name>.prn, in the folder named by
// the RAWPRINT_SPOOL environment variable (default: <temp>/rawprint); a print appends the bytes.
using System;
using System.IO;

namespace RawPrint
{
    public interface IPrinter
    {
        void PrintRawFile(string printer, string path, bool paused);
    }

    public class Printer : IPrinter
    {
        public void PrintRawFile(string printer, string path, bool paused)
        {
            string folder = Environment.GetEnvironmentVariable("RAWPRINT_SPOOL");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "rawprint");
            Directory.CreateDirectory(folder);
            byte[] data = File.ReadAllBytes(path);
            using (FileStream spool = new FileStream(Path.Combine(folder, printer + ".prn"), FileMode.Append))
                spool.Write(data, 0, data.Length);
        }
    }
}
