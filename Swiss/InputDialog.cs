/*
 * The constructor builds the controls first and only then fills in the caption, prompt and
 * default, because the labels and text box exist only after InitializeComponent. Closing through
 * OK or Cancel sets the dialog's DialogResult, and Enter and Escape press those buttons through
 * AcceptButton and CancelButton.
 */
using System;
using System.Windows.Forms;

namespace Swiss
{
    /// <summary>
    /// Asks for one line of text: the prompt, a text box holding the default, a help text below
    /// it, and OK and Cancel. Input is the text box's text.
    /// </summary>
    public class InputDialog : Form
    {
        private Label PromptLbl;
        private TextBox InputBox;
        private Label HelpLbl;
        private Button OKBtn;
        private Button CancelBtn;

        public InputDialog(string Caption, string Prompt, string DefaultText)
        {
            InitializeComponent();
            Text = Caption;
            PromptLbl.Text = Prompt;
            InputBox.Text = DefaultText;
        }

        public string Help
        {
            get { return HelpLbl.Text; }
            set { HelpLbl.Text = value; }
        }

        public string Input
        {
            get { return InputBox.Text; }
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            PromptLbl = new Label();
            InputBox = new TextBox();
            HelpLbl = new Label();
            OKBtn = new Button();
            CancelBtn = new Button();
            SuspendLayout();
            // 
            // PromptLbl
            // 
            PromptLbl.AutoSize = true;
            PromptLbl.Location = new System.Drawing.Point(12, 9);
            PromptLbl.Name = "PromptLbl";
            PromptLbl.Size = new System.Drawing.Size(35, 13);
            PromptLbl.TabIndex = 0;
            // 
            // InputBox
            // 
            InputBox.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            InputBox.Location = new System.Drawing.Point(12, 27);
            InputBox.Name = "InputBox";
            InputBox.Size = new System.Drawing.Size(336, 20);
            InputBox.TabIndex = 1;
            // 
            // HelpLbl
            // 
            HelpLbl.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            HelpLbl.Location = new System.Drawing.Point(12, 55);
            HelpLbl.Name = "HelpLbl";
            HelpLbl.Size = new System.Drawing.Size(336, 150);
            HelpLbl.TabIndex = 2;
            // 
            // OKBtn
            // 
            OKBtn.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right);
            OKBtn.DialogResult = DialogResult.OK;
            OKBtn.Location = new System.Drawing.Point(192, 213);
            OKBtn.Name = "OKBtn";
            OKBtn.Size = new System.Drawing.Size(75, 23);
            OKBtn.TabIndex = 3;
            OKBtn.Text = "OK";
            OKBtn.UseVisualStyleBackColor = true;
            // 
            // CancelBtn
            // 
            CancelBtn.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right);
            CancelBtn.DialogResult = DialogResult.Cancel;
            CancelBtn.Location = new System.Drawing.Point(273, 213);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new System.Drawing.Size(75, 23);
            CancelBtn.TabIndex = 4;
            CancelBtn.Text = "Cancel";
            CancelBtn.UseVisualStyleBackColor = true;
            // 
            // InputDialog
            // 
            AcceptButton = OKBtn;
            CancelButton = CancelBtn;
            ClientSize = new System.Drawing.Size(360, 248);
            Controls.Add(PromptLbl);
            Controls.Add(InputBox);
            Controls.Add(HelpLbl);
            Controls.Add(OKBtn);
            Controls.Add(CancelBtn);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InputDialog";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Windows Form Designer generated code
    }
}
