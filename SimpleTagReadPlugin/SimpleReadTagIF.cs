/*
 * Adds a "Simple Read Tags" page to the main JalraLia form and keeps it in step with that form.
 * Edits in the stop-after and dwell boxes are copied into the main form's own boxes, and button
 * clicks are forwarded to its handlers. Four events from the main form update the elapsed time,
 * the counts and the enabled state of the controls. The constructor must run first, because it
 * sets the main-form reference and subscribes to the events; AddToInterface then moves the page
 * into the main form. Until then, the borderless form only holds the page in its own tab control.
 */
namespace SimpleTagReadPlugin
{
    using System;
    using System.Windows.Forms;
    using System.ComponentModel;
    using System.Drawing;

    using rfid_console;

    public class SimpleReadTagIF : Form, rfid_console.FormPlugin
    {
        /// <summary>
        /// Set once in the constructor. The text-changed and click handlers dereference it, so none
        /// of them may run before it is assigned.
        /// </summary>
        private rfid_console.JalraLia mainForm;
        private TabControl tabControl1;
        /// <summary>
        /// All visible controls are children of this page, so they move with it when AddToInterface
        /// moves it.
        /// </summary>
        public TabPage tpgSimpleReadTags;
        
        private Label lblClearingBuffer;
        private Label lblSimpleTotalCount;
        private Label lblSimpleTagCount;
        private Label lblSimpleUniqueCount;
        private Label lblReadCount;
        public TextBox txtSimpleStopAfter;
        private Label simpleStopAfter;
        public TextBox txtSimpleReadTime;
        private Label simpleReadTime;
        public Button btnSimpleCRead;
        public TextBox txtSimpleReaderDwell;
        private Label simpleReaderDwell;
        public Button btnSimpleClear;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        public SimpleReadTagIF(rfid_console.JalraLia jalraLiaForm)
        {
            // InitializeComponent runs before mainForm is set. The designer assigns the "0" and
            // "500000" defaults before it wires TextChanged, so they are handed to the main form
            // here.
            InitializeComponent();
            mainForm = jalraLiaForm;
            // Passing null for both arguments works because the two handlers ignore their
            // parameters.
            txtSimpleStopAfter_TextChanged(null, null);
            txtSimpleReaderDwell_TextChanged(null, null);

            // JalraLiaForm events that we need to respond to
            mainForm.ReadTagTimerTick += new EventHandler<int>(ReadTimeTickHandler);
            mainForm.ConcurrentReadStateChanged += new EventHandler<JalraLia.ConcurrentReadState>(ConcurrentReadStateChangedHandler);
            mainForm.TagCountInfo += new EventHandler<JalraLia.TagInfoData>(TagReadCountChangedHandler);
            mainForm.ContinuousReadStateChanged += new EventHandler<JalraLia.ContinuousReadReportingState>(ContinuousReadStateChangedHandler);
        }

        /// <summary>
        /// Index 1 assumes the main tab control already holds at least one page.
        /// </summary>
        public void AddToInterface()
        {
            // This moves the designer-built page out of this form's tabControl1 and into the main
            // form's tab control, just after its first page. This hidden form only supplies the
            // layout.
            mainForm.tabctlTopLevel.TabPages.Insert(1, tpgSimpleReadTags);
        }

        private void txtSimpleStopAfter_TextChanged(object sender, EventArgs e)
        {
            // Each keystroke is copied unchecked into the main form's own box, which the main
            // form's read logic uses.
            mainForm.txtStopAfter.Text = txtSimpleStopAfter.Text;
        }

        private void btnSimpleCRead_Click(object sender, EventArgs e)
        {
            // Start and stop both go through the main form's handler. The button text changes only
            // through the state events below.
            mainForm.btnReadConcurrently_Click(sender, e);
        }

        private void txtSimpleReaderDwell_TextChanged(object sender, EventArgs e)
        {
            // As with the stop-after box, nothing is parsed here, so an empty or non-numeric entry
            // is passed on as typed.
            mainForm.txtReaderDwellTime.Text = txtSimpleReaderDwell.Text;
        }

        private void btnSimpleClear_Click(object sender, EventArgs e)
        {
            // The counters are zeroed here because the main form may not raise TagCountInfo when
            // its list is cleared.
            lblSimpleUniqueCount.Text = "0";
            lblSimpleTotalCount.Text = "0";
            // The labels are zeroed before forwarding. If the main form does raise TagCountInfo
            // during the clear, its values replace the zeros.
            mainForm.btnClearTagList_Click(sender, e);
        }

        
        // EventHandlers
        //
        //  ReadTimeTickHandler
        //  ConcurrentReadStateChangedHandler
        //  ContinuousReadStateChangedHandler
        //  TagReadCountChangedHandler

