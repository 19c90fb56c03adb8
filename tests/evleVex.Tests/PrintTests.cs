/*
 * Posts print jobs to PostPrintLink and checks the spool file of the raw-print layer, whose folder
 * comes from RAWPRINT_SPOOL.
 */
using System;
using System.IO;
using Xunit;

namespace evleVex.Tests
{
    public class PrintTests
    {
        [Fact]
        public void PrintSendsTheDecodedTextRawToThePrinter()
        {
            string spool = Path.Combine(Path.GetTempPath(), "rawprint-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("RAWPRINT_SPOOL", spool);
            var pref = Harness.NewPreference();
            var form = Harness.Start(pref);
            try
            {
                // The PrintPost field names the printer "Casa1". In the text, "0x1B" and "0x0A"
                // become the single characters 0x1B and newline.
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.PostPrintLink, pref.PrintPost, "Casa1", pref.PrintPostText, "0x1B@Total 0x0A"));
                // The spool file is named after the printer with a .prn extension.
                Assert.Equal("\x1B@Total \n", File.ReadAllText(Path.Combine(spool, "Casa1.prn")));
            }
            finally
            {
                Harness.Stop(form);
                Directory.Delete(spool, true);
            }
        }

        [Fact]
        public void PrintWithoutThePrinterAnswersError()
        {
            var pref = Harness.NewPreference();
            var form = Harness.Start(pref);
            try
            {
                // The printer field is left out, so the post is rejected with this message.
                Assert.Contains("Datele trimise pentru printare nu sunt corecte!", Harness.Post(pref.PostPrintLink, pref.PrintPostText, "Text"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }
    }
}
