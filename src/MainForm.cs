/*
 * Runs as a tray-icon form that loads saved preferences, then starts the configured key encoder,
 * an optional DUDE connection and an HTTP listener thread, and stops them again on request. The
 * constructor fills Setting.Preference with defaults and overwrites them from Preference.conf when
 * that file loads. SetStartStop then always calls StartService, opening the preferences dialog
 * first when loading failed. StartService and StopService share the objects held in Setting, and
 * ChangeStartStop keeps the tray menu and status box in step with them: Start and Setari are
 * enabled only while stopped, and Stop only while running. Accepting the dialog copies its fields
 * into Setting.Preference, updates the registry start entry and saves the file.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using System.Windows.Forms;

namespace evleVex
{
    /// <summary>
    /// Summary description for MainForm.
    /// </summary>
    public class MainForm : BaseForm
    {
        /// <summary>
        /// Set to true in the constructor and passed unchanged to each new PreferencesForm.
        /// </summary>
        private bool allSetting;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        private System.Windows.Forms.NotifyIcon mNotifyIcon;
        private System.Windows.Forms.ContextMenuStrip mContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem mPreferencesMenu;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem mExitMenu;
        private System.Windows.Forms.ToolStripMenuItem mStartMenu;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem mStopMenu;
        private System.Windows.Forms.ToolStripTextBox mtxtStatus;

        /// <summary>
        /// Holds the preferences dialog while it is open and is null otherwise, so a second click
        /// activates the existing dialog instead of building another.
        /// </summary>
        private PreferencesForm mPreferencesDialog;

        /// <summary>
        /// A new instance is created by each StartService call; StopService calls StopListenTcp on
        /// whichever instance is current.
        /// </summary>
        private HttpServer	mHttpServer;
        /// <summary>
        /// Runs mHttpServer.ListenOnTcp; a new thread is started on each StartService call that
        /// finds the port free.
        /// </summary>
        private Thread			mThread;

        public MainForm()
        {
            InitializeComponent();

            // Defaults must be in place before LoadSettings runs, because a failed load leaves
            // Setting.Preference untouched.
            InitializeSettings();

            // This title must match exactly the string PerformIPC in evleVexApplication passes to
            // FindWindow, so that a second instance can find this window; it replaces the
            // "EvleVex" title set in InitializeComponent.
            Text = $"{Application.ProductName} {Application.ProductVersion}";
            allSetting = true;
            var hasSettings = LoadSettings();
            // When no settings were loaded, the preferences dialog is shown first; the service is
            // started in either case.
            SetStartStop(hasSettings);
        }

        private void InitializeSettings()
        {
            // Port 8080 is the listening port until a saved file or the dialog changes it.
            Setting.Preference = new Preference(new Guid(), true, 8080);
            

            mPreferencesDialog = null;
        }

        private bool LoadSettings()
        {    
            try
            {
                // Read from the per-user application data folder, the same path SaveSettings
                // writes.
                using (System.IO.FileStream fileStream = System.IO.File.OpenRead(Application.UserAppDataPath + "\\Preference.conf"))
                {
                    Setting.Preference = Preference.LoadFromStream(fileStream);
                }
            }
            catch (Exception )
            {
                // Any failure, whether a missing file or unreadable content, returns false;
                // because the assignment happens only after LoadFromStream returns, the defaults
                // stay in place.
                return false;
            }
            return true;
        }

        private void SaveSettings()
        {
            try
            {
                // Create truncates, so no byte of a longer old content stays behind.
                using (System.IO.FileStream fileStream = System.IO.File.Create(Application.UserAppDataPath + "\\Preference.conf"))
                {
                    // Save errors are swallowed, so the in-memory preferences stay active for this
                    // run even when the file is not written.
                    Setting.Preference.SaveToStream(fileStream);
                }
            }
            catch (Exception )
            {
            }
        }

		private void mExitMenu_Click(object sender, System.EventArgs e)
		{
            // Stopping first closes the encoder, the DUDE connection and the listener while
            // Setting still references them.
            StopService();
			// Disposing the container also disposes the tray icon, which was created inside it.
			components.Dispose();
			// The message loop was started by Application.Run without a form, so Exit, not Close,
			// is what ends it.
			Application.Exit();
			Close();
		}

		private void mPreferencesMenu_Click(object sender, System.EventArgs e)
		{
			// A dialog that is already open is only brought to the front.
			if (mPreferencesDialog != null)
			{
				mPreferencesDialog.Activate();
				return;
			}

            // The StartWithWindows getter reads the registry, so the dialog opens with the current
            // state of the Run entry.
            mPreferencesDialog = new PreferencesForm(StartWithWindows, allSetting);
			// ShowDialog blocks until the dialog closes; for any result other than OK, nothing is
			// copied or saved.
			if (mPreferencesDialog.ShowDialog() == DialogResult.OK )
			{
                Setting.Preference.ComputerName = mPreferencesDialog.ComputerName;
                Setting.Preference.ComputerMac = mPreferencesDialog.ComputerMac;
                Setting.Preference.Port = mPreferencesDialog.Port;
                Setting.Preference.OriginTrialToken = mPreferencesDialog.OriginTrialToken;
                Setting.Preference.TicketStart = mPreferencesDialog.TicketStart;
                Setting.Preference.LogFilePath = mPreferencesDialog.LogFilePath;
                Setting.Preference.UseTicket = mPreferencesDialog.UseTicket;
                Setting.Preference.TicketPost = mPreferencesDialog.TicketPost;
                Setting.Preference.TicketLink = mPreferencesDialog.TicketLink;
                Setting.Preference.TicketNrAmef = mPreferencesDialog.TicketNrAmef;

                Setting.Preference.TicketType = mPreferencesDialog.TicketType;
                Setting.Preference.CustomComPortName = "";

                Setting.Preference.TicketFilePath = mPreferencesDialog.TicketFilePath;  
                Setting.Preference.TicketFolderPath = mPreferencesDialog.TicketFolderPath;

                Setting.Preference.TicketDudeType = mPreferencesDialog.TicketDudeType;
                Setting.Preference.TicketBaundRate = mPreferencesDialog.TicketBaundRate;
                Setting.Preference.TicketComPort = mPreferencesDialog.TicketComPort;
                Setting.Preference.TicketIP = mPreferencesDialog.TicketIPAddress;
                Setting.Preference.TicketIPPort = mPreferencesDialog.TicketIPPort;

                Setting.Preference.CustomType = mPreferencesDialog.CustomType;
                Setting.Preference.CustomComPortName = mPreferencesDialog.CustomComPortName;
                Setting.Preference.CustomBaudRate = mPreferencesDialog.CustomBaudRate;
                Setting.Preference.CustomDataBits = mPreferencesDialog.CustomDataBits;
                Setting.Preference.CustomStopBits = mPreferencesDialog.CustomStopBits;
                Setting.Preference.CustomParity = mPreferencesDialog.CustomParity;
                Setting.Preference.CustomHandshake = mPreferencesDialog.CustomHandshake;

                Setting.Preference.UsePrint = mPreferencesDialog.UsePrint;

                Setting.Preference.UseKey = mPreferencesDialog.UseKey;

                Setting.Preference.UseScan = mPreferencesDialog.UseScan;

                Setting.Preference.PrintPost = mPreferencesDialog.PostPrint;
                Setting.Preference.PrintPostText = mPreferencesDialog.PrintPostText;

                Setting.Preference.PostKeyIp = mPreferencesDialog.PostKeyIp;
                Setting.Preference.PostKeyPort = mPreferencesDialog.PostKeyPort;

                Setting.Preference.VisiolineIP = mPreferencesDialog.VisiolineIP;
                Setting.Preference.VisiolinePort = mPreferencesDialog.VisiolinePort;

                Setting.Preference.SolonIP = mPreferencesDialog.SolonIP;
                Setting.Preference.SolonPort = mPreferencesDialog.SolonPort;
                Setting.Preference.SolonAuthCode = mPreferencesDialog.SolonAuthCode;

                Setting.Preference.SetTimeout = mPreferencesDialog.SetTimeout;
                Setting.Preference.SendTimeout = mPreferencesDialog.SendTimeout;
                Setting.Preference.ReceiveTimeout = mPreferencesDialog.ReceiveTimeout;

                Setting.Preference.PostKeyMessage = mPreferencesDialog.PostKeyMessage;
                Setting.Preference.KeySoftwarePath = mPreferencesDialog.KeySoftwarePath;

                    Setting.Preference.APIVersion = mPreferencesDialog.APIVersion;
                    Setting.Preference.APIReceptionIP = mPreferencesDialog.APIReceptionIP;
                    Setting.Preference.APITimeOut = mPreferencesDialog.APITimeOut;
                    Setting.Preference.PostKeyLink = mPreferencesDialog.PostKeyLink;
                    Setting.Preference.PostPrintLink = mPreferencesDialog.PostPrintLink;
                    Setting.Preference.ScanType = mPreferencesDialog.ScanType;
                    Setting.Preference.PostScanLink = mPreferencesDialog.PostScanLink;
                    Setting.Preference.PostScanLicense = mPreferencesDialog.PostScanLicense;
                    Setting.Preference.PostScanImageFolder = mPreferencesDialog.PostScanImageFolder;

                Setting.Preference.KeyPortListen = mPreferencesDialog.KeyPortListen;
                Setting.Preference.KeyPortName = mPreferencesDialog.KeyPortName;
                Setting.Preference.KeyBaudRate = mPreferencesDialog.KeyBaudRate;
                Setting.Preference.KeyDataBits = mPreferencesDialog.KeyDataBits;
                Setting.Preference.KeyParity = mPreferencesDialog.KeyParity;
                Setting.Preference.KeyStopBits = mPreferencesDialog.KeyStopBits;
                Setting.Preference.KeyHandshake = mPreferencesDialog.KeyHandshake;
                Setting.Preference.KeyCommunicationSerial = mPreferencesDialog.KeyCommunicationSerial;
                Setting.Preference.KeyCommunicationSocket = mPreferencesDialog.KeyCommunicationSocket;
				Setting.Preference.AdelSource = mPreferencesDialog.AdelSource;
                Setting.Preference.AdelTarget = mPreferencesDialog.AdelTarget;
                Setting.Preference.KeyType = mPreferencesDialog.KeyType;

                Setting.Preference.ScanType = mPreferencesDialog.ScanType;
                Setting.Preference.PostScanLink = mPreferencesDialog.PostScanLink;
                Setting.Preference.PostScanMessage = mPreferencesDialog.PostScanMessage;
                Setting.Preference.ScanArhCertPath = mPreferencesDialog.ScanArhCertPath;
                Setting.Preference.ScanArhDeviceName = mPreferencesDialog.ScanArhDeviceName;

                // The registry entry is written at once, independent of whether SaveSettings
                // succeeds.
                StartWithWindows = mPreferencesDialog.StartWithWindows;

                // The file is saved only after every field has been copied, so it holds the whole
                // accepted dialog.
                SaveSettings();
            }
            // The dialog is disposed and cleared on both outcomes, so the next click builds a
            // fresh one.
            mPreferencesDialog.Dispose();
            mPreferencesDialog = null;
		}

		/// <summary>
		/// The entry counts as enabled only when the "evleVex" value under HKCU Run exists and is
		/// not empty.
		/// </summary>
		private bool StartWithWindows
		{
			get
			{				
				// The key is opened read-only, and a missing Run key counts as disabled.
				using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
				{
					if (registryKey != null)
					{						
						string str = (string) registryKey.GetValue("evleVex");			
						return (str != null && str.Length > 0);
					}
				}
				return false;
			}
			set
			{
                // The key is opened for writing; if it cannot be opened, nothing is written.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
				{
					if (registryKey != null)
					{
						// Errors from SetValue are ignored, so reading the getter is the way to
						// see whether a change took effect.
						try
						{
							if (value)
							{
                                // With the switch on, the value holds the full path of the running
                                // executable.
                                registryKey.SetValue("evleVex", Application.ExecutablePath);
							}
							else
							{
                                // Turning the switch off stores an empty string instead of
                                // removing the value, and the getter reads that as disabled.
                                registryKey.SetValue("evleVex", "");
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}

		private void mStartMenu_Click(object sender, System.EventArgs e)
		{
            StartService();
		}

        private void mStopMenu_Click(object sender, System.EventArgs e)
        {
            StopService();
        }

        public void SetStartStop(bool hasSettings)
        {
            // Puts the menu and status box in the stopped state before anything is started.
            mStartMenu.Enabled = true;
            mStopMenu.Enabled = false;
            // Setari must be enabled here because PerformClick raises Click only on an enabled
            // item, and the designer creates this item disabled.
            mPreferencesMenu.Enabled = true;
            mtxtStatus.BackColor = System.Drawing.Color.Red;
            mtxtStatus.Text = "Oprit";
            if (!hasSettings)
            {
                // Runs mPreferencesMenu_Click synchronously, so its modal dialog closes before
                // StartService runs; if the dialog is cancelled, the service still starts with the
                // default preferences.
                mPreferencesMenu.PerformClick();
            }

            StartService();
        }

        public void ChangeStartStop(bool started)
        {
            // While running, only Stop is available and Setari is locked, so preferences cannot
            // change under a running service.
            mStartMenu.Enabled = !started;
            mStopMenu.Enabled = started;
            mPreferencesMenu.Enabled = !started;
            if (started)
            {
                // NotStarted lists the parts that failed during StartService; an empty string
                // means every part came up.
                if (Setting.Preference.NotStarted == "")
                {
                    mtxtStatus.BackColor = System.Drawing.Color.LimeGreen;
                    mtxtStatus.Text = "Pornit";
                }
                else
                {
                    mtxtStatus.BackColor = System.Drawing.Color.Orange;
                    // For example, a failed DUDE connection gives an orange "Pornit" with
                    // "Fara:DUDE" on a second line.
                    mtxtStatus.Text = $"Pornit\n Fara:{Setting.Preference.NotStarted}";
                }
            }
            else
            {
                mtxtStatus.BackColor = System.Drawing.Color.Red;
                mtxtStatus.Text = "Oprit";
            }
        }

        public void StartService()
        {
            Setting.Log("==================== Start ====================");

            {
                // Cleared on each start so that failures from an earlier run are not shown again.
                Setting.Preference.NotStarted = "";
            }

            // Only these four KeyType values create an encoder object; any other value starts no
            // encoder.
            switch (Setting.Preference.KeyType)
            {
                case "Calirom":
                    Setting.KeyCalirom = new KeyCalirom();
                    // For Calirom, serial listening opens only when serial communication is
                    // selected.
                    if (Setting.Preference.KeyCommunicationSerial)
                        Setting.KeyCalirom.StartListenSerial();
                    break;
                case "Calirom V2":
                    Setting.KeyCaliromV2 = new KeyCaliromV2();
                    break;
                case "Solon.RM":
                    Setting.KeySolon = new KeySolon();
                    break;
                case "Romdaf V2":
                    Setting.KeyRomdafV2 = new KeyRomdafV2();
                    Setting.KeyRomdafV2.InitConnect();
                    break;
            }

            // DUDE is used only when both ticket use and TicketStart are enabled; StopService
            // checks the same two flags.
            if (Setting.Preference.UseTicket && Setting.Preference.TicketStart)
            {
                Setting.TicketDude = new TicketDude();
                // The COM server is started before the connection is opened, and LastErrorMessage
                // is read after OpenConnection.
                Setting.TicketDude.StartComServer();
                Setting.Log($"TicketDude.StartComServer");

                Setting.TicketDude.OpenConnection();
                Setting.Log($"TicketDDude.OpenConnection:{((Setting.TicketDude.LastErrorMessage == "") ? " OK" : " Error: " + Setting.TicketDude.LastErrorMessage)}");
                // An error is recorded and shown but does not halt start-up, so the HTTP server is
                // still started.
                if (Setting.TicketDude.LastErrorMessage != "")
                {
                    // Appends with a comma separator, so "" becomes "DUDE" and "X" becomes "X,
                    // DUDE".
                    Setting.Preference.NotStarted += (Setting.Preference.NotStarted != "" ? ", " : "") + "DUDE";
                    MessageBox.Show($"Conectare la DUDE: {Setting.TicketDude.LastErrorMessage}", "evvarexBooking", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            mHttpServer = new MyHttpServer();
            // The port is checked before any thread exists, so the listener thread starts only
            // when the port is free.
            if (!mHttpServer.PortInUse())
            {
                // The status switches to running only after NotStarted is complete, so the colour
                // reflects every failure recorded above.
                ChangeStartStop(true);
                // Listening runs on its own thread, which keeps the tray message loop responsive.
                mThread = new Thread(new ThreadStart(mHttpServer.ListenOnTcp));
                mThread.Start();
            }
            else
            {
                // The key encoder and DUDE started above are released, so a later Start opens them anew.
                StopService();
                MessageBox.Show($"Portul setat ({Setting.Preference.Port}) este utilizat!", "evvarexBooking", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void StopService()
        {
            // The menu and status box switch to the stopped state before the listener and devices
            // are shut down.
            ChangeStartStop(false);
            mHttpServer.StopListenTcp();
            Setting.Log("==================== Stop ====================");
            // Only the Calirom and Romdaf V2 objects are released here; objects of the other key
            // types stay in Setting.
            switch (Setting.Preference.KeyType)
            {
                case "Calirom":
                    if (Setting.KeyCalirom != null)
                    {
                        // The serial port is closed before the reference is dropped.
                        Setting.KeyCalirom.CloseSerial();
                        Setting.KeyCalirom = null;
                    }
                    break;
                case "Romdaf V2":
                    Setting.KeyRomdafV2 = null;
                    break;
            }

            // The null check covers a stop after DUDE was never created or was already cleared by
            // an earlier stop.
            if (Setting.Preference.UseTicket && Setting.Preference.TicketStart && Setting.TicketDude != null)
            {
                try
                {
                    Setting.Log($"TicketDude.Stop");
                    Setting.TicketDude.EndComServer();
                    Setting.Log($"TicketDDude.EndComServer:{((Setting.TicketDude.LastErrorMessage == "") ? " OK" : " Error: " + Setting.TicketDude.LastErrorMessage)}");
                    // The reference is cleared only when EndComServer returns; if it throws, the
                    // message is logged and the object stays set.
                    Setting.TicketDude = null;
                }
                catch (Exception e)
                {
                    Setting.Log($"{e.Message}");
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			// Components are disposed only on an explicit Dispose, not from a finalizer.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.mNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.mContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mtxtStatus = new System.Windows.Forms.ToolStripTextBox();
			this.mStartMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.mStopMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.mPreferencesMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.mExitMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.mContextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			this.mNotifyIcon.ContextMenuStrip = this.mContextMenuStrip;
			this.mNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("mNotifyIcon.Icon")));
			this.mNotifyIcon.Text = "EvleVex";
			this.mNotifyIcon.Visible = true;
			// 
			// contextMenu
			// 
			this.mContextMenuStrip.Font = new System.Drawing.Font("Segoe UI", 9F);
			this.mContextMenuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.mContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mtxtStatus,
            this.mStartMenu,
            this.mStopMenu,
            this.toolStripMenuItem2,
            this.mPreferencesMenu,
            this.toolStripMenuItem1,
            this.mExitMenu});
			this.mContextMenuStrip.Name = "mContextMenuStrip";
			this.mContextMenuStrip.Size = new System.Drawing.Size(200, 152);
			// 
			// StatusMenu
			// 
			this.mtxtStatus.BackColor = System.Drawing.Color.LimeGreen;
			this.mtxtStatus.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
			this.mtxtStatus.ForeColor = System.Drawing.Color.White;
			this.mtxtStatus.Margin = new System.Windows.Forms.Padding(10, 1, 0, 1);
			this.mtxtStatus.Name = "mtxtStatus";
			this.mtxtStatus.ReadOnly = true;
			this.mtxtStatus.Size = new System.Drawing.Size(135, 30);
			this.mtxtStatus.Text = "Pornit";
			this.mtxtStatus.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// mStartMenu
			// 
			this.mStartMenu.Enabled = false;
			this.mStartMenu.Image = ((System.Drawing.Image)(resources.GetObject("mStartMenu.Image")));
			this.mStartMenu.Name = "mStartMenu";
			this.mStartMenu.Size = new System.Drawing.Size(199, 26);
			this.mStartMenu.Text = "Start ";
			this.mStartMenu.Click += new System.EventHandler(this.mStartMenu_Click);
			// 
			// mStopMenu
			// 
			this.mStopMenu.Enabled = false;
			this.mStopMenu.Image = ((System.Drawing.Image)(resources.GetObject("mStopMenu.Image")));
			this.mStopMenu.Name = "mStopMenu";
			this.mStopMenu.Size = new System.Drawing.Size(199, 26);
			this.mStopMenu.Text = "Stop";
			this.mStopMenu.Click += new System.EventHandler(this.mStopMenu_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(196, 6);
			// 
			// mPreferencesMenu
			// 
			this.mPreferencesMenu.Enabled = false;
			this.mPreferencesMenu.Image = ((System.Drawing.Image)(resources.GetObject("mPreferencesMenu.Image")));
			this.mPreferencesMenu.Name = "mPreferencesMenu";
			this.mPreferencesMenu.Size = new System.Drawing.Size(199, 26);
			this.mPreferencesMenu.Text = "Setari";
			this.mPreferencesMenu.Click += new System.EventHandler(this.mPreferencesMenu_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(196, 6);
			// 
			// mExitMenu
			// 
			this.mExitMenu.Image = ((System.Drawing.Image)(resources.GetObject("mExitMenu.Image")));
			this.mExitMenu.Name = "mExitMenu";
			this.mExitMenu.Size = new System.Drawing.Size(199, 26);
			this.mExitMenu.Text = "Iesire";
			this.mExitMenu.Click += new System.EventHandler(this.mExitMenu_Click);
			// 
			// MainForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(200, 110);
			this.ControlBox = false;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "EvleVex";
			this.mContextMenuStrip.ResumeLayout(false);
			this.mContextMenuStrip.PerformLayout();
			this.ResumeLayout(false);

		}
        #endregion
    }
}
