/*
 * A fixed-size dialog whose OK and Cancel buttons, also pressed by Enter and Esc, set
 * DialogResult; chkSuppressWarning is public so the caller can read it afterwards.
 */
namespace rfid_console
{
    using System.Windows.Forms;

    /// <summary>
    /// Warns before the advanced pages open; OK goes on, Cancel leaves the page.
    /// </summary>
    public class AdvancedFeaturesWarning : Form
    {
        private Label lblWarning;
        public CheckBox chkSuppressWarning;
        private Button btnOK;
        private Button btnCancel;

        public AdvancedFeaturesWarning()
        {
            InitializeComponent();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblWarning = new System.Windows.Forms.Label();
            this.chkSuppressWarning = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblWarning
            // 
            this.lblWarning.Location = new System.Drawing.Point(12, 12);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(356, 60);
            this.lblWarning.Text = "These pages change advanced reader settings. Wrong values can stop the reader from reading tags. Continue?";
            // 
            // chkSuppressWarning
            // 
            this.chkSuppressWarning.AutoSize = true;
            this.chkSuppressWarning.Location = new System.Drawing.Point(12, 80);
            this.chkSuppressWarning.Name = "chkSuppressWarning";
            this.chkSuppressWarning.TabIndex = 2;
            this.chkSuppressWarning.Text = "Do not show this warning again";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(212, 108);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(293, 108);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            // 
            // AdvancedFeaturesWarning
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(380, 143);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.chkSuppressWarning);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AdvancedFeaturesWarning";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Advanced Features";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
