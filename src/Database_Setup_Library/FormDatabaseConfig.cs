/*
 * Lays out a fixed, centred dialog whose port spinner only takes 1 to 65535. Enter presses OK and
 * Escape presses Cancel, and callers fill the spinner with SetPort before they show the dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Database_Setup_Library
{
    /// <summary>
    /// Shown while the MySQL port is taken. OK returns DialogResult.OK with the chosen port in
    /// GetPort; Cancel returns DialogResult.Cancel.
    /// </summary>
    public class FormDatabaseConfig : Form
    {
        private Label labelPort;
        private NumericUpDown numericPort;
        private Button buttonOk;
        private Button buttonCancel;

        public FormDatabaseConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The NumericUpDown setter throws ArgumentOutOfRangeException for any port outside 1 to
        /// 65535.
        /// </summary>
        public void SetPort(int port)
        {
            this.numericPort.Value = port;
        }

        public int GetPort()
        {
            return (int)this.numericPort.Value;
        }

        private void InitializeComponent()
        {
            this.labelPort = new Label();
            this.numericPort = new NumericUpDown();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();

            this.labelPort.Location = new Point(12, 12);
            this.labelPort.Size = new Size(300, 32);
            this.labelPort.Text = "The MySQL port is already in use. Please enter another port:";

            this.numericPort.Location = new Point(12, 50);
            this.numericPort.Minimum = 1;
            this.numericPort.Maximum = 65535;

            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(156, 84);
            this.buttonOk.Text = "OK";

            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(237, 84);
            this.buttonCancel.Text = "Cancel";

            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(324, 119);
            this.Controls.AddRange(new Control[] { this.labelPort, this.numericPort, this.buttonOk, this.buttonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Database configuration";
        }
    }
}
