/*
 * Shows a small always-available window that controls a mount through MountDriver.MountController.
 * The tracking checkbox starts or stops tracking, and the XY slider sets motion rates. The
 * controller's TrackingChangedEvent is mirrored back into the checkbox on the UI thread. Window
 * position, transparency and always-on-top are read from VirtualHandsetSettings in the
 * constructor, then written back when the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DalneLia
{
    public class VirtualHandset : Form
    {
        private IContainer components = null;
        private CheckBox checkBoxTracking;
        private TrackBar trackBarTransparency;
        private Label label1;
        private CheckBox checkBoxTopMost;
        private GroupBox groupBox1;
        private XYSlider xySlider1;

        /// <summary>
        /// Stays null until the constructor has set the tracking checkbox, so the checkbox and
        /// slider handlers ignore events raised before then.
        /// </summary>
        MountDriver.MountController m_mc = null;
        VirtualHandsetSettings m_settings;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.checkBoxTracking = new CheckBox();
            this.trackBarTransparency = new TrackBar();
            this.label1 = new Label();
            this.checkBoxTopMost = new CheckBox();
            this.groupBox1 = new GroupBox();
            this.xySlider1 = new XYSlider();
            ((ISupportInitialize)(this.trackBarTransparency)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxTracking
            // 
            this.checkBoxTracking.AutoSize = true;
            this.checkBoxTracking.Checked = true;
            this.checkBoxTracking.CheckState = CheckState.Checked;
            this.checkBoxTracking.Location = new Point(13, 13);
            this.checkBoxTracking.Name = "checkBoxTracking";
            this.checkBoxTracking.Size = new Size(68, 17);
            this.checkBoxTracking.TabIndex = 0;
            this.checkBoxTracking.Text = "Tracking";
            this.checkBoxTracking.UseVisualStyleBackColor = true;
            this.checkBoxTracking.CheckedChanged += new EventHandler(this.checkBoxTracking_CheckedChanged);
            // 
            // trackBarTransparency
            // 
            this.trackBarTransparency.LargeChange = 10;
            this.trackBarTransparency.Location = new Point(108, 38);
            this.trackBarTransparency.Maximum = 80;
            this.trackBarTransparency.Name = "trackBarTransparency";
            this.trackBarTransparency.Size = new Size(189, 45);
            this.trackBarTransparency.SmallChange = 5;
            this.trackBarTransparency.TabIndex = 1;
            this.trackBarTransparency.TickFrequency = 5;
            this.trackBarTransparency.Scroll += new EventHandler(this.trackBarTransparency_Scroll);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(30, 48);
            this.label1.Name = "label1";
            this.label1.Size = new Size(72, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Transparancy";
            // 
            // checkBoxTopMost
            // 
            this.checkBoxTopMost.AutoSize = true;
            this.checkBoxTopMost.Location = new Point(6, 19);
            this.checkBoxTopMost.Name = "checkBoxTopMost";
            this.checkBoxTopMost.Size = new Size(96, 17);
            this.checkBoxTopMost.TabIndex = 3;
            this.checkBoxTopMost.Text = "Always on Top";
            this.checkBoxTopMost.UseVisualStyleBackColor = true;
            this.checkBoxTopMost.CheckedChanged += new EventHandler(this.checkBoxTopMost_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.checkBoxTopMost);
            this.groupBox1.Controls.Add(this.trackBarTransparency);
            this.groupBox1.Location = new Point(13, 283);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(303, 106);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Window";
            // 
            // xySlider1
            // 
            this.xySlider1.Location = new Point(50, 50);
            this.xySlider1.Name = "xySlider1";
            this.xySlider1.Size = new Size(180, 174);
            this.xySlider1.TabIndex = 5;
            this.xySlider1.OffsetChanged += new EventHandler(this.xySlider1_OffsetChanged);
            // 
            // VirtualHandset
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(328, 401);
            this.ControlBox = false;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.checkBoxTracking);
            this.Controls.Add(this.xySlider1);
            this.MaximizeBox = false;
            this.Name = "VirtualHandset";
            this.ShowIcon = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "VirtualHandset";
            this.FormClosing += new FormClosingEventHandler(this.VirtualHandset_FormClosing);
            this.Load += new EventHandler(this.VirtualHandset_Load);
            ((ISupportInitialize)(this.trackBarTransparency)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public VirtualHandset(MountDriver.MountController mc)
        {
            InitializeComponent();

            // First set tracking to the correct state before we add the event handler, otherwise we get called unnecessarily.
            checkBoxTracking.Checked = mc.IsTracking();

            m_settings = new VirtualHandsetSettings();
            m_settings.LoadFromRegistry();
            m_mc = mc; m_mc.TrackingChangedEvent += new MountDriver.MountController.TrackingChangedEventHandler(m_mc_TrackingChangedEvent); 

            // Delay topmost until after all other Form initialisation
            // If we let it happen then the Controls on the VirtualHandset always remain in front and we can't
            // view the main Control form.
            TopMost = m_settings.TopMost;
            checkBoxTopMost.Checked = TopMost;
            trackBarTransparency.Value = m_settings.Transparency;
            SetTransparency();
        }

        /// <summary>
        /// BeginInvoke queues this same method onto the UI thread, where InvokeRequired is false,
        /// without blocking the controller's thread.
        /// </summary>
        void m_mc_TrackingChangedEvent(bool bNewStatus)
        {
            // As this is being called from another thread we need to Invoke it onto our GUI's thread
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MountDriver.MountController.TrackingChangedEventHandler(m_mc_TrackingChangedEvent), new object[] { bNewStatus });
            }
            else
            {
                // Raises CheckedChanged only when the value actually differs, which then calls
                // StartTracking or StopTracking on the controller.
                checkBoxTracking.Checked = bNewStatus;
            }
        }

        private void checkBoxTopMost_CheckedChanged(object sender, EventArgs e)
        {
            TopMost = checkBoxTopMost.Checked;
        }

        private void trackBarTransparency_Scroll(object sender, EventArgs e)
        {
            SetTransparency();
        }

        /// <summary>
        /// Example: a slider value of 30 gives Opacity 0.7; the trackbar maximum of 80 keeps
        /// Opacity at 0.2 or above.
        /// </summary>
        private void SetTransparency()
        {
            // 100% - spec as it is more inuitive is at odds with Opacity value
            Opacity = 1.0 - trackBarTransparency.Value / 100.0;
        }

        private void checkBoxTracking_CheckedChanged(object sender, EventArgs e)
        {
            // The designer starts the checkbox checked, so the constructor's sync from
            // mc.IsTracking() can raise this event before m_mc is assigned; this guard keeps that
            // sync from issuing a tracking command.
            if (m_mc == null) return;

            if (checkBoxTracking.Checked)
            {
                m_mc.StartTracking();
            }
            else
            {
                m_mc.StopTracking();
            }
        }

        private void xySlider1_OffsetChanged(object sender, EventArgs e)
        {
            if (m_mc == null) return;

            // X drives azimuth and Y altitude, at up to 800 x sidereal, finer near the centre
            m_mc.StartMoving(SliderRate(xySlider1.YOffset), SliderRate(xySlider1.XOffset));
        }

        /// <summary>
        /// Squares the magnitude but keeps the sign: 0.5 gives 200, -0.5 gives -200, and 1 gives
        /// 800.
        /// </summary>
        private static double SliderRate(double offset)
        {
            return 800.0 * offset * Math.Abs(offset);
        }

        private void VirtualHandset_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Values are taken from the live window and controls on every close, so changes made
            // during the session persist.
            m_settings.X = Location.X;
            m_settings.Y = Location.Y;
            m_settings.Transparency = trackBarTransparency.Value;
            m_settings.TopMost = checkBoxTopMost.Checked;
            m_settings.Save();
        }

        private void VirtualHandset_Load(object sender, EventArgs e)
        {
            SetDesktopLocation(m_settings.X, m_settings.Y);
        }
    }
}
