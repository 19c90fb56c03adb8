/*
 * Starts the program as a single instance. When another process with the same name is running, it
 * posts a message to that instance's window, found by its title, and exits. Otherwise it builds
 * MainForm and runs a message loop without a main form, so the tray icon is the only interface.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace evleVex
{
    public class evleVexApplication
	{
		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr FindWindow(string className, string title);

		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr PostMessage(IntPtr hWnd, IntPtr msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        public static void Main(string[] args)
        {
            // Check if another instance is already running
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                PerformIPC(args);
                return;
            }

            // Start application
            var mainForm = new MainForm();
            // Reading Handle creates the window of a form that is never shown, so FindWindow in a
            // later instance can find it; the handle is also traced in hex.
            Trace.WriteLine(mainForm.Handle.ToInt32().ToString("x"));
            Application.Run();
        }

		private static void PerformIPC(string[] args)
		{
            IntPtr receiver = FindWindow(null, $"{Application.ProductName} {Application.ProductVersion}");
			// If no window has that title, nothing is sent.
			if (receiver.Equals(IntPtr.Zero))
			{
				return;
			}
			PostMessage(receiver, new IntPtr(1027), IntPtr.Zero, IntPtr.Zero);
		}

        private static void ErrorMessage(string message)
        {
            MessageBox.Show(message, "EvleVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
