/*
 * A borderless, topmost 400x200 window, centred on the screen and kept off the taskbar, whose
 * single docked label fills it with centred text.
 */
namespace rfid_console
{
    using System.Windows.Forms;

    /// <summary>
    /// Start-up splash, run on its own thread while the main form is built.
    /// </summary>
    public class Splash : Form
    {
        private Label lblTitle;

        public Splash()
        {
            InitializeComponent();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Text = "ElreNex RFID Console" + System.Environment.NewLine + "Loading ...";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Splash
            // 
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(400, 200);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Splash";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        #endregion
    }
}
