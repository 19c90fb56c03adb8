using System;
using System.Drawing;
using System.Windows.Forms;

namespace evleVex
{
    /// <summary>
    /// The prompt shown while the key code waits for cards. Mode "ShowDialog" is shown modally and
    /// closed by the caller with DialogResult.OK; mode "Show" is shown modeless and polled through
    /// IsClosed. "Anuleaza" closes it with DialogResult.Cancel.
    /// </summary>
    public class KeyMessage : BaseForm
    {
        private string mode;
        private Label lblRoom;
        private Label lblMessage;
        private Button btnCancel;

        public KeyMessage(string mode)
        {
            this.mode = mode;
            lblRoom = new Label { Location = new Point(12, 15), Size = new Size(316, 25), Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            lblMessage = new Label { Location = new Point(12, 45), Size = new Size(316, 25), ForeColor = Color.Red };
            btnCancel = new Button { Text = "Anuleaza", Location = new Point(128, 80), Size = new Size(90, 28) };
            btnCancel.Click += new EventHandler(btnCancel_Click);
            FormClosed += delegate { IsClosed = true; };
            Controls.AddRange(new Control[] { lblRoom, lblMessage, btnCancel });
            CancelButton = btnCancel;
            ClientSize = new Size(340, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Text = "EvleVex";
            SetRoom("");
        }

        public bool IsClosed { get; set; }

        public void SetRoom(string room)
        {
            lblRoom.Text = room == "" ? "Apropiati cardul" : "Apropiati cardul pentru camera " + room;
        }

        public void SetFacilities(int card)
        {
            lblRoom.Text = "Apropiati cardul " + card + " pentru facilitati";
        }

        public void SetMessage(string message)
        {
            lblMessage.Text = message;
        }

        /// <summary>
        /// In "Show" mode the form lives on a thread with no message loop; the messages waiting
        /// for it (painting, the Anuleaza click) are handled here, where the key code refreshes it.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            Application.DoEvents();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            IsClosed = true;
            DialogResult = DialogResult.Cancel;
            if (mode == "Show")
            {
                Close();
            }
        }
    }
}
