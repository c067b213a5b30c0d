namespace SapsCommonResources
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using LaunchPortal.Properties;

    internal class MessageBoxWithCheckbox : Form
    {
        private static string regKeyName = @"Software\Zalrevel\userdata\customMessageBox";
        private Microsoft.Win32.RegistryKey myRegKey;
        private String uniqueName;

        //Offset in pixels applied to the r. side of the form, after the text ends
        private int offset = 25;
        private DialogResult returnValue;

        public MessageBoxWithCheckbox(Form parent, String _uniqueName)
        {
            uniqueName = _uniqueName;


            InitializeComponent();

            Owner = parent;

            setGUIVariables();
        }

        private void setGUIVariables()
        {
            iconBox.Image = SystemIcons.Exclamation.ToBitmap();

            myCheckBox.Text = Resources.MessageWithCheckBoxDontShowAgain;
        }

        public void set(String _caption, String _message, String _button1Text, String _button2Text, String checkboxText, Icon _icon)
        {
            Text = _caption;
            message.Text = _message;

            if (_button1Text == null)
            {
                customButton1.Visible = false;
            }
            else
            {
                customButton1.Visible = true;
                customButton1.Text = _button1Text;
            }
            if (_button2Text == null)
            {
                customButton2.Visible = false;
            }
            else
            {
                customButton2.Visible = true;
            }
            if ((_button1Text == null) || (_button2Text == null))
            {
                customButton1.Left = (customButton1.Left + customButton2.Left) / 2;
                customButton2.Left = customButton1.Left;
            }

            customButton2.Text = _button2Text;
            iconBox.Image = _icon.ToBitmap();

            if (checkboxText != null)
            {
                myCheckBox.Text = checkboxText;
            }
        }

        public DialogResult showMeModal()
        {
            var result = showThisDialog();
            if (result == null)
            {
                ShowDialog();
                return returnValue;
            }
            return result.Value ? DialogResult.OK : DialogResult.Cancel;
        }

        public Boolean? showThisDialog()
        {
            Object lastSelectedValue = "notSetYet";

            try
            {
                myRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKeyName);
                lastSelectedValue = myRegKey.GetValue(uniqueName, "notSetYet");
                myRegKey.Close();
            }
            catch (Exception exception)
            {
            }

            if ((lastSelectedValue.ToString().ToLower() == "true"))
            {
                return true;
            }
            if ((lastSelectedValue.ToString().ToLower() == "false"))
            {
                return false;
            }

            return null;
        }

        private void setRegKey(Boolean newValue)
        {
            try
            {
                myRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKeyName);
                myRegKey.SetValue(uniqueName, newValue.ToString());
                myRegKey.Close();
            }
            catch (Exception exception)
            {
            }
        }

        public static void clearAllRegKeys()
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(regKeyName);
            }
            catch (Exception exception)
            {
            }
        }

        private void customButton1_Click(Object sender, EventArgs e)
        {
            if (myCheckBox.Checked)
            {
                setRegKey(true);
            }
            returnValue = DialogResult.OK;
            Hide();
        }

        private void customButton2_Click(Object sender, EventArgs e)
        {
            if (myCheckBox.Checked)
            {
                setRegKey(false);
            }
            returnValue = DialogResult.Cancel;
            Hide();
        }

        private void message_SizeChanged(Object sender, EventArgs e)
        {
            //Width = Height = Top = Left are in pixels, labels width depends on word wrapping as defined into the dialog editor

            Width = message.Location.X + message.Width + offset;
            if (Width < 344)
            {
                Width = 344;
            }

            customButton1.Left = (Width / 2) - customButton1.Width - 2;
            customButton2.Left = customButton1.Right + 2;
        }

        #region Windows Form Designer

        private System.ComponentModel.IContainer components = null;
        private CheckBox myCheckBox;
        private PictureBox iconBox;
        private Label message;
        private Button customButton1;
        private Button customButton2;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageBoxWithCheckbox));
            this.myCheckBox = new System.Windows.Forms.CheckBox();
            this.iconBox = new System.Windows.Forms.PictureBox();
            this.message = new System.Windows.Forms.Label();
            this.customButton2 = new System.Windows.Forms.Button();
            this.customButton1 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).BeginInit();
            this.SuspendLayout();
            // 
            // myCheckBox
            // 
            resources.ApplyResources(this.myCheckBox, "myCheckBox");
            this.myCheckBox.Name = "myCheckBox";
            this.myCheckBox.UseVisualStyleBackColor = true;

            // 
            // iconBox
            // 
            this.iconBox.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.iconBox, "iconBox");
            this.iconBox.Name = "iconBox";
            this.iconBox.TabStop = false;
            // 
            // message
            // 
            resources.ApplyResources(this.message, "message");
            this.message.MaximumSize = new System.Drawing.Size(500, 0);
            this.message.Name = "message";
            this.message.SizeChanged += new System.EventHandler(this.message_SizeChanged);
            // 
            // customButton2
            // 
            resources.ApplyResources(this.customButton2, "customButton2");
            this.customButton2.Name = "customButton2";
            this.customButton2.UseVisualStyleBackColor = false;
            this.customButton2.Click += new System.EventHandler(this.customButton2_Click);
            // 
            // customButton1
            // 
            resources.ApplyResources(this.customButton1, "customButton1");
            this.customButton1.Name = "customButton1";
            this.customButton1.UseVisualStyleBackColor = false;
            this.customButton1.Click += new System.EventHandler(this.customButton1_Click);
            // 
            // MessageBoxWithCheckbox
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.customButton2);
            this.Controls.Add(this.customButton1);
            this.Controls.Add(this.message);
            this.Controls.Add(this.iconBox);
            this.Controls.Add(this.myCheckBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageBoxWithCheckbox";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
