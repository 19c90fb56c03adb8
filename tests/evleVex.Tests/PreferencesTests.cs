/*
 * Drives the Setari dialog of a stopped MainForm. It checks that OK applies the edits to both
 * Setting.Preference and Preference.conf, while Anuleaza leaves both unchanged. A separate test
 * checks the cancel button of KeyMessage. Setari hooks Application.Idle before clicking the menu
 * item, so the handler runs inside the modal dialog's message loop. There it edits the controls
 * and clicks a button, which closes the dialog and lets PerformClick return.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace evleVex.Tests
{
    public class PreferencesTests
    {
        /// <summary>
        /// Clicks Setari on the stopped program; once the dialog is shown, change runs on it and the
        /// button with the given text is clicked.
        /// </summary>
        private static void Setari(MainForm form, Action<PreferencesForm> change, string button)
        {
            // Declared as null first so the lambda can remove itself from Application.Idle.
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // Idle can fire before the dialog is shown, in which case the handler returns and
                // waits for a later Idle.
                var dialog = Application.OpenForms.OfType<PreferencesForm>().FirstOrDefault(f => f.Visible);
                if (dialog == null)
                    return;
                // Removed before acting, so the edits and the click happen only once, even though
                // Idle keeps firing.
                Application.Idle -= idle;
                change(dialog);
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            Application.Idle += idle;
            var menu = (ToolStripMenuItem)typeof(MainForm).GetField("mPreferencesMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // PerformClick blocks while the dialog is modal, so the lines after Setari run only
            // after the dialog closes.
            menu.PerformClick();
        }

        private static Preference Reload()
        {
            // Reads the saved file on its own, apart from the in-memory Setting.Preference.
            using (var stream = File.OpenRead(Harness.ConfPath))
                return Preference.LoadFromStream(stream);
        }

        [Fact]
        public void SetariOkSavesAndStartUsesThem()
        {
            var preference = Harness.NewPreference();
            // The 200-character path makes the first saved file longer than the one the dialog
            // writes. The length check below then shows that no tail of the old file remains.
            preference.LogFilePath = Path.Combine(Path.GetTempPath(), new string('x', 200) + ".log");
            var form = Harness.Start(preference);
            form.StopService();
            int port = Harness.FreePort();
            Setari(form, dialog =>
            {
                ((NumericUpDown)dialog.Controls.Find("Port", true)[0]).Value = port;
                // The long log path is cleared, so the file saved now is shorter than before.
                dialog.Controls.Find("LogFilePath", true)[0].Text = "";
                ((ComboBox)dialog.Controls.Find("KeyType", true)[0]).SelectedItem = Constants.KEY_TYPE_VISIOLINE;
                ((ComboBox)dialog.Controls.Find("TicketType", true)[0]).SelectedItem = Constants.TICKET_TYPE_FILE;
                // Calirom needs both: each box is ticked as a click does.
                foreach (var name in new[] { "KeyCommunicationSocket", "KeyCommunicationSerial" })
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog.Controls.Find(name, true)[0], new object[] { EventArgs.Empty });
            }, "OK");
            var saved = Reload();
            // The new values must hold both in memory and in the reloaded file.
            foreach (var p in new[] { Setting.Preference, saved })
            {
                Assert.Equal(port, p.Port);
                Assert.Equal(Constants.KEY_TYPE_VISIOLINE, p.KeyType);
                Assert.Equal(Constants.TICKET_TYPE_FILE, p.TicketType);
                Assert.True(p.KeyCommunicationSocket && p.KeyCommunicationSerial);
            }
            using (var written = new MemoryStream())
            {
                saved.SaveToStream(written);
                // The file length must equal a fresh serialization of what was loaded from it.
                Assert.Equal(written.Length, new FileInfo(Harness.ConfPath).Length);
            }
            // The restarted service must listen on the port chosen in the dialog.
            form.StartService();
            Harness.WaitForPort(port);
            Assert.Contains("success", Harness.Get("/"));
            Harness.Stop(form);
        }

        [Fact]
        public void SetariCancelChangesNothing()
        {
            var preference = Harness.NewPreference();
            var form = Harness.Start(preference);
            form.StopService();
            // Port 1 is typed and then cancelled, so both the in-memory and the saved port must
            // still be the original.
            Setari(form, dialog => ((NumericUpDown)dialog.Controls.Find("Port", true)[0]).Value = 1, "Anuleaza");
            Assert.Equal(preference.Port, Setting.Preference.Port);
            Assert.Equal(preference.Port, Reload().Port);
            Harness.Stop(form);
        }

        [Fact]
        public void KeyMessageCancelSetsIsClosed()
        {
            // Shown without a modal loop, so PerformClick on Anuleaza returns at once and IsClosed
            // can be read.
            var message = new KeyMessage("Show");
            message.Show();
            message.Controls.OfType<Button>().Single(b => b.Text == "Anuleaza").PerformClick();
            Assert.True(message.IsClosed);
        }
    }
}
