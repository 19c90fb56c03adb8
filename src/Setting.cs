/*
 * Keeps program-wide static references to Preference, the Key types, TicketDude, a SerialPort, the
 * KeyMessage form and a ScanArh, and provides a file logger. Log opens and closes the file on each
 * call to append a line of the form dd.MM.yyyy HH:mm:ss: message. It writes nothing when
 * LogFilePath is empty or names a file that does not exist, and Preference must be assigned before
 * the first call.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace evleVex
{
    internal class Setting
    {
        public static Preference Preference;

        public static KeyCalirom KeyCalirom;
        public static KeyCaliromV2 KeyCaliromV2;

        public static KeySolon KeySolon;

        public static KeyRomdaf KeyRomdaf;
        public static KeyRomdafV2 KeyRomdafV2;

        public static KeyAdel KeyAdel;

        public static KeyVisioline KeyVisioline;

        public static TicketDude TicketDude;

        public static SerialPort SerialPortPrinter = new SerialPort();

        public static KeyMessage KeyMessageForm = null;
        public static ScanArh ScanArh = null;

        public static void Log(string message)
        {
            if (Preference.LogFilePath != "" && File.Exists(Preference.LogFilePath))
            {
                StreamWriter streamWriter = File.AppendText(Preference.LogFilePath);
                streamWriter.WriteLine("{0}: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), message);
                streamWriter.Close();
            }

        }
        /// <summary>
        /// Reuses the form when one exists and is hidden; otherwise a new one is created and shown
        /// modally, on top. Once closed it stays hidden until the next call.
        /// </summary>
        public static void ShowKeyMessageForm(string _message)
        {
            // A form that exists but is visible is not reused: a new one replaces the reference.
            if (KeyMessageForm != null && KeyMessageForm.Visible == false)
                KeyMessageForm.ShowDialog();
            else
            {
                KeyMessageForm = new KeyMessage("ShowDialog");
                KeyMessageForm.TopMost = true;
                KeyMessageForm.ShowDialog();
            }
        }
    }
}
