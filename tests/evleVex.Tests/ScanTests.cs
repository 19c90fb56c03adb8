/*
 * Runs the ID scan at PostScanLink against devices that are folders under PR22_DEVICES. Each test
 * makes a new folder and sets the variable before MainForm starts. A device folder named like
 * ScanArhDeviceName holds mrz.txt and face.jpg. The answer JSON carries the fields parsed from the
 * two machine-readable lines, plus the face image as Base64.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace evleVex.Tests
{
    /// <summary>The ID scan through the Pr22 stand-in, whose devices are folders under PR22_DEVICES.</summary>
    public class ScanTests
    {
        private static string NewDevicesFolder()
        {
            // The "N" GUID format gives each test its own folder, so devices made by earlier tests
            // are not seen.
            string folder = Path.Combine(Path.GetTempPath(), "pr22-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("PR22_DEVICES", folder);
            return folder;
        }

        [Fact]
        public void ScanAnswersThePassportOnTheDevice()
        {
            string device = Path.Combine(NewDevicesFolder(), "Cititor1");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "mrz.txt"),
                "P<ROUPOPESCU<<ION<ANDREI<<<<<<<<<<<<<<<<<<<<\n0512345673ROU8503219M30011561850321123456<98\n");
            // The bytes begin and end with the JPEG start and end markers. The answer must return
            // exactly these bytes as Base64.
            byte[] face = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
            File.WriteAllBytes(Path.Combine(device, "face.jpg"), face);
            var preference = Harness.NewPreference();
            preference.ScanArhDeviceName = "Cititor1";
            var form = Harness.Start(preference);
            try
            {
                // The scan is posted with no form fields.
                var answer = JObject.Parse(Harness.Post(preference.PostScanLink));
                // The whole answer is the failure message, so an error answer shows why the scan
                // failed.
                Assert.True((string)answer["status"] == "success", answer.ToString());
                Assert.Equal("P", (string)answer["Type"]);
                Assert.Equal("ION ANDREI", (string)answer["FirstName"]);
                Assert.Equal("POPESCU", (string)answer["LastName"]);
                Assert.Equal("M", (string)answer["Sex"]);
                Assert.Equal("1985-03-21", (string)answer["DateOfBirth"]);
                Assert.Equal("1850321123456", (string)answer["PersonalNumber"]);
                Assert.Equal("ROU", (string)answer["Nationality"]);
                Assert.Equal("ROU", (string)answer["CountryShort"]);
                Assert.Equal("051234567", (string)answer["DocumentNumber"]);
                Assert.Equal("2030-01-15", (string)answer["ExpiryDate"]);
                Assert.Equal(Convert.ToBase64String(face), (string)answer["ImageFace"]);
            }
            finally
            {
                Harness.Stop(form);
            }
        }

        [Fact]
        public void ScanOnAnUnknownDeviceAnswersError()
        {
            // The new folder stays empty, so the device "Lipsa" cannot be found.
            NewDevicesFolder();
            var preference = Harness.NewPreference();
            preference.ScanArhDeviceName = "Lipsa";
            var form = Harness.Start(preference);
            try
            {
                var answer = JObject.Parse(Harness.Post(preference.PostScanLink));
                Assert.Equal("error", (string)answer["status"]);
                // The error message names the missing device.
                Assert.Contains("Device not found: Lipsa", (string)answer["message"]);
            }
            finally
            {
                Harness.Stop(form);
            }
        }
    }
}
