/*
 * Builds a settings dialog by reflection. Each public field of ConfigParams marked with
 * PersistAttribute gets a label and an input box. When an alignment is passed, its two backlash
 * fields are added after those rows. Rows stack downward in the order they are added, and
 * InitializeComponent runs last so the buttons and the window height fit below the final row. OK
 * parses every box before writing any field, so one bad entry leaves every setting as it was; only
 * then are the fields set and ConfigParams saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using MountDriver;

namespace ASCOM.ElbeRa_DalteMex
{
    // The driver's setup dialog: a row for each persisted setting, and for the mount's backlash
    // amounts when an alignment is handed in. OK writes them back and saves the settings.
    public class SetupDialogForm : Form
    {
        /// <summary>
        /// Ties an input box to the field and the object it edits, so OK can write back to
        /// ConfigParams or to the alignment alike.
        /// </summary>
        private class Setting
        {
            public object Owner;
            public FieldInfo Field;
            public Control Box;
        }

        private Button buttonOK;
        private Button buttonCancel;

        private ConfigParams m_params;
        /// <summary>
        /// Rows in display order; its Count also gives the y of the next row and of the buttons.
        /// </summary>
        private List<Setting> m_settings = new List<Setting>();

        public SetupDialogForm(ConfigParams configParams, MountAlignment alignment, bool bOption)
        {
            m_params = configParams;

            foreach (FieldInfo fi in typeof(ConfigParams).GetFields())
            {
                if (fi.IsDefined(typeof(PersistAttribute), false))
                {
                    AddSetting(configParams, fi);
                }
            }
            if (alignment != null)
            {
                AddSetting(alignment, typeof(MountAlignment).GetField(nameof(MountAlignment.AltitudeBacklash)));
                AddSetting(alignment, typeof(MountAlignment).GetField(nameof(MountAlignment.AzimuthBacklash)));
            }

            // Must come after the AddSetting calls, since it reads m_settings.Count to put the
            // buttons under the last row.
            InitializeComponent();
        }

        private void AddSetting(object owner, FieldInfo fi)
        {
            // Each row sits 26 pixels below the one before: the third row, added when Count is 2,
            // gets y = 64.
            int y = 12 + 26 * m_settings.Count;
            object value = fi.GetValue(owner);

            Label label = new Label();
            label.AutoSize = true;
            label.Location = new Point(12, y + 3);
            label.Text = fi.Name;

            Control box;
            // Booleans get a check box, the ComPort field a drop-down, and every other field a
            // text box.
            if (fi.FieldType == typeof(bool))
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Checked = (bool)value;
                box = checkBox;
            }
            else if (fi.Name == "ComPort")
            {
                ComboBox comboBox = new ComboBox();
                // The list is this machine's serial ports plus "MOCK"; the default DropDown style
                // stays editable, so the stored port is shown even when it is not listed.
                comboBox.Items.AddRange(SerialPort.GetPortNames());
                comboBox.Items.Add("MOCK");
                box = comboBox;
            }
            else
            {
                box = new TextBox();
            }
            if (!(box is CheckBox))
            {
                // ToString formats with the current culture, the same culture Convert.ChangeType
                // parses with on OK.
                box.Text = value.ToString();
            }
            box.Location = new Point(170, y);
            // The field name doubles as the control name, so a box can be looked up with
            // Controls.Find.
            box.Name = fi.Name;
            box.Size = new Size(120, 20);

            this.Controls.Add(label);
            this.Controls.Add(box);
            m_settings.Add(new Setting { Owner = owner, Field = fi, Box = box });
        }

        private void InitializeComponent()
        {
            int y = 12 + 26 * m_settings.Count + 8;
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new Point(134, y);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(215, y);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            // 
            // SetupDialogForm
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(302, y + 35);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupDialogForm";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ElbeRa DalteMex Setup";
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Every value is converted here before any field is touched.
            object[] values = new object[m_settings.Count];
            for (int i = 0; i < m_settings.Count; i++)
            {
                Setting s = m_settings[i];
                if (s.Box is CheckBox)
                {
                    values[i] = ((CheckBox)s.Box).Checked;
                    continue;
                }
                try
                {
                    // Converts the trimmed text to the field's type: " 80 " for an int field gives
                    // 80, while "abc" throws and is caught below.
                    values[i] = Convert.ChangeType(s.Box.Text.Trim(), s.Field.FieldType);
                }
                catch (Exception)
                {
                    MessageBox.Show("'" + s.Box.Text + "' is not a valid value for " + s.Field.Name, this.Text);
                    // Returns without setting DialogResult, so the dialog stays open and no field
                    // has changed.
                    return;
                }
            }

            for (int i = 0; i < m_settings.Count; i++)
            {
                m_settings[i].Field.SetValue(m_settings[i].Owner, values[i]);
            }
            // Only ConfigParams is saved here.
            m_params.Save();
            // The OK button has no DialogResult of its own, so the modal dialog closes only after
            // every value has parsed.
            this.DialogResult = DialogResult.OK;
        }
    }
}