        private void ReadTimeTickHandler(object sender, int e)
        {
            // The int carried by ReadTagTimerTick is shown as delivered. The Started case resets
            // it to "0".
            txtSimpleReadTime.Text = e.ToString();
        }

        private void ConcurrentReadStateChangedHandler(object sender, JalraLia.ConcurrentReadState e)
        {
            // Only Started, Stopping and ReadComplete change the button. The other three states
            // leave it as it was.
            switch (e)
            {
                case JalraLia.ConcurrentReadState.Started:
                    // Elapsed time restarts at 0 for every new read.
                    txtSimpleReadTime.Text = "0";
                    btnSimpleCRead.Text = "Stop";
                    txtSimpleStopAfter.Enabled = false;
                    txtSimpleReaderDwell.Enabled = false;
                    lblClearingBuffer.Text = "";
                    break;

                // Called when user requests stop
                case JalraLia.ConcurrentReadState.Stopping:
                    // The button stays disabled until ReadComplete arrives, so a second click
                    // cannot repeat the stop request while the buffer drains.
                    btnSimpleCRead.Enabled = false;
                    btnSimpleCRead.Text = "Stopping ...";    
                    break;

                // Nothing changes here, so the button stays disabled and reads "Stopping ..."
                // until ReadComplete.
                case JalraLia.ConcurrentReadState.Stopped:
                    break;
                // called when stop is initiated
                case JalraLia.ConcurrentReadState.ClearingTagQueue:
                    lblClearingBuffer.Text = "Emptying Buffer ...";
                    break;

                // called when all tags are flushed
                case JalraLia.ConcurrentReadState.TagQueueCleared:
                    // With AutoSize on and a designer width of 0, empty text leaves the label with
                    // no visible content.
                    lblClearingBuffer.Text = "";
                    break;
                //
                //  called by form after stop request and all done
                //
                case JalraLia.ConcurrentReadState.ReadComplete:
                    // Undoes both Started and Stopping: the button is usable and reads "Start"
                    // again, and the two input boxes accept edits again.
                    btnSimpleCRead.Enabled = true;
                    btnSimpleCRead.Text = "Start";
                    txtSimpleStopAfter.Enabled = true;
                    txtSimpleReaderDwell.Enabled = true;
                    break;
            }
        }

        private void ContinuousReadStateChangedHandler(object sender, JalraLia.ContinuousReadReportingState e)
        {
            switch (e)
            {
                case JalraLia.ContinuousReadReportingState.Started:
                    // Both state handlers set btnSimpleCRead.Enabled, so whichever event comes
                    // last decides whether the button can be used.
                    btnSimpleCRead.Enabled = false;
                    break;

                case JalraLia.ContinuousReadReportingState.ReadComplete:
                    // Only Enabled is restored here. The button text and the input boxes are left
                    // as the concurrent-read handler set them.
                    btnSimpleCRead.Enabled = true;
                    break;

                // Other continuous-read states are ignored.
                default:
                    break;
            }
        }

        private void TagReadCountChangedHandler(object sender, JalraLia.TagInfoData e)
        {
            // Both counts come straight from the event data and replace whatever the labels held,
            // including the zeros set by Clear.
            lblSimpleTotalCount.Text = e.totalCount.ToString();
            lblSimpleUniqueCount.Text = e.uniqueCount.ToString();
        }

        #region Windows Form Designer generated code


