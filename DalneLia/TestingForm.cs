/*
 * A small window drives one Telescope the way a client program would. The setup, connect, slew,
 * sync and abort controls each call one driver member. A one-second timer shows the position while
 * the driver reports itself connected. Every call goes through RunCommand, so a driver exception
 * or a bad number becomes a message box instead of ending the program.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ASCOM.ElbeRa_DalteMex;

namespace DalneLia
{
    // The test harness: plays the ASCOM client's part for the driver.
    public class TestingForm : Form
    {
        private Button buttonSetup;
        private CheckBox checkBoxConnected;
        private Label labelRA;
        private TextBox textBoxRA;
        private Label labelDec;
        private TextBox textBoxDec;
        private Button buttonSlew;
        private Button buttonSync;
        private Button buttonAbort;
        private Label labelPosition;
        private Timer timerPosition;

        /// <summary>
        /// One driver instance for the whole life of the form.
        /// </summary>
        private Telescope m_telescope = new Telescope();

        public TestingForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.buttonSetup = new Button();
            this.checkBoxConnected = new CheckBox();
            this.labelRA = new Label();
            this.textBoxRA = new TextBox();
            this.labelDec = new Label();
            this.textBoxDec = new TextBox();
            this.buttonSlew = new Button();
            this.buttonSync = new Button();
            this.buttonAbort = new Button();
            this.labelPosition = new Label();
            this.timerPosition = new Timer();
            this.SuspendLayout();
            // 
            // buttonSetup
            // 
            this.buttonSetup.Location = new Point(12, 12);
            this.buttonSetup.Name = "buttonSetup";
            this.buttonSetup.Size = new Size(75, 23);
            this.buttonSetup.Text = "Setup...";
            this.buttonSetup.Click += new EventHandler(this.buttonSetup_Click);
            // 
            // checkBoxConnected
            // 
            this.checkBoxConnected.AutoSize = true;
            this.checkBoxConnected.Location = new Point(100, 16);
            this.checkBoxConnected.Name = "checkBoxConnected";
            this.checkBoxConnected.Text = "Connected";
            this.checkBoxConnected.CheckedChanged += new EventHandler(this.checkBoxConnected_CheckedChanged);
            // 
            // labelRA
            // 
            this.labelRA.AutoSize = true;
            this.labelRA.Location = new Point(12, 51);
            this.labelRA.Name = "labelRA";
            this.labelRA.Text = "RA (h)";
            // 
            // textBoxRA
            // 
            this.textBoxRA.Location = new Point(80, 48);
            this.textBoxRA.Name = "textBoxRA";
            this.textBoxRA.Size = new Size(100, 20);
            // 
            // labelDec
            // 
            this.labelDec.AutoSize = true;
            this.labelDec.Location = new Point(12, 77);
            this.labelDec.Name = "labelDec";
            this.labelDec.Text = "Dec (deg)";
            // 
            // textBoxDec
            // 
            this.textBoxDec.Location = new Point(80, 74);
            this.textBoxDec.Name = "textBoxDec";
            this.textBoxDec.Size = new Size(100, 20);
            // 
            // buttonSlew
            // 
            this.buttonSlew.Location = new Point(12, 104);
            this.buttonSlew.Name = "buttonSlew";
            this.buttonSlew.Size = new Size(75, 23);
            this.buttonSlew.Text = "Slew";
            this.buttonSlew.Click += new EventHandler(this.buttonSlew_Click);
            // 
            // buttonSync
            // 
            this.buttonSync.Location = new Point(93, 104);
            this.buttonSync.Name = "buttonSync";
            this.buttonSync.Size = new Size(75, 23);
            this.buttonSync.Text = "Sync";
            this.buttonSync.Click += new EventHandler(this.buttonSync_Click);
            // 
            // buttonAbort
            // 
            this.buttonAbort.Location = new Point(174, 104);
            this.buttonAbort.Name = "buttonAbort";
            this.buttonAbort.Size = new Size(75, 23);
            this.buttonAbort.Text = "Abort";
            this.buttonAbort.Click += new EventHandler(this.buttonAbort_Click);
            // 
            // labelPosition
            // 
            this.labelPosition.Location = new Point(12, 140);
            this.labelPosition.Name = "labelPosition";
            this.labelPosition.Size = new Size(260, 60);
            // 
            // timerPosition
            // 
            this.timerPosition.Interval = 1000;
            this.timerPosition.Tick += new EventHandler(this.timerPosition_Tick);
            // 
            // TestingForm
            // 
            this.ClientSize = new Size(284, 211);
            this.Controls.Add(this.buttonSetup);
            this.Controls.Add(this.checkBoxConnected);
            this.Controls.Add(this.labelRA);
            this.Controls.Add(this.textBoxRA);
            this.Controls.Add(this.labelDec);
            this.Controls.Add(this.textBoxDec);
            this.Controls.Add(this.buttonSlew);
            this.Controls.Add(this.buttonSync);
            this.Controls.Add(this.buttonAbort);
            this.Controls.Add(this.labelPosition);
            this.Name = "TestingForm";
            this.Text = "ElbeRa DalteMex Test Harness";
            this.FormClosing += new FormClosingEventHandler(this.TestingForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void RunCommand(Action command)
        {
            try
            {
                command();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, this.Text);
            }
        }

        private void buttonSetup_Click(object sender, EventArgs e)
        {
            RunCommand(m_telescope.SetupDialog);
        }

        private void checkBoxConnected_CheckedChanged(object sender, EventArgs e)
        {
            RunCommand(() => m_telescope.Connected = checkBoxConnected.Checked);
            // The timer follows the driver's state as read back after the attempt, not the box: if
            // connecting throws, the box stays checked but no position is polled.
            timerPosition.Enabled = m_telescope.Connected;
        }

        private void buttonSlew_Click(object sender, EventArgs e)
        {
            // RA is read in hours and Dec in degrees, parsed in the current culture; a parse error
            // is reported like a driver error.
            RunCommand(() => m_telescope.SlewToCoordinatesAsync(double.Parse(textBoxRA.Text), double.Parse(textBoxDec.Text)));
        }

        private void buttonSync_Click(object sender, EventArgs e)
        {
            RunCommand(() => m_telescope.SyncToCoordinates(double.Parse(textBoxRA.Text), double.Parse(textBoxDec.Text)));
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            RunCommand(m_telescope.AbortSlew);
        }

        private void timerPosition_Tick(object sender, EventArgs e)
        {
            // If reading the position throws, a message box appears on every tick until the driver
            // is disconnected.
            RunCommand(() => labelPosition.Text = string.Format("RA {0:0.0000} h, Dec {1:0.0000}\nAlt {2:0.0000}, Az {3:0.0000}",
                m_telescope.RightAscension, m_telescope.Declination, m_telescope.Altitude, m_telescope.Azimuth));
        }

        private void TestingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // CheckedChanged fires only when the value changes, so the driver is disconnected
            // through the usual path only when it was connected.
            checkBoxConnected.Checked = false;
        }
    }
}
