/*
 * Shows a message dialog with a caption, message text, icon, up to three localized buttons, and
 * optionally a check box or an input box. The constructor fills the controls and grows the form
 * for long messages. It fills the buttons from the right, so btn1 holds the last choice of the
 * set. A button click turns the button's text back into a DialogResult through GetResult, stores
 * it in _result and closes the form. Callers construct the form, show it, then read Result,
 * CheckResult and InputResult once it has closed.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    class FormMessage : Form
    {
        /// <summary>
        /// Messages with up to this many lines fit the designed height; the form gains one text
        /// line of height for each line beyond it.
        /// </summary>
        readonly int _maxTextLines = 3;
        /// <summary>
        /// Stays DialogResult.None unless a click gives GetResult a button text that matches one of
        /// its localized labels.
        /// </summary>
        DialogResult _result;

        private System.ComponentModel.IContainer components;
        private GroupBox grpMessage;
        private PictureBox pictureBox;
        private Button btn1;
        private Button btn2;
        private Button btn3;
        private CheckBox checkOption;
        private LineRichTextBox richTxtMessage;
        private Panel hiderPanel;
        private Label lblCaption;
        private TextBox txtInput;

        public FormMessage(string title, string caption, string message, MessageBoxIcon icon, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
            : this(title, caption, message, icon, buttons, defaultButton, "", false)
        {
        }

        /// <summary>
        /// Delegates with no check box, then shows the input box, which the designer creates
        /// hidden; pressing Return in it clicks btn2.
        /// </summary>
        public FormMessage(string title, string caption, string message, string input, MessageBoxIcon icon, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
            : this(title, caption, message, icon, buttons, defaultButton, "", false)
        {
            txtInput.Text = input;
            txtInput.Show();
        }

        public FormMessage(string title, string caption, string message, MessageBoxIcon icon, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, string checkOptionText, bool checkBoxValue)
        {
            InitializeComponent();

            // Set after InitializeComponent, so controls without their own font inherit it;
            // lblCaption keeps its own bold font.
            Font = new Font("Tahoma", 8.25f);

            Text = title;
            lblCaption.Text = caption;
            richTxtMessage.Text = message;

            // The count comes from the control through its window handle, after the message text
            // has been assigned.
            if (richTxtMessage.LineCount >= _maxTextLines)
            {
                // The sample text is only used to get the height of one line in the message font.
                Size textSize = TextRenderer.MeasureText("testing", richTxtMessage.Font);
                // Example: with 5 lines and a line height of 13, the form grows by (5 - 3) * 13 =
                // 26 pixels; exactly 3 lines passes the test but adds 0.
                Size = new Size(Size.Width, Size.Height + ((richTxtMessage.LineCount - _maxTextLines) * textSize.Height));
            }

            checkOption.Text = checkOptionText;
            // An empty option text hides the check box and leaves it unchecked, so CheckResult is
            // then false.
            checkOption.Visible = checkOption.Text.Length > 0;

            if (checkOption.Text.Length > 0)
            {
                checkOption.Checked = checkBoxValue;
            }

            // Error shares its enum value with Hand and Stop, so all three get the stop image;
            // Warning and any other icon fall back to the information image.
            switch (icon)
            {
                case MessageBoxIcon.Question:
                    pictureBox.Image = UserInterface.MakeTransparent(Properties.Resources.question);
                    break;
                case MessageBoxIcon.Information:
                    pictureBox.Image = UserInterface.MakeTransparent(Properties.Resources.information);
                    break;
                case MessageBoxIcon.Error:
                    pictureBox.Image = UserInterface.MakeTransparent(Properties.Resources.stop);
                    break;
                default:
                    pictureBox.Image = UserInterface.MakeTransparent(Properties.Resources.information);
                    break;
            }

            // Buttons are placed right to left (btn1 at x 369, btn2 at 283, btn3 at 197), so the
            // rightmost holds the negative or last choice, e.g. OKCancel puts Cancel in btn1 and
            // OK in btn2.
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    btn1.Visible = true;
                    btn2.Visible = btn3.Visible = false;
                    btn1.Text = ConfigProgram.GetLocalizedString("OK");
                    break;
                case MessageBoxButtons.OKCancel:
                    btn1.Visible = btn2.Visible = true;
                    btn3.Visible = false;
                    btn1.Text = ConfigProgram.GetLocalizedString("Cancel");
                    btn2.Text = ConfigProgram.GetLocalizedString("OK");
                    break;
                case MessageBoxButtons.YesNo:
                    btn1.Visible = btn2.Visible = true;
                    btn3.Visible = false;
                    btn1.Text = ConfigProgram.GetLocalizedString("No");
                    btn2.Text = ConfigProgram.GetLocalizedString("Yes");
                    break;
                case MessageBoxButtons.YesNoCancel:
                    btn1.Visible = btn2.Visible = btn3.Visible = true;
                    btn1.Text = ConfigProgram.GetLocalizedString("Cancel");
                    btn2.Text = ConfigProgram.GetLocalizedString("No");
                    btn3.Text = ConfigProgram.GetLocalizedString("Yes");
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    btn1.Visible = btn2.Visible = btn3.Visible = true;
                    btn1.Text = ConfigProgram.GetLocalizedString("Ignore");
                    btn2.Text = ConfigProgram.GetLocalizedString("Retry");
                    btn3.Text = ConfigProgram.GetLocalizedString("Abort");
                    break;
                case MessageBoxButtons.RetryCancel:
                    btn1.Visible = btn2.Visible = true;
                    btn3.Visible = false;
                    btn1.Text = ConfigProgram.GetLocalizedString("Cancel");
                    btn2.Text = ConfigProgram.GetLocalizedString("Retry");
                    break;
                default:
                    btn1.Visible = true;
                    btn2.Visible = btn3.Visible = false;
                    btn1.Text = ConfigProgram.GetLocalizedString("OK");
                    break;
            }

            // The default button refers to btn1 to btn3 by position, so Button1 is the rightmost
            // button, not the first choice of the set.
            switch (defaultButton)
            {
                case MessageBoxDefaultButton.Button1:
                    btn1.Focus();
                    break;
                case MessageBoxDefaultButton.Button2:
                    btn2.Focus();
                    break;
                case MessageBoxDefaultButton.Button3:
                    btn3.Focus();
                    break;
            }

            _result = DialogResult.None;
        }

        /// <summary>
        /// Read by WinForms when the window handle is created; the helpers adjust the style flags
        /// in place before they are returned.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                UserInterface.AddDropShadow(ref cp);
                UserInterface.HideCloseButton(ref cp);
                return cp;
            }
        }

        public DialogResult Result
        {
            get { return this._result; }
        }

        public bool CheckResult
        {
            get { return checkOption.Checked; }
        }

        public string InputResult
        {
            get { return txtInput.Text; }
        }

        /// <summary>
        /// Compares the button's text with each localized label in a fixed order, and the first
        /// match wins. If two labels localize to the same text, the earlier branch decides. Text
        /// matching no label leaves None.
        /// </summary>
        private void GetResult(string btnText)
        {
            _result = DialogResult.None;
            if (btnText == ConfigProgram.GetLocalizedString("OK"))
            {
                _result = DialogResult.OK;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("Cancel"))
            {
                _result = DialogResult.Cancel;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("Yes"))
            {
                _result = DialogResult.Yes;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("No"))
            {
                _result = DialogResult.No;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("Abort"))
            {
                _result = DialogResult.Abort;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("Retry"))
            {
                _result = DialogResult.Retry;
            }
            else if (btnText == ConfigProgram.GetLocalizedString("Ignore"))
            {
                _result = DialogResult.Ignore;
            }
        }

        /// <summary>
        /// All three buttons share this pattern: the result comes from the clicked button's current
        /// text, not from which button it is.
        /// </summary>
        private void btn1_Click(object sender, EventArgs e)
        {
            GetResult(((Button)sender).Text);
            Close();
        }

        private void btn2_Click(object sender, EventArgs e)
        {
            GetResult(((Button)sender).Text);
            Close();
        }

        private void btn3_Click(object sender, EventArgs e)
        {
            GetResult(((Button)sender).Text);
            Close();
        }

        private void richTxtMessage_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // Passes the link text to the shell through Process.Start, which opens it with the
            // program registered for it.
            Process.Start(e.LinkText);
        }

        /// <summary>
        /// Return submits the input; btn2 is OK for OKCancel, Yes for YesNo and No for YesNoCancel.
        /// </summary>
        private void txtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                btn2.PerformClick();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls. hiderPanel is added first, so it is frontmost and covers the top
        /// 11 pixels, including the group box's top edge at y 4.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMessage));
            this.grpMessage = new GroupBox();
            this.txtInput = new TextBox();
            this.lblCaption = new Label();
            this.richTxtMessage = new LineRichTextBox();
            this.pictureBox = new PictureBox();
            this.btn1 = new Button();
            this.btn2 = new Button();
            this.btn3 = new Button();
            this.checkOption = new CheckBox();
            this.hiderPanel = new Panel();
            this.grpMessage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // grpMessage
            // 
            this.grpMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grpMessage.BackColor = Color.White;
            this.grpMessage.Controls.Add(this.txtInput);
            this.grpMessage.Controls.Add(this.lblCaption);
            this.grpMessage.Controls.Add(this.richTxtMessage);
            this.grpMessage.Controls.Add(this.pictureBox);
            this.grpMessage.Location = new Point(8, 4);
            this.grpMessage.Name = "grpMessage";
            this.grpMessage.Size = new Size(441, 105);
            this.grpMessage.TabIndex = 0;
            this.grpMessage.TabStop = false;
            // 
            // txtInput
            // 
            this.txtInput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtInput.Location = new Point(68, 70);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new Size(353, 20);
            this.txtInput.TabIndex = 0;
            this.txtInput.Visible = false;
            this.txtInput.KeyDown += new KeyEventHandler(this.txtInput_KeyDown);
            // 
            // lblCaption
            // 
            this.lblCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblCaption.BackColor = Color.White;
            this.lblCaption.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblCaption.Location = new Point(5, 10);
            this.lblCaption.Name = "lblCaption";
            this.lblCaption.Size = new Size(432, 29);
            this.lblCaption.TabIndex = 6;
            this.lblCaption.Text = "Message Caption";
            // 
            // richTxtMessage
            // 
            this.richTxtMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.richTxtMessage.BackColor = Color.White;
            this.richTxtMessage.BorderStyle = BorderStyle.None;
            this.richTxtMessage.Cursor = Cursors.Arrow;
            this.richTxtMessage.Location = new Point(68, 41);
            this.richTxtMessage.Name = "richTxtMessage";
            this.richTxtMessage.ReadOnly = true;
            this.richTxtMessage.ScrollBars = RichTextBoxScrollBars.None;
            this.richTxtMessage.Size = new Size(353, 50);
            this.richTxtMessage.TabIndex = 2;
            this.richTxtMessage.TabStop = false;
            this.richTxtMessage.Text = "Message Text";
            this.richTxtMessage.LinkClicked += new LinkClickedEventHandler(this.richTxtMessage_LinkClicked);
            // 
            // pictureBox
            // 
            this.pictureBox.Image = Properties.Resources.question;
            this.pictureBox.Location = new Point(17, 39);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new Size(34, 36);
            this.pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pictureBox.TabIndex = 0;
            this.pictureBox.TabStop = false;
            // 
            // btn1
            // 
            this.btn1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn1.DialogResult = DialogResult.Cancel;
            this.btn1.Location = new Point(369, 117);
            this.btn1.Name = "btn1";
            this.btn1.Size = new Size(80, 28);
            this.btn1.TabIndex = 3;
            this.btn1.Text = "Button1";
            this.btn1.UseVisualStyleBackColor = true;
            this.btn1.Click += new EventHandler(this.btn1_Click);
            // 
            // btn2
            // 
            this.btn2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn2.Location = new Point(283, 117);
            this.btn2.Name = "btn2";
            this.btn2.Size = new Size(80, 28);
            this.btn2.TabIndex = 2;
            this.btn2.Text = "Button2";
            this.btn2.UseVisualStyleBackColor = true;
            this.btn2.Click += new EventHandler(this.btn2_Click);
            // 
            // btn3
            // 
            this.btn3.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn3.Location = new Point(197, 117);
            this.btn3.Name = "btn3";
            this.btn3.Size = new Size(80, 28);
            this.btn3.TabIndex = 1;
            this.btn3.Text = "Button3";
            this.btn3.UseVisualStyleBackColor = true;
            this.btn3.Click += new EventHandler(this.btn3_Click);
            // 
            // checkOption
            // 
            this.checkOption.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.checkOption.AutoSize = true;
            this.checkOption.Location = new Point(8, 125);
            this.checkOption.Name = "checkOption";
            this.checkOption.Size = new Size(15, 14);
            this.checkOption.TabIndex = 4;
            this.checkOption.UseVisualStyleBackColor = true;
            // 
            // hiderPanel
            // 
            this.hiderPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.hiderPanel.BackColor = SystemColors.Control;
            this.hiderPanel.Location = new Point(-2, -1);
            this.hiderPanel.Name = "hiderPanel";
            this.hiderPanel.Size = new Size(461, 11);
            this.hiderPanel.TabIndex = 5;
            // 
            // FormMessage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(457, 154);
            this.Controls.Add(this.hiderPanel);
            this.Controls.Add(this.checkOption);
            this.Controls.Add(this.btn3);
            this.Controls.Add(this.btn2);
            this.Controls.Add(this.btn1);
            this.Controls.Add(this.grpMessage);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Message Title";
            this.grpMessage.ResumeLayout(false);
            this.grpMessage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
     }
}