        protected override void Dispose(bool disposing)
        {
            // Once AddToInterface has moved the page, it belongs to the main form's tab control.
            // base.Dispose then reaches only the controls still in this form's Controls
            // collection.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tpgSimpleReadTags = new System.Windows.Forms.TabPage();
            this.lblClearingBuffer = new System.Windows.Forms.Label();
            this.lblSimpleTotalCount = new System.Windows.Forms.Label();
            this.lblSimpleTagCount = new System.Windows.Forms.Label();
            this.lblSimpleUniqueCount = new System.Windows.Forms.Label();
            this.lblReadCount = new System.Windows.Forms.Label();
            this.txtSimpleStopAfter = new System.Windows.Forms.TextBox();
            this.simpleStopAfter = new System.Windows.Forms.Label();
            this.txtSimpleReadTime = new System.Windows.Forms.TextBox();
            this.simpleReadTime = new System.Windows.Forms.Label();
            this.btnSimpleCRead = new System.Windows.Forms.Button();
            this.txtSimpleReaderDwell = new System.Windows.Forms.TextBox();
            this.simpleReaderDwell = new System.Windows.Forms.Label();
            this.btnSimpleClear = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tpgSimpleReadTags.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tpgSimpleReadTags);
            this.tabControl1.Location = new System.Drawing.Point(13, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1709, 908);
            this.tabControl1.TabIndex = 0;
            // 
            // tpgSimpleReadTags
            // 
            this.tpgSimpleReadTags.Controls.Add(this.lblClearingBuffer);
            this.tpgSimpleReadTags.Controls.Add(this.lblSimpleTotalCount);
            this.tpgSimpleReadTags.Controls.Add(this.lblSimpleTagCount);
            this.tpgSimpleReadTags.Controls.Add(this.lblSimpleUniqueCount);
            this.tpgSimpleReadTags.Controls.Add(this.lblReadCount);
            this.tpgSimpleReadTags.Controls.Add(this.txtSimpleStopAfter);
            this.tpgSimpleReadTags.Controls.Add(this.simpleStopAfter);
            this.tpgSimpleReadTags.Controls.Add(this.txtSimpleReadTime);
            this.tpgSimpleReadTags.Controls.Add(this.simpleReadTime);
            this.tpgSimpleReadTags.Controls.Add(this.btnSimpleCRead);
            this.tpgSimpleReadTags.Controls.Add(this.txtSimpleReaderDwell);
            this.tpgSimpleReadTags.Controls.Add(this.simpleReaderDwell);
            this.tpgSimpleReadTags.Controls.Add(this.btnSimpleClear);
            this.tpgSimpleReadTags.Location = new System.Drawing.Point(4, 33);
            this.tpgSimpleReadTags.Margin = new System.Windows.Forms.Padding(6);
            this.tpgSimpleReadTags.Name = "tpgSimpleReadTags";
            this.tpgSimpleReadTags.Padding = new System.Windows.Forms.Padding(6);
            this.tpgSimpleReadTags.Size = new System.Drawing.Size(1701, 871);
            this.tpgSimpleReadTags.TabIndex = 13;
            this.tpgSimpleReadTags.Text = "Simple Read Tags";
            this.tpgSimpleReadTags.UseVisualStyleBackColor = true;
            // 
            // lblClearingBuffer
            // 
            this.lblClearingBuffer.AutoSize = true;
            this.lblClearingBuffer.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblClearingBuffer.Location = new System.Drawing.Point(675, 384);
            this.lblClearingBuffer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblClearingBuffer.Name = "lblClearingBuffer";
            this.lblClearingBuffer.Size = new System.Drawing.Size(0, 42);
            this.lblClearingBuffer.TabIndex = 56;
            // 
            // lblSimpleTotalCount
            // 
            this.lblSimpleTotalCount.AutoSize = true;
            this.lblSimpleTotalCount.Font = new System.Drawing.Font("Microsoft Sans Serif", 26.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSimpleTotalCount.Location = new System.Drawing.Point(220, 162);
            this.lblSimpleTotalCount.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblSimpleTotalCount.Name = "lblSimpleTotalCount";
            this.lblSimpleTotalCount.Size = new System.Drawing.Size(64, 71);
            this.lblSimpleTotalCount.TabIndex = 55;
            this.lblSimpleTotalCount.Text = "0";
            // 
            // lblSimpleTagCount
            // 
            this.lblSimpleTagCount.AutoSize = true;
            this.lblSimpleTagCount.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSimpleTagCount.Location = new System.Drawing.Point(147, 89);
            this.lblSimpleTagCount.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblSimpleTagCount.Name = "lblSimpleTagCount";
            this.lblSimpleTagCount.Size = new System.Drawing.Size(245, 48);
            this.lblSimpleTagCount.TabIndex = 54;
            this.lblSimpleTagCount.Text = "Total Reads";
            // 
            // lblSimpleUniqueCount
            // 
            this.lblSimpleUniqueCount.AutoSize = true;
            this.lblSimpleUniqueCount.Font = new System.Drawing.Font("Microsoft Sans Serif", 72F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSimpleUniqueCount.Location = new System.Drawing.Point(631, 177);
            this.lblSimpleUniqueCount.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblSimpleUniqueCount.Name = "lblSimpleUniqueCount";
            this.lblSimpleUniqueCount.Size = new System.Drawing.Size(173, 190);
            this.lblSimpleUniqueCount.TabIndex = 53;
            this.lblSimpleUniqueCount.Text = "0";
            // 
            // lblReadCount
            // 
            this.lblReadCount.AutoSize = true;
            this.lblReadCount.Font = new System.Drawing.Font("Microsoft Sans Serif", 26.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblReadCount.Location = new System.Drawing.Point(543, 74);
            this.lblReadCount.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.lblReadCount.Name = "lblReadCount";
            this.lblReadCount.Size = new System.Drawing.Size(568, 71);
            this.lblReadCount.TabIndex = 52;
            this.lblReadCount.Text = "Unique Read Count";
            // 
            // txtSimpleStopAfter
            // 
            this.txtSimpleStopAfter.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtSimpleStopAfter.Location = new System.Drawing.Point(469, 650);
            this.txtSimpleStopAfter.Margin = new System.Windows.Forms.Padding(6);
            this.txtSimpleStopAfter.Name = "txtSimpleStopAfter";
            this.txtSimpleStopAfter.Size = new System.Drawing.Size(173, 49);
            this.txtSimpleStopAfter.TabIndex = 47;
            this.txtSimpleStopAfter.Text = "0";
            this.txtSimpleStopAfter.TextChanged += new System.EventHandler(this.txtSimpleStopAfter_TextChanged);
            // 
            // simpleStopAfter
            // 
            this.simpleStopAfter.AutoSize = true;
            this.simpleStopAfter.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.simpleStopAfter.Location = new System.Drawing.Point(15, 650);
            this.simpleStopAfter.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.simpleStopAfter.Name = "simpleStopAfter";
            this.simpleStopAfter.Size = new System.Drawing.Size(246, 42);
            this.simpleStopAfter.TabIndex = 48;
            this.simpleStopAfter.Text = "Stop After (s):";
            // 
            // txtSimpleReadTime
            // 
            this.txtSimpleReadTime.Enabled = false;
            this.txtSimpleReadTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtSimpleReadTime.Location = new System.Drawing.Point(469, 724);
            this.txtSimpleReadTime.Margin = new System.Windows.Forms.Padding(6);
            this.txtSimpleReadTime.Name = "txtSimpleReadTime";
            this.txtSimpleReadTime.Size = new System.Drawing.Size(173, 49);
            this.txtSimpleReadTime.TabIndex = 45;
            // 
            // simpleReadTime
            // 
            this.simpleReadTime.AutoSize = true;
            this.simpleReadTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.simpleReadTime.Location = new System.Drawing.Point(15, 724);
            this.simpleReadTime.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.simpleReadTime.Name = "simpleReadTime";
            this.simpleReadTime.Size = new System.Drawing.Size(263, 42);
            this.simpleReadTime.TabIndex = 46;
            this.simpleReadTime.Text = "Read Time (s):";
            // 
            // btnSimpleCRead
            // 
            this.btnSimpleCRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSimpleCRead.Location = new System.Drawing.Point(689, 650);
            this.btnSimpleCRead.Margin = new System.Windows.Forms.Padding(6);
            this.btnSimpleCRead.Name = "btnSimpleCRead";
            this.btnSimpleCRead.Size = new System.Drawing.Size(455, 196);
            this.btnSimpleCRead.TabIndex = 51;
            this.btnSimpleCRead.Text = "Start";
            this.btnSimpleCRead.UseVisualStyleBackColor = true;
            this.btnSimpleCRead.Click += new System.EventHandler(this.btnSimpleCRead_Click);
            // 
            // txtSimpleReaderDwell
            // 
            this.txtSimpleReaderDwell.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtSimpleReaderDwell.Location = new System.Drawing.Point(469, 798);
            this.txtSimpleReaderDwell.Margin = new System.Windows.Forms.Padding(6);
            this.txtSimpleReaderDwell.Name = "txtSimpleReaderDwell";
            this.txtSimpleReaderDwell.Size = new System.Drawing.Size(173, 49);
            this.txtSimpleReaderDwell.TabIndex = 49;
            this.txtSimpleReaderDwell.Text = "500000";
            this.txtSimpleReaderDwell.TextChanged += new System.EventHandler(this.txtSimpleReaderDwell_TextChanged);
            // 
            // simpleReaderDwell
            // 
            this.simpleReaderDwell.AutoSize = true;
            this.simpleReaderDwell.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.simpleReaderDwell.Location = new System.Drawing.Point(15, 798);
            this.simpleReaderDwell.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.simpleReaderDwell.Name = "simpleReaderDwell";
            this.simpleReaderDwell.Size = new System.Drawing.Size(427, 42);
            this.simpleReaderDwell.TabIndex = 50;
            this.simpleReaderDwell.Text = "Reader Dwell Time (ms):";
            // 
            // btnSimpleClear
            // 
            this.btnSimpleClear.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSimpleClear.Location = new System.Drawing.Point(1217, 650);
            this.btnSimpleClear.Margin = new System.Windows.Forms.Padding(6);
            this.btnSimpleClear.Name = "btnSimpleClear";
            this.btnSimpleClear.Size = new System.Drawing.Size(455, 196);
            this.btnSimpleClear.TabIndex = 43;
            this.btnSimpleClear.Text = "Clear";
            this.btnSimpleClear.UseVisualStyleBackColor = true;
            this.btnSimpleClear.Click += new System.EventHandler(this.btnSimpleClear_Click);
            // 
            // SimpleReadTagIF
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1729, 923);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "SimpleReadTagIF";
            this.Text = "SimpleReadTagIF";
            this.tabControl1.ResumeLayout(false);
            this.tpgSimpleReadTags.ResumeLayout(false);
            this.tpgSimpleReadTags.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
