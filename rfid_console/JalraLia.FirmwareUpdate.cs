/*
 * Runs reader diagnostics and firmware updates for the reader selected in the form's list.
 * Single-image updates use two CodeUpdater objects, blUpdater for bootloader or bootstrap code and
 * appUpdater for the application. A click handler checks the file against the reader model,
 * demands an IDLE updater, opens the file, sends the enter-programming command when the reader's
 * mode calls for it, sets READY_TO_CONNECT and passes the updater to the reader's UpdateFirmware.
 * Progress and errors come back through Invoke-based display methods, which put the updater back
 * in IDLE when it finishes or fails. A multi-step update validates a JSON configuration into
 * jConfigInfo and hands it to a FirmwareUpdaterStateMachine, whose events UpdaterProgressHandler
 * renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;
using AsyncRFIDReader;
using Newtonsoft.Json;
using RFID.Reader;
using AR = AsyncRFIDReader.AsyncReader;
using RR = RFID.Reader.RFIDReader;

namespace rfid_console
{
    public partial class JalraLia : Form
    {
        /// <summary>
        /// Shows an antenna read sequence for the reader. Every slot of the shared antennaSequenceG
        /// buffer is first set to 127, and the sequence is then copied over the front of it. Slots
        /// beyond a shorter new sequence therefore do not keep entries from an earlier, longer one.
        /// For a three-entry sequence, slots 0 to 2 hold it and every later slot holds 127. The
        /// sequence must not be longer than that buffer, or the copy throws.
        /// </summary>
        [Helper]
        void DisplayAntennaReadSequence(RFIDStatus status, byte[] antennaSequence, String caller)
        {
            for (Byte index = 0; index < antennaSequenceG.Length; index++)
            {
                antennaSequenceG[index] = 127;
            }

            for (Byte index = 0; index < antennaSequence.Length; index++)
            {
                antennaSequenceG[index] = antennaSequence[index];
            }

            // Invoke runs the control updates on the UI thread and waits for them, so the reader's
            // properties and the combo boxes are updated before the connected-antenna check below
            // runs. A reader must be selected in lstSensors, because the first selected item's Tag
            // supplies the properties.
            Invoke(new MethodInvoker(() =>
            {
                JalraLiaProperties readerProps = (JalraLiaProperties) lstSensors.SelectedItems[0].Tag;

                numOfAntInSeq.Text = antennaSequence.Length.ToString();
                for (byte index = 0; index < antennaSequence.Length; index++)
                {
                    // Each entry is stored in the selected reader's properties and shown by name
                    // in the matching sequence box, which is made visible. The name depends on the
                    // module type. Boxes past the sequence length are left as they are.
                    readerProps.antennaSequence[index] = antennaSequence[index];
                    cbxSeq[index].Text =
                        GetAntennaStringFromNumber(readerProps.GetModuleType(), antennaSequence[index]);
                    cbxSeq[index].Visible = true;
                }
            }));

            // The check gets the filled buffer, not the raw argument, so it always sees a
            // full-length sequence with 127 in the unused slots. Its result is kept in
            // badAntennaSelection.
            badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
        }

        /// <summary>
        /// SetupCommunications(false) must succeed before any reader command; when it fails, the
        /// click does nothing more. Nothing is displayed here; a reported temperature is shown by
        /// DisplayModuleTemperature.
        /// </summary>
        private void btnCheckTemperature_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            readerCollection[activeReaderIndex].GetModuleTemperature();
        }


        [Helper]
        public void DisplayModuleTemperature(RFIDStatus status, double temperature, String caller)
        {
            // The status is compared with RC.SUCCESS as an int. On success, DoInvokedUpdate passes
            // the temperature to DoModuleTemperatureDisplay on the UI thread. Any other status is
            // reported through DisplayUserCommandStatus with the caller name, and the temperature
            // is not shown.
            if (status == (int) RC.SUCCESS)
                this.DoInvokedUpdate(DoModuleTemperatureDisplay, temperature);
            else
                DisplayUserCommandStatus(status, caller);
        }

        private void btnGetReturnLoss_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            // The message uses the combo box text, while the command below uses its selected
            // index. CbxAntennaValueToByte turns that index into the antenna number passed to
            // GetPortReturnLoss.
            DisplayEngineeringMessage("Reading port return loss for " + cbxPortLossAntennaNumber.Text + ".");
            uint antennaNumber = CbxAntennaValueToByte(cbxPortLossAntennaNumber.SelectedIndex);
            readerCollection[activeReaderIndex].GetPortReturnLoss(antennaNumber);
        }

        [Helper]
        void DisplayPortReturnLoss(RFIDStatus status, double portReturnLoss, String caller)
        {
            // The value is shown as received, whatever the status, rounded to one decimal place:
            // 12.345 shows as 12.3 and 7 as 7.0.
            this.DoInvokedUpdate(x => txtPortReturnLoss.Text = x.ToString("0.0"), portReturnLoss);
        }
 
        private void btnGetProfileTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            readerCollection[activeReaderIndex].GetProfileTime();
        }


        [Helper]
        void DisplayProfileTime(RFIDStatus status, uint profileTime, String caller)
        {
            // The raw count is divided by 10.0 and shown with one decimal, so 253 appears as 25.3
            // and 40 as 4.0. Integer division by 10 would lose the tenth and turn 253 into 25.
            this.DoInvokedUpdate(x => txtProfileTime.Text = (x / 10.0).ToString("F1"), profileTime);
        }

        /// <summary>
        /// Switches the bootloader page between bootstrap and bootloader mode. The prompt, the
        /// button caption and blUpdater.Type follow the check box, and the status label is
        /// refreshed from the updater's state. btnBLNext_Click sets Type again from the same check
        /// box, so the two stay in agreement.
        /// </summary>
        [FunctionGroup("Firmware Upgrade Methods")]
        [UI_Only]
        private void chkBootstrapCode_CheckedChanged(object sender, EventArgs e)
        {
            if (chkBootstrapCode.Checked)
            {
                lblBootloaderFilePrompt.Text = "Bootstrap Firmware Filename:";
                btnBLNext.Text = "Update Bootstrap";
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
            }
            else
            {
                lblBootloaderFilePrompt.Text = "Bootloader Firmware Filename:";
                btnBLNext.Text = "Update Bootloader";
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTLOADER;
            }

            lblBLStatus.Text = blUpdater.StateString();
        }

        /// <summary>
        /// Asks for confirmation before rebooting; on Cancel nothing is sent. The message area is
        /// cleared first so the reboot notice stands alone.
        /// </summary>
        private void btnReboot_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            DialogResult result = MessageBox.Show("Are you sure you want to reboot the device?", "Reboot JalraLia",
                MessageBoxButtons.OKCancel);
            if(result== DialogResult.OK)
            {
                messageResult.Clear();
                DisplayUserMessage(String.Format("Rebooting {0}", gIPAddress));
                readerCollection[activeReaderIndex].Reboot();
            }
        }

        #region Manual Bootloader Methods
        /// <summary>
        /// Opens the hex file dialog at the last bootloader file saved in the settings. An empty
        /// setting skips the preset. A stored path that FileInfo rejects, or whose directory cannot
        /// be taken, throws inside the try and is ignored, so the dialog opens at its previous
        /// location.
        /// </summary>
        [UI_Only]
        private void btnBrowseBLFW_Click(object sender, EventArgs e)
        {
            string initFilename = Properties.Settings.Default.UpdaterBLFwFilename;
            if (initFilename != "")
            {
                try
                {
                    FileInfo fInfo = new FileInfo(initFilename);
                    objFileDialog.InitialDirectory = fInfo.Directory.FullName;
                    objFileDialog.FileName = fInfo.Name;
                }
                catch
                {
                    
                }
            }
            objFileDialog.Filter = @"Hex Files | *.hex";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtBLFirmwareFilename.Text = objFileDialog.FileName;

                // The setting is saved only when the chosen file differs from the stored one, so
                // choosing the same file again writes nothing.
                if (initFilename != txtBLFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterBLFwFilename = txtBLFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Starts a manual bootloader or bootstrap update. The checks run in this order: the file
        /// name against the reader model (skipped in developer view), the updater in IDLE,
        /// communications, the port number, the file name present and existing, the bootstrap
        /// version, and then opening the file. Any failed check returns with nothing sent. Only
        /// after the user confirms is the reader put in programming mode and the updater passed to
        /// UpdateFirmware.
        /// </summary>
        private void btnBLNext_Click(object sender, EventArgs e)
        {
	        // The type index selects the tag in ValidUpgradeCheck's table: 2 for bootstrap and 0
	        // for bootloader. The application page uses 1.
	        if (!developerView && !ValidUpgradeCheck(txtBLFirmwareFilename.Text, chkBootstrapCode.Checked ? 2 : 0))
	        {
		        MessageBox.Show($"Mismatch of file and reader.{Environment.NewLine}" +
		                        $"Please verify the file, before trying again.", "File Mismatch",
			        MessageBoxButtons.OK, MessageBoxIcon.Error);
			        return;
	        }
            // A previous run that did not return to IDLE blocks a new one. The exception
            // handlers reset the state so that a failed entry can be retried.
            if(blUpdater.state != CodeUpdater.UpdaterStates.IDLE)
            {
                messageResult.AppendText("Bootloader Updater in invalid state." + 
                    Environment.NewLine);
                MessageBox.Show("Bootloader Updater in invalid state." + 
                    Environment.NewLine + "Click the Reboot button to restart.");
                return;
            }
            if (!SetupCommunications(false))
                return;
            blUpdater.sIPAddress = gIPAddress;
            // Convert.ToUInt16 throws on an empty or non-numeric box and on values above 65535,
            // such as 70000. The message shows the error and the update is not started.
            try
            {
                blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch(Exception exc)
            {
                MessageBox.Show("Problem with port number:" + Environment.NewLine + exc.Message);
                return;
            }
            if(txtBLFirmwareFilename.Text=="")
            {
                MessageBox.Show(string.Format("Please enter the name of the {0} hex file before proceeding.",
                        chkBootstrapCode.Checked ? "BOOTSTRAP" : "Bootloader"), "Filename Error");
                return;
            }
            if (!File.Exists(txtBLFirmwareFilename.Text))
            {
                MessageBox.Show("The firmware file you entered doesn't exist.", "Filename Error");
                return;
            }

            if (chkBootstrapCode.Checked)
            {
                // Test that the application version supports bootstrap code upgrade
                var selectedSensorCollection = lstSensors.SelectedItems;
                // When no reader is selected, the version test is skipped and the bootstrap path
                // continues.
                if (selectedSensorCollection.Count > 0)
                {
                    var sensorProperties = (JalraLiaProperties) selectedSensorCollection[0].Tag;

                    string versionString = "";
                    versionString = sensorProperties.FindItem("ReaderVersion");

                    string version = versionString.Substring(2);
                    var versionCompare = version.CompareTo("19.04.26.01");
                    if (versionCompare < 0)
                    {
                        MessageBox.Show("You need to update your application firmware before updating the Bootstrap code." +
                                            Environment.NewLine + "Your firmware version must be newer than *.19.04.26.01.", 
                            "Firmware Out of Date Error");
                        return;
                    }

                }
                // Type is set from the check box here as well, so it does not depend on the
                // CheckedChanged handler having run.
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
            }
            else
                blUpdater.Type = CodeUpdater.UpdaterType.BOOTLOADER;

            // A reader type starting with SE or SO marks the reader as enterprise for the updater.
            // readerType must have at least two characters for the Substring calls.
            blUpdater.bReaderIsEnterprise = (ActiveReader.readerType.Substring(0, 2) == "SE" ||
                                             ActiveReader.readerType.Substring(0, 2) == "SO");
            // A false result from OpenFile is shown with the updater's ErrorMessage and ends the
            // click. On success the file stays open until the update uses it, or until Cancel
            // closes it below.
            if (!blUpdater.OpenFile(txtBLFirmwareFilename.Text))
            {
                MessageBox.Show("Error verifying firmware file." + Environment.NewLine +
                    blUpdater.ErrorMessage, "Firmware File Error");
                return;
            }
            DialogResult result = MessageBox.Show(string.Format("Are you sure you want to update the reader's {0}?", 
                    chkBootstrapCode.Checked ? "BOOTSTRAP" : "Bootloader"),
                string.Format("Confirm {0} Update", chkBootstrapCode.Checked ? "BOOTSTRAP" : "Bootloader"),
                MessageBoxButtons.OKCancel);
            // From here the button is disabled and the wait cursor shown. EndFirmwareUpdate or
            // BootloaderExceptionHandler restores them when the update ends or entering
            // programming mode fails.
            if (result == DialogResult.OK)
            {
                // Start programming
                messageResult.Clear();
                messageResult.AppendText(String.Format("Entering Bootloader Update Mode on {0}", gIPAddress) +
                                         Environment.NewLine);
                lblBLStatus.Text = "Starting Bootloader Updater ...";
                btnBLNext.Enabled = false;
                Application.UseWaitCursor = true;
                clearedToUpdate = true;

                // This indexes the first selected item, so a reader must still be selected here.
                // OpMode is read from that reader's properties.
                ListViewItem selectedReader = lstSensors.SelectedItems[0];
                JalraLiaProperties readerProps = (JalraLiaProperties)selectedReader.Tag;
                String opMode = readerProps.FindItem("OpMode");

                // The enter-programming-mode command is sent only when the reader reports APP or
                // MER. In any other mode the reader is already in its updater, which is then driven.
                if (opMode == "APP" || opMode == "MER")
                {
                    // Issue the appropriate command to the selected reader
                    try
                    {
                        blUpdater.sIPAddress = gIPAddress;
                        blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
                        // Both handlers are removed before one is added, so only
                        // BootloaderExceptionHandler is attached, and only once, however many
                        // updates ran before or whichever page started them. Removing a handler
                        // that is not attached does nothing. Dropping the application handler
                        // means a failure here resets blUpdater, not appUpdater.
                        var reader = readerCollection[activeReaderIndex];
                        reader.BootloaderActionException -= BootloaderExceptionHandler;
                        reader.BootloaderActionException -= ApplicationUpdaterExceptionHandler;
                        reader.BootloaderActionException += BootloaderExceptionHandler;
                    }
                    catch (Exception exc)
                    {
                        DisplayUserMessage("Problem with bootloader setup: " + exc.Message);
                        return;
                    }

                    // The bootstrap check box chooses which programming-mode command is sent.
                    if (chkBootstrapCode.Checked)
                        readerCollection[activeReaderIndex].EnterBootstrapProgrammingMode();
                    else
                        readerCollection[activeReaderIndex].EnterBootloaderProgrammingMode();
                }
                // READY_TO_CONNECT is set in every mode, including when no enter command was sent,
                // and the updater is handed to UpdateFirmware. While the state is not IDLE, the
                // check at the top of this method refuses further starts until an end or exception
                // handler resets it.
                blUpdater.state = CodeUpdater.UpdaterStates.READY_TO_CONNECT;
                readerCollection[activeReaderIndex].UpdateFirmware(blUpdater);
            }
            else
            {
                // On Cancel, the file opened above is closed, so the next attempt opens it afresh.
                blUpdater.CloseFile();

                if (!chkBootstrapCode.Checked)
                {
                    if (!tabUpdateOptions.TabPages.Contains(tabUpdateApplication))
                        tabUpdateOptions.TabPages.Add(tabUpdateApplication);
                }
            }
            
            // For bootloader runs, the application tab is added back whether the user confirmed or
            // not. The Contains check keeps it from being added twice.
            if (!chkBootstrapCode.Checked)
            {
                if (!tabUpdateOptions.TabPages.Contains(tabUpdateApplication))
                    tabUpdateOptions.TabPages.Add(tabUpdateApplication);
            }
        }

        /// <summary>
        /// Checks that the file path contains the tag expected for the selected reader's model and
        /// code type. iType indexes the model's tag array: 0 for bootloader, 1 for application and
        /// 2 for bootstrap, where the model has them. For model SP13350 with iType 1 the path must
        /// contain SAPro_PICFW. For S33111, which has one tag, only iType 0 can pass. Unknown
        /// models and out-of-range indexes return false.
        /// </summary>
        [Helper]
        private bool ValidUpgradeCheck(string sInputFile, int iType)
        {

            var selectedSensorCollection = lstSensors.SelectedItems;
            // A reader must be selected; indexing an empty selection throws.
            var sensorProperties = (JalraLiaProperties) selectedSensorCollection[0].Tag;
            String model_name = sensorProperties.GetModelName();
            Dictionary<String, String[]> file_reader_dict = new Dictionary<String, String[]>
            {
                ["S33111"] = new[] { "test1" },
                ["S32000"] = new[] { "test1" },
                ["SO21000"] = new[] { "test1" },
                ["SP13350"] = new[] { "SAPro_BL", "SAPro_PICFW", "SAPro_Bootstrap" },
                ["SE24370"] = new[] { "SAEnt_BL", "SAEnt_PICFW", "SAEnt_Bootstrap" }
            };
            String[] fileTags;
            if (!file_reader_dict.TryGetValue(model_name, out fileTags) || iType < 0 || iType >= fileTags.Length)
                return false;
            // The test is a case-sensitive substring match on the whole path, so the tag may
            // appear in the file name or in any folder name on the path.
            if (sInputFile.Contains(fileTags[iType]))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Validates a multi-step updater configuration and leaves it in jConfigInfo for
        /// btnUpdateAll_Click. The file is parsed as JSON even though the browse filter lists .cfg
        /// files. Title, ReaderType and ReleaseDate must be set, the type must match the connected
        /// reader, and every step must name a known code type and an existing file. Any exception,
        /// such as malformed JSON, an empty file or a missing Steps array, is caught and gives
        /// false.
        /// </summary>
        [Helper]
        private bool UpdaterFilesAreValid(string sInputFile)
        {
            try
            {
                var steps = 0;
                // jConfigInfo is replaced before any check. After a false result it holds the
                // rejected configuration, partly rewritten if the step checks had begun.
                jConfigInfo = JsonConvert.DeserializeObject<FirmwareUpdaterStateMachine.UpdaterConfigInfo>
                    (File.ReadAllText(sInputFile));
                // The parsed configuration is echoed to the console as indented JSON.
                Console.WriteLine(JsonConvert.SerializeObject(jConfigInfo, Formatting.Indented));
                
                if (null == jConfigInfo.Title)
                    return false;
                if (!jConfigInfo.Title.Equals("ElreNex Updater Configuration"))
                    return false;
                
                if (null == jConfigInfo.ReaderType)
                    return false;
                // Only these three reader type names are accepted, and the comparison is exact and
                // case-sensitive.
                if (!jConfigInfo.ReaderType.Equals("JalraLia Pro") &&
                    !jConfigInfo.ReaderType.Equals("JalraLia Enterprise") &&
                    !jConfigInfo.ReaderType.Equals("JalraLia-One Pro"))
                    return false;
                // The configured ReaderType must agree with the first two characters of the
                // connected reader's type. An SO reader is accepted for both "JalraLia
                // Enterprise" and "JalraLia-One Pro".
                if (jConfigInfo.ReaderType.Equals("JalraLia Enterprise") &&
                    ActiveReader.readerType.Substring(0, 2) != "SE" && ActiveReader.readerType.Substring(0, 2) != "SO")
                    return false;
                // A Pro configuration needs a reader type starting with SP or S3.
                if (jConfigInfo.ReaderType.Equals("JalraLia Pro") &&
                    ActiveReader.readerType.Substring(0, 2) != "SP" && ActiveReader.readerType.Substring(0, 2) != "S3" )
                    return false;
                if (jConfigInfo.ReaderType.Equals("JalraLia-One Pro") &&
                    ActiveReader.readerType.Substring(0, 2) != "SO" )
                    return false;
                
                if (null == jConfigInfo.ReleaseDate)
                    return false;
                
                // Step files are located relative to the configuration file's folder. Path.Combine
                // keeps a rooted file_location unchanged, so absolute paths also work. A relative
                // name such as app.hex becomes the configuration folder's path followed by
                // app.hex.
                var configPath = Path.GetDirectoryName(sInputFile);
                for (int i=0; i < jConfigInfo.Steps.Length; i++)
                {
                    // code_type must be bootloader, bootstrap or application, in lower case. A
                    // null code_type throws, which is caught as a failure.
                    if ((!jConfigInfo.Steps[i].code_type.Equals("bootloader") &&
                         !jConfigInfo.Steps[i].code_type.Equals("bootstrap")) &&
                        !jConfigInfo.Steps[i].code_type.Equals("application")) 
                        return false;
                    
                    var fileloc = jConfigInfo.Steps[i].file_location;
                    if (fileloc == "")
                        return false;

                    fileloc = Path.Combine(configPath, fileloc);
                    if (!File.Exists(fileloc))
                        return false;
                    
                    // The resolved path is written back into the step, so the state machine later
                    // receives full paths. Earlier steps keep their rewritten paths even if a
                    // later step fails.
                    jConfigInfo.Steps[i].file_location = fileloc;
                    steps++;
                }
                // steps counts the checked steps, so it equals the array length. An empty Steps
                // array is rejected here.
                if (steps == 0)
                    return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles a failure while entering bootloader or bootstrap programming mode;
        /// btnBLNext_Click attaches it. On the UI thread it restores the button and cursor,
        /// refreshes the status label and reports the exception message.
        /// </summary>
        [Helper]
        private void BootloaderExceptionHandler(Exception ex, String caller)
        {
            Invoke(new MethodInvoker(() =>
            {
                btnBLNext.Enabled = true;
                Application.UseWaitCursor = false;
                // The state is reset to IDLE so the next button press passes the state check
                // in btnBLNext_Click.
                blUpdater.state = CodeUpdater.UpdaterStates.IDLE;
                lblBLStatus.Text = blUpdater.StateString();
                DisplayUserMessage("Enter Bootloader Programming Mode Problem: " + ex.Message);
            }));
        }

        /// <summary>
        /// Verifies the bootloader or bootstrap file against the reader. The type follows the check
        /// box, and VerifyBootloaderFirmware runs only when the updater's address and port were set
        /// and the file opened.
        /// </summary>
        private void mniBLVerifyFirmware_Click(object sender, EventArgs e)
        {
            blUpdater.Type = chkBootstrapCode.Checked ? CodeUpdater.UpdaterType.BOOTSTRAP : CodeUpdater.UpdaterType.BOOTLOADER;
            if (OpenFileToVerify(blUpdater, txtBLFirmwareFilename.Text))
                readerCollection[activeReaderIndex].VerifyBootloaderFirmware(blUpdater);
        }

        /// <summary>
        /// Points the updater at the selected reader and the port box and opens the file named on
        /// the page, for a Verify Firmware menu item; the verify task closes the file again.
        /// </summary>
        [Helper]
        private bool OpenFileToVerify(CodeUpdater updater, string hexFilename)
        {
            try
            {
                // If the port box does not parse, setup ends with a user message and false, before
                // any file is opened.
                updater.sIPAddress = gIPAddress;
                updater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception exc)
            {
                DisplayUserMessage("Verify Firmware setup failed: " + exc.Message);
                return false;
            }
            // On success the file is left open for the verify call. On failure the updater's
            // ErrorMessage is shown in a dialog.
            if (updater.OpenFile(hexFilename))
                return true;
            MessageBox.Show("Error verifying firmware file." + Environment.NewLine +
                updater.ErrorMessage, "Firmware File Error");
            return false;
        }

        /// <summary>
        /// Sends the restart-application command through blUpdater. The bootloader progress bar is
        /// disabled and the wait cursor shown before the port is read.
        /// </summary>
        private void mniBLRestartApplication_Click(object sender, EventArgs e)
        {
            progbarBLProgramming.Enabled = false;
            Application.UseWaitCursor = true;
            try
            {
                blUpdater.sIPAddress = gIPAddress;
                // A blank port box falls back to DEFAULT_FIRMWARE_UPDATER_PORT. That value is
                // written back into the box, so later updates use it too.
                if (txtBLPortNumber.Text == "")
                    txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                blUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception exc)
            {
                DisplayUserMessage("Restart Application setup failed: " + exc.Message);
                return;
            }
            // The updater passed to the command carries the address and port just set.
            readerCollection[activeReaderIndex].RestartApplication(blUpdater);
        }
        #endregion

        #region Manual Firmware Update Methods

        /// <summary>
        /// Uses the same preset-and-save pattern as the bootloader browse button, with the
        /// application file setting and text box.
        /// </summary>
        private void btnBrowseAppFW_Click(object sender, EventArgs e)
        {
            string initFilename = Properties.Settings.Default.UpdaterAppFwFilename;
            if(initFilename != "")
            {
                try
                {
                    FileInfo fInfo = new FileInfo(initFilename);
                    objFileDialog.InitialDirectory = fInfo.Directory.FullName;
                    objFileDialog.FileName = fInfo.Name;
                }
                catch
                { 
                
                }
            }
            objFileDialog.Filter = @"Hex Files | *.hex";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtAppFirmwareFilename.Text = objFileDialog.FileName;

                if(initFilename != txtAppFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterAppFwFilename = txtAppFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Starts a manual application update. It mirrors btnBLNext_Click with appUpdater, type
        /// index 1 for ValidUpgradeCheck and EnterApplicationProgrammingMode. It reads its port
        /// from the same txtBLPortNumber box and has no reader version test.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
	        if (!developerView && !ValidUpgradeCheck(txtAppFirmwareFilename.Text, 1))
	        {
		        MessageBox.Show($"Mismatch of file and reader.{Environment.NewLine}" +
		                        $"Please verify the file before trying again.", "File Mismatch",
			        MessageBoxButtons.OK, MessageBoxIcon.Error);
		        return;
	        }

	        // A run that has not returned to IDLE blocks a new one.
	        // ApplicationUpdaterExceptionHandler and EndFirmwareUpdate put the state back.
	        if(appUpdater.state != CodeUpdater.UpdaterStates.IDLE)
            {
                messageResult.AppendText("Firmware Updater in invalid state." + 
                    Environment.NewLine);
                MessageBox.Show("Firmware Updater in invalid state." + 
                    Environment.NewLine + "Click the Reboot button to restart.");
                return;
            }

	        btnNext.Enabled = true;

            if (!SetupCommunications(false))
                return;
            appUpdater.sIPAddress = gIPAddress;
            try
            {
                appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch(Exception exc)
            {
                MessageBox.Show("Problem with port number:" + Environment.NewLine + exc.Message);
                return;
            }
            if(txtAppFirmwareFilename.Text=="")
            {
                MessageBox.Show("Please enter the name of the firmware file before proceeding.", "Filename Error");
                return;
            }
            if (!File.Exists(txtAppFirmwareFilename.Text))
            {
                MessageBox.Show("The firmware file you entered doesn't exist.", "Filename Error");
                return;
            }

            // The enterprise flag uses the same SE or SO prefix test as the bootloader path and is
            // set before the file is opened.
            appUpdater.bReaderIsEnterprise = (ActiveReader.readerType.Substring(0, 2) == "SE" ||
                                              ActiveReader.readerType.Substring(0, 2) == "SO");
            if (!appUpdater.OpenFile(txtAppFirmwareFilename.Text))
            {
                MessageBox.Show("Unable to open the specified file." + Environment.NewLine +
                    appUpdater.ErrorMessage, "Filename Error");
                return;
            }
            DialogResult result = MessageBox.Show("Are you sure you want to update the reader's firmware?",
                "Confirm Firmware Update", MessageBoxButtons.OKCancel);
            if (result == DialogResult.OK)
            {
                // Start programming
                messageResult.Clear();
                messageResult.AppendText(String.Format("Entering Firmware Update Mode on {0}", gIPAddress) +
                                         Environment.NewLine);
                lblStatus.Text = "Starting Firmware Updater ...";
                btnNext.Enabled = false;
                Application.UseWaitCursor = true;
                clearedToUpdate = true;

                // If the selection or its properties cannot be read, the mode falls back to APP,
                // so the enter-programming command is still sent.
                String opMode;
                try
                {
                    ListViewItem selectedReader = lstSensors.SelectedItems[0];
                    JalraLiaProperties readerProps = (JalraLiaProperties)selectedReader.Tag;
                    opMode = readerProps.FindItem("OpMode");
                }
                catch
                {
                    opMode = "APP";
                }

                if (opMode == "APP" || opMode == "MER")
                {
                    // Issue the appropriate command to the selected reader
                    var reader = readerCollection[activeReaderIndex];
                    try
                    {
                        appUpdater.sIPAddress = gIPAddress;
                        appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
                        // As on the bootloader page, both handlers are removed and only
                        // ApplicationUpdaterExceptionHandler is attached, once, so a failure
                        // resets appUpdater.
                        reader.BootloaderActionException -= BootloaderExceptionHandler;
                        reader.BootloaderActionException -= ApplicationUpdaterExceptionHandler;
                        reader.BootloaderActionException += ApplicationUpdaterExceptionHandler;
                    }
                    catch (Exception exc)
                    {
                        DisplayUserMessage("Problem with application programming setup: " + exc.Message);
                        return;
                    }

                    reader.EnterApplicationProgrammingMode();
                }
                // READY_TO_CONNECT is set in every mode, and then UpdateFirmware takes the
                // updater.
                appUpdater.state = CodeUpdater.UpdaterStates.READY_TO_CONNECT;
                readerCollection[activeReaderIndex].UpdateFirmware(appUpdater);
            }
            else
            {
                // On Cancel the opened file is closed. The bootstrap check box is enabled in both
                // branches, here and again after the if.
                appUpdater.CloseFile();
                chkBootstrapCode.Enabled = true;
            }
            
            chkBootstrapCode.Enabled = true;
        }

        /// <summary>
        /// Preselects the last configuration file from the settings and saves a newly chosen one.
        /// The dialog filter lists .cfg files.
        /// </summary>
        private void btnBrowseUpdateConfigFile_Click(object sender, EventArgs e)
        {
            string initFilename = Properties.Settings.Default.UpdateConfigFilename;
            if (initFilename != "")
            {
                try
                {
                    FileInfo fInfo = new FileInfo(initFilename);
                    objFileDialog.InitialDirectory = fInfo.Directory.FullName;
                    objFileDialog.FileName = fInfo.Name;
                }
                catch
                {
                    
                }
            }

            objFileDialog.Filter = @"Cfg Files | *.cfg";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtUpdaterConfigFile.Text = objFileDialog.FileName;

                if (initFilename != txtUpdaterConfigFile.Text)
                {
                    Properties.Settings.Default.UpdateConfigFilename = txtUpdaterConfigFile.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Runs the multi-step update. The configuration is validated before communications are set
        /// up, so a bad file is reported without contacting the reader. UpdaterFilesAreValid also
        /// fills jConfigInfo, which the state machine receives. Choosing Cancel at the confirmation
        /// starts nothing.
        /// </summary>
        private void btnUpdateAll_Click(object sender, EventArgs e)
        {
            if (!File.Exists(txtUpdaterConfigFile.Text.Trim()))
            {
                MessageBox.Show($"Configuration file specified doesn't exist." + Environment.NewLine +
		                        $"Please check the configuration file before trying again.", "File Mismatch",
			        MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The progress box is cleared and the check is announced; a failure appends "Failed!"
            // to that same line and "OK" ends it otherwise.
            txtUpdateAllProgress.Clear();
            txtUpdateAllProgress.Text = "Checking configuration file ... ";
            
            if (!UpdaterFilesAreValid(txtUpdaterConfigFile.Text))
            {
		        MessageBox.Show($"Configuration file and reader type don't match." + Environment.NewLine +
		                        $"Please verify the update configuration before trying again.", "File Mismatch",
			        MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtUpdateAllProgress.AppendText("Failed!");
		        return;
	        }

            txtUpdateAllProgress.AppendText("OK" + Environment.NewLine);

            if (!SetupCommunications(false))
                return;
            
            DialogResult result = MessageBox.Show("Are you sure you want to update the reader's firmware?",
                "Confirm Firmware Update", MessageBoxButtons.OKCancel);
            if (result == DialogResult.OK)
            {
                // Start programming
                messageResult.Clear();
                messageResult.AppendText(String.Format("Updating Firmware on {0}", gIPAddress) +
                                         Environment.NewLine);

                // determine current op mode
                ListViewItem selectedReader = lstSensors.SelectedItems[0];
                JalraLiaProperties readerProps = (JalraLiaProperties)selectedReader.Tag;

                // A reader whose OpMode reads UPD is flagged as already in update mode. Any other
                // value, including APP or MER, counts as not.
                var isInUpdateMode = readerProps.FindItem("OpMode") == "UPD";
                // A new state machine is built for each run from the active reader, its address
                // and the validated configuration.
                firmwareUpdaterStateMachine =
                    new FirmwareUpdaterStateMachine(ActiveReader, gIPAddress, jConfigInfo, isInUpdateMode);
                // The progress handler is attached before UpdateAllFirmware starts, so the first
                // IDLE event is not missed.
                firmwareUpdaterStateMachine.OnProgressInfoSent += UpdaterProgressHandler;
                // The Update All button and wait cursor are not touched here.
                // UpdaterProgressHandler disables them on the first IDLE event and restores them
                // on a terminal state.
                ActiveReader.UpdateAllFirmware(firmwareUpdaterStateMachine);
            }
        }
        
        /// <summary>
        /// Renders FirmwareUpdaterStateMachine progress events on the UI thread. The payload's type
        /// depends on the state: null or a string for IDLE, a string or a boxed int for ERASED, and
        /// a string for the other states it reads. A payload of another type in a string state
        /// throws InvalidCastException inside the invoked delegate.
        /// </summary>
        [Helper]
        void UpdaterProgressHandler(FirmwareUpdaterStateMachine.UpdaterState state, object progressInfo)
        {
            Invoke(new MethodInvoker(() =>
            {
                switch (state)
                {
                    // ready to begin
                    case FirmwareUpdaterStateMachine.UpdaterState.IDLE:

                        // In IDLE, a null payload signals the start of the whole run. A
                        // string payload marks the start of a step and resets the bar.
                        if (progressInfo == null)
                        {
                            txtUpdateAllProgress.AppendText("Starting update" + Environment.NewLine);
                            txtUpdateAllProgress.AppendText(Environment.NewLine);

                            btnUpdateAll.Enabled = false;
                            Application.UseWaitCursor = true;
                        }
                        else
                        {
                            var infoString = (string) progressInfo;
                            txtUpdateAllProgress.AppendText(infoString + Environment.NewLine);
                            // Each step starts with a bar running from 0 to 100, which the int
                            // payloads of ERASED then fill.
                            progbarFwAll.Maximum = 100;
                            progbarFwAll.Value = 0;
                        }

                        break;

                    // not used
                    case FirmwareUpdaterStateMachine.UpdaterState.STARTING_UPLOAD:
                        break;

                    case FirmwareUpdaterStateMachine.UpdaterState.READY_TO_CONNECT:
                        var configInfo = (String) progressInfo;
                        txtUpdateAllProgress.AppendText(configInfo + Environment.NewLine);
                        break;

                    // switch op-specific display
                    case FirmwareUpdaterStateMachine.UpdaterState.CONNECTED:
                        var infoOutput = (String) progressInfo;
                        txtUpdateAllProgress.AppendText(infoOutput + Environment.NewLine);
                        break;

                    // here is where the data is transferred, so update the progress bar
                    case FirmwareUpdaterStateMachine.UpdaterState.ERASED:
                        // ERASED carries either a status string, which is appended to the log, or
                        // a boxed int that sets the bar; for 42 the bar shows 42 of 100. The int
                        // must lie within 0 to 100, because ProgressBar.Value throws outside its
                        // range. A null payload throws at GetType, and other types are ignored.
                        if (progressInfo.GetType() == typeof(String))
                        {
                            var xsProgress = (String) progressInfo;
                            txtUpdateAllProgress.AppendText(xsProgress + Environment.NewLine);
                        }
                        else if (progressInfo.GetType() == typeof(int))
                        {
                            var progress = (int) progressInfo;
                            progbarFwAll.Value = progress;
                        }

                        break;

                    // indicate that application is going to reboot (app update only)
                    case FirmwareUpdaterStateMachine.UpdaterState.PROGRAMMED:
                        var displayString = (String) progressInfo;
                        txtUpdateAllProgress.AppendText(displayString + Environment.NewLine);
                        break;

                    // indicate that the op's data has been transferred
                    case FirmwareUpdaterStateMachine.UpdaterState.UPDATER_STEP_COMPLETE:
                        var finString = (String)progressInfo;
                        // The payload is upper-cased into the log: "application" gives
                        // "APPLICATION update step complete" followed by a blank line. A null
                        // payload throws here.
                        txtUpdateAllProgress.AppendText(finString.ToUpper() + " update step complete" + Environment.NewLine + Environment.NewLine);
                        break;

                    // display last feedback (operation-specific) without re-enabling the progress bar & updating cursor
                    case FirmwareUpdaterStateMachine.UpdaterState.FINAL_REBOOT:
                        var viewString = (String)progressInfo;
                        txtUpdateAllProgress.AppendText(viewString + Environment.NewLine);
                        break;

                    // mission accomplished; let 'em know!
                    case FirmwareUpdaterStateMachine.UpdaterState.ALL_STEPS_COMPLETE:
                        // Concatenating the object with a string shows a null payload as an empty
                        // line.
                        txtUpdateAllProgress.AppendText(progressInfo + Environment.NewLine);
                        // This state and the two error states end a run. Each re-enables Update
                        // All, clears the wait cursor and empties the bar.
                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        break;

                    // something failed -- inform the user
                    case FirmwareUpdaterStateMachine.UpdaterState.UPDATE_ERROR:
                        txtUpdateAllProgress.AppendText(Environment.NewLine);
                        txtUpdateAllProgress.AppendText("*******************************************************" + Environment.NewLine);
                        // The payload is joined with advice to check connections and power, and
                        // the same text goes to the log and to the dialog.
                        var errorString = (String) progressInfo + Environment.NewLine
                                                  + "Check reader connections and power, then restart the update.";
                        txtUpdateAllProgress.AppendText("ERROR: " + errorString + Environment.NewLine);
                        // Only UPDATE_ERROR shows a dialog. INTERNAL_ERROR is reported in the progress
                        // text alone.
                        MessageBox.Show(this, errorString, "Firmware Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        break;

                
                    // firmware updater strategy error occurred - exit updater
                    case FirmwareUpdaterStateMachine.UpdaterState.INTERNAL_ERROR:
                        txtUpdateAllProgress.AppendText(Environment.NewLine);
                        txtUpdateAllProgress.AppendText("*******************************************************" + Environment.NewLine);
                        // The reason is logged under the same banner as UPDATE_ERROR, without the
                        // advice line.
                        var fail_reason = (String) progressInfo;
                        txtUpdateAllProgress.AppendText("ERROR: " + fail_reason + Environment.NewLine);
                        
                        btnUpdateAll.Enabled = true;
                        Application.UseWaitCursor = false;
                        progbarFwAll.Value = 0;
                        progbarFwAll.Maximum = 100;
                        break;

                }
            }));
        }

        #endregion
        
        /// <summary>
        /// Handles a failure while entering application programming mode; btnNext_Click attaches
        /// it. It is the counterpart of BootloaderExceptionHandler for appUpdater and the
        /// application page.
        /// </summary>
        [Helper]
        void ApplicationUpdaterExceptionHandler(Exception ex, String caller)
        {
            Invoke(new MethodInvoker(() =>
            {
                btnNext.Enabled = true;
                Application.UseWaitCursor = false;
                // The state is reset so btnNext_Click's IDLE check lets the user retry.
                appUpdater.state = CodeUpdater.UpdaterStates.IDLE;
                lblStatus.Text = appUpdater.StateString();
                DisplayUserMessage("Enter Application Programming Mode Problem: " + ex.Message);
            }));
        }

        /// <summary>
        /// Verifies the application file against the reader with appUpdater. The enterprise flag is
        /// refreshed from the reader type before the file is opened. VerifyApplicationFirmware runs
        /// only if OpenFileToVerify succeeded.
        /// </summary>
        [UI_Only]
        private void mniVerifyFirmware_Click(object sender, EventArgs e)
        {
            appUpdater.bReaderIsEnterprise = (ActiveReader.readerType.Substring(0, 2) == "SE" ||
                                              ActiveReader.readerType.Substring(0, 2) == "SO");
            if (OpenFileToVerify(appUpdater, txtAppFirmwareFilename.Text))
                readerCollection[activeReaderIndex].VerifyApplicationFirmware(appUpdater);
        }

        /// <summary>
        /// This is the application-page counterpart of the bootloader restart. It disables the
        /// application progress bar, sets the wait cursor and sends the restart through appUpdater.
        /// </summary>
        private void mniRestartApplication_Click(object sender, EventArgs e)
        {
            progbarProgramming.Enabled = false;
            Application.UseWaitCursor = true;
            try
            {
                appUpdater.sIPAddress = gIPAddress;
                // This uses the same default port as the bootloader restart, also written back
                // into the shared port box.
                if (txtBLPortNumber.Text == "")
                    txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                appUpdater.port = Convert.ToUInt16(txtBLPortNumber.Text);
            }
            catch (Exception exc)
            {
                DisplayUserMessage("Restart Application setup failed: " + exc.Message);
                return;
            }
            readerCollection[activeReaderIndex].RestartApplication(appUpdater);
        }

        /// <summary>
        /// Preselects the last module firmware file and saves a newly chosen one, filtering for
        /// .bin files.
        /// </summary>
        private void btnBrowseModuleFw_Click(object sender, EventArgs e)
        {
            string initFilename = Properties.Settings.Default.UpdaterModFwFilename;
            if (initFilename != "")
            {
                try
                {
                    FileInfo fInfo = new FileInfo(initFilename);
                    objFileDialog.InitialDirectory = fInfo.Directory.FullName;
                    objFileDialog.FileName = fInfo.Name;
                }
                catch
                {

                }
                // FileName is then set to the full stored path, replacing the bare name set in the
                // try. This also runs when the try failed, so the dialog still shows the stored
                // path.
                objFileDialog.FileName = initFilename;
            }
            objFileDialog.Filter = @"Bin Files | *.bin";
            if (objFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtModuleFirmwareFilename.Text = objFileDialog.FileName;

                if (initFilename != txtModuleFirmwareFilename.Text)
                {
                    Properties.Settings.Default.UpdaterModFwFilename = txtModuleFirmwareFilename.Text;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Only shows a message; no file is read and nothing is sent to the reader.
        /// </summary>
        private void btnUpdateModuleFw_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Module firmware update for the MTI module needs to be coded." + 
                Environment.NewLine + "Module firmware updates for the M701 have been disabled.");
        }

        /// <summary>
        /// Writes the hopping frequency list to a text file chosen by the user. SetupCommunications
        /// must succeed first, although the data comes from lstHoppingFrequencies and no reader
        /// command is sent here.
        /// </summary>
        private void mniSaveToFile_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;
            SaveFileDialog saveFile = new SaveFileDialog();

            saveFile.Filter = @"Txt file (*.txt)|*.txt|All files (*.*)|*.*";
            saveFile.FilterIndex = 1;
            // RestoreDirectory puts the process's current directory back after the dialog closes.
            saveFile.RestoreDirectory = true;
            saveFile.Title = "Save Hopping Frequency Table";
            if (saveFile.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Each entry in the hopping frequency list is written as one line, using its
                    // ToString text. The file is closed even when a write fails.
                    using (StreamWriter outputFile = new StreamWriter(saveFile.FileName))
                    for (int index = 0; index < lstHoppingFrequencies.Items.Count; index++)
                    {
                        outputFile.WriteLine(lstHoppingFrequencies.Items[index].ToString());
                    }
                }
                catch (Exception exc)
                {
                    // Errors from creating or writing the file, such as a denied path, are shown
                    // in a message box and end the save.
                    MessageBox.Show(exc.Message);
                }

            }
        }

        /// <summary>
        /// UpdateFirmware reports after each step: the label shows the next step, the bar spans the file's lines
        /// (tmrProgressBar_Tick moves it while programming). Once the restart is sent the update is over.
        /// </summary>
        [Helper]
        private void DisplayApplicationUpdateProgress(CodeUpdater updater)
        {
            Invoke(new MethodInvoker(() =>
            {
                // The bar and label are chosen by reference: appUpdater uses the application
                // page's controls, and any other updater uses the bootloader page's.
                ProgressBar bar = updater == appUpdater ? progbarProgramming : progbarBLProgramming;
                bar.Maximum = updater.hexFileLineCount;
                // The bar is full once the state is past ERASED in enum order, and empty before
                // that. For a 1200-line file it shows 0 of 1200 up to ERASED and 1200 of 1200
                // after.
                bar.Value = updater.state > CodeUpdater.UpdaterStates.ERASED ? bar.Maximum : 0;
                (updater == appUpdater ? lblStatus : lblBLStatus).Text = updater.StateString();
                // WAIT_FOR_RESTART ends the update through EndFirmwareUpdate, which returns the
                // state to IDLE.
                if (updater.state == CodeUpdater.UpdaterStates.WAIT_FOR_RESTART)
                    EndFirmwareUpdate(updater, "Firmware update complete. The application restarts.");
            }));
        }

        /// <summary>
        /// Reports a failed manual update on the UI thread through EndFirmwareUpdate. When both
        /// updaters are IDLE, the bootloader page's label and button are the ones reset.
        /// </summary>
        [Helper]
        private void DisplayFirmwareUpdaterError(string message)
        {
            // The updater that failed is the one not in IDLE; its file stays open for the verify and restart menus.
            Invoke(new MethodInvoker(() => EndFirmwareUpdate(appUpdater.state != CodeUpdater.UpdaterStates.IDLE ? appUpdater : blUpdater,
                "Firmware update failed: " + message)));
        }

        // Back in IDLE (which also ends UpdateFirmware's loop) the button can start the next update.
        private void EndFirmwareUpdate(CodeUpdater updater, string message)
        {
            // Both callers reach this method through Invoke, so the controls below are touched on
            // the UI thread. The label and button are picked by the same reference test as in
            // DisplayApplicationUpdateProgress.
            updater.state = CodeUpdater.UpdaterStates.IDLE;
            (updater == appUpdater ? lblStatus : lblBLStatus).Text = updater.StateString();
            (updater == appUpdater ? btnNext : btnBLNext).Enabled = true;
            // The wait cursor is cleared for the whole application, whichever page started the
            // update.
            Application.UseWaitCursor = false;
            DisplayUserMessage(message);
        }
    }
}
