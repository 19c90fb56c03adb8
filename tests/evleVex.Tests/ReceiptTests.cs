/*
 * Posts receipts to TicketLink for the Fisier, FiscalNet and DUDE ticket types. It checks either
 * the written ticket file or the JSON answer. Each helper builds a Preference for one type, and
 * each test starts MainForm with it, posts in the field named by TicketPost, and stops the form in
 * finally. The FiscalNet test also starts FiscalNet.exe on the ticket folder and removes that
 * folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace evleVex.Tests
{
    public class ReceiptTests
    {
        [Fact]
        public void Fisier_WritesTicketFileWithLineBreaks()
        {
            var pref = Harness.NewPreference();
            pref.TicketType = "Fisier";
            pref.TicketFilePath = Path.GetTempFileName();
            var form = Harness.Start(pref);
            try
            {
                Assert.Equal("{\"status\":\"success\"}", Harness.Post(pref.TicketLink, pref.TicketPost, "Bon 1||Total 10"));
                // "||" becomes \r\n and the file ends with Environment.NewLine. The second check
                // sees only the second receipt, so each post replaces the file's contents.
                Assert.Equal("Bon 1\r\nTotal 10" + Environment.NewLine, File.ReadAllText(pref.TicketFilePath));
                // Commas left as they are, as curl -d sends them.
                Assert.Equal("{\"status\":\"success\"}", Harness.PostBody(pref.TicketLink, pref.TicketPost + "=Apa 2,50 lei||Total 2,50 lei"));
                Assert.Equal("Apa 2,50 lei\r\nTotal 2,50 lei" + Environment.NewLine, File.ReadAllText(pref.TicketFilePath));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void FiscalNet_AnswersNumbersCountingUp()
        {
            var pref = FiscalNetPreference();
            // Mono names another process after its executable, so FiscalNet runs under a copy of the runtime named fiscalnet
            string runtime = Path.Combine(Directory.CreateDirectory(pref.TicketFolderPath).FullName, "fiscalnet");
            // The runtime copy is placed inside the ticket folder, so deleting that folder in
            // finally removes it too.
            File.Copy("/usr/bin/mono", runtime);
            // FiscalNet.exe gets the ticket folder as its argument and is run from the test output
            // directory.
            var fiscalNet = Process.Start(new ProcessStartInfo(runtime, $"FiscalNet.exe \"{pref.TicketFolderPath}\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            });
            var form = Harness.Start(pref);
            try
            {
                // docId comes back as TicketID, and TicketNumber counts 1 and then 2 across posts
                // to the same FiscalNet process.
                Assert.Equal("{\"status\":\"success\",\"TicketID\":\"a1\",\"TicketStatus\":\"1\",\"TicketNumber\":\"1\"}",
                    Harness.Post(pref.TicketLink, pref.TicketPost, "Bon 1", "docId", "a1"));
                Assert.Equal("{\"status\":\"success\",\"TicketID\":\"a2\",\"TicketStatus\":\"1\",\"TicketNumber\":\"2\"}",
                    Harness.Post(pref.TicketLink, pref.TicketPost, "Bon 2", "docId", "a2"));
            }
            finally
            {
                Harness.Stop(form);
                // The process is killed before the folder is deleted, because the running runtime
                // copy lives in that folder.
                fiscalNet.Kill();
                Directory.Delete(pref.TicketFolderPath, true);
            }
        }

        [Fact]
        public void FiscalNet_NotRunning_AnswersError()
        {
            var pref = FiscalNetPreference();
            var form = Harness.Start(pref);
            try
            {
                // No FiscalNet process watches the new folder, so the post answers this error.
                Assert.Contains("FiscalNet nu e pornit", Harness.Post(pref.TicketLink, pref.TicketPost, "Bon 1", "docId", "a1"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Dude_AnswersLastRowWithNrAmef()
        {
            var pref = DudePreference();
            var form = Harness.Start(pref);
            try
            {
                // NotStarted must be empty after a start with TicketStart on.
                Assert.Equal("", Setting.Preference.NotStarted);
                // Only the last row's answer is returned, with (nr_amef) filled in from
                // TicketNrAmef "AB123".
                Assert.Equal("{\"status\":\"success\",\"CommandAnswer\":\"56;0;1,AB123\"}",
                    Harness.Post(pref.TicketLink, pref.TicketPost, "48,1,(nr_amef)||56,1,(nr_amef)"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void Dude_BadRow_AnswersDriverError()
        {
            var pref = DudePreference();
            var form = Harness.Start(pref);
            try
            {
                // Row 2 holds the unknown command "x". The answer carries code 4 and names the
                // row.
                Assert.Contains("4:Comanda necunoscuta pe randul 2: x", Harness.Post(pref.TicketLink, pref.TicketPost, "48,1||x"));
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        private static Preference FiscalNetPreference()
        {
            var pref = Harness.NewPreference();
            pref.TicketType = "FiscalNet";
            pref.TicketFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            return pref;
        }

        private static Preference DudePreference()
        {
            var pref = Harness.NewPreference();
            pref.TicketType = "DUDE";
            // NewPreference sets TicketStart false, so DUDE tests turn it on here.
            pref.TicketStart = true;
            pref.TicketDudeType = "DUDE-TCPIP";
            pref.TicketIP = "127.0.0.1";
            pref.TicketIPPort = 9100;
            pref.TicketNrAmef = "AB123";
            return pref;
        }
    }
}
