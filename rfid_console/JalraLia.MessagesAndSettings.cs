/*
 * Formats and routes status text into the main message box and the engineering and tag-access
 * message boxes, with exception text built from the calling member's name. It also handles much of
 * the form's configuration UI: console tag-recording settings, WiFi credentials, GPS and IMU
 * set/get round trips, inventory-filter and antenna-sequence display, EPC error-correction
 * encoding, customer-key files for the console decoder and the reader, EPIC tab gating, and
 * clipboard copy/paste of eight-word EPC and user-data fields. Most reader commands go through
 * ActiveReader only after SetupCommunications(false) succeeds. Set buttons turn on the wait cursor
 * and disable themselves. The matching Display* callbacks turn the cursor off and re-enable the
 * buttons, and they update controls through DoInvokedUpdate or Invoke. Persistent choices are
 * written to Properties.Settings.Default and saved right away.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AsyncRFIDReader;
using RFID.Reader;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Media;
using RFID.RFIDEngineeringReader;
using System.Runtime.InteropServices;

namespace rfid_console
{
    public partial class JalraLia : Form
    {
        /// <summary>
        /// CallerMemberName fills caller with the name of the member that called this, so the
        /// message names the failed command without the caller passing it. When caller is
        /// SetWiFiConfiguration, a hint about SSID and password follows the exception text. The
        /// wait cursor is cleared here because btnConnectWiFi_Click turns it on before calling
        /// SetWiFiConfiguration.
        /// </summary>
        public void DisplayUserCommandException(System.Exception ex, [CallerMemberName] string caller = null)
        {
            if (caller == "SetWiFiConfiguration")
            {
                DisplayUserMessage(CC2Str(caller) + " exception: " + ex.Message);
                DisplayUserMessage("  Make sure your SSID and Password are correct, then retry.");
            }
            else
                DisplayUserMessage(CC2Str(caller) + " exception: " + ex.Message);
            // Only resets the wait cursor if it is on, so this also ends the wait state left by
            // any other command.
            if (Application.UseWaitCursor)
                Application.UseWaitCursor = false;
        }

        /// <summary>
        /// Each message is appended with a trailing newline, so every call adds one line, and a
        /// call with no argument adds a blank line. The text box update goes through
        /// DoInvokedUpdate; the lambda uses the captured message, not its parameter x.
        /// </summary>
        public void DisplayUserMessage(string message = "")
        {
            this.DoInvokedUpdate<string>((x) =>
            {
                messageResult.AppendText(message + Environment.NewLine);
            }, message);
        }

        /// <summary>
        /// Same pattern as DisplayUserMessage, but the line goes to the engineering messages box.
        /// </summary>
        public void DisplayEngineeringMessage(string message = "")
        {
            this.DoInvokedUpdate<string>((x) =>
            {
                txtEngineeringMessages.AppendText(message + Environment.NewLine);
            }, message);
        }

        /// <summary>
        /// Same pattern as DisplayUserMessage, but the line goes to the tag write/access messages
        /// box that the two helpers below use.
        /// </summary>
        public void DisplayTagAccessMessage(string message = "")
        {
            this.DoInvokedUpdate<string>((x) =>
            {
                txtWriteTagsMessages.AppendText(message + Environment.NewLine);
            }, message);
        }

        /// <summary>
        /// Reports only OK as "succeeded"; every other RFIDStatus value is shown as "failed". The
        /// command name comes from the caller via CallerMemberName.
        /// </summary>
        public void DisplayTagAccessCommandStatus(RFIDStatus status, [CallerMemberName] string caller = null) =>
            DisplayTagAccessMessage(CC2Str(caller) + " " + ((status == RFIDStatus.OK) ? "succeeded" : "failed"));

        public void DisplayTagAccessCommandException(System.Exception ex, [CallerMemberName] string caller = null) =>
            DisplayTagAccessMessage(CC2Str(caller) + " exception: " + ex.Message);

        /// <summary>
        /// Maps the three recording radio buttons to TagRecordSetting: first-reads gives 1,
        /// recording-off gives 0, and any other checked option gives 2. It then stores the folder
        /// and base filename and persists all of it with a single Save.
        /// </summary>
        private void btnSaveConsoleSettings_Click(object sender, EventArgs e)
        {
            if (this.radFirstReads.Checked)
                Properties.Settings.Default.TagRecordSetting = 1;
            else if (this.radRecordingOff.Checked)
                Properties.Settings.Default.TagRecordSetting = 0;
            else
                Properties.Settings.Default.TagRecordSetting = 2;
            Properties.Settings.Default.TagRecordingFolder = this.txtTagSaveFolder.Text;
            Properties.Settings.Default.TagRecordingBaseFilename = this.txtTagDataFilename.Text;
            Properties.Settings.Default.Save();

            // Clears the message box before the confirmation, so "Console settings saved." is the
            // only line left showing.
            this.messageResult.Clear();
            this.DisplayUserMessage("Console settings saved.");
        }

        /// <summary>
        /// Restores defaults: recording off (0), empty folder, base name "TagData". It writes them
        /// to settings and then sets the controls to match, so the UI and the stored values agree.
        /// </summary>
        private void btnDefaultConsoleSettings_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.TagRecordSetting = 0;
            this.radRecordingOff.Checked = true;
            Properties.Settings.Default.TagRecordingFolder = "";
            Properties.Settings.Default.TagRecordingBaseFilename = "TagData";
            Properties.Settings.Default.Save();

            this.txtTagSaveFolder.Text = "";
            this.txtTagDataFilename.Text = "TagData";
        }


        /// <summary>
        /// Validates the WiFi credentials, then sends them to the reader. Both fields empty means
        /// clear the reader's WiFi settings. Otherwise both must be non-empty and at most 63
        /// characters each. For example, SSID "Lab" with an empty password is rejected before
        /// anything is sent.
        /// </summary>
        private void btnConnectWiFi_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;

            // Writes a blank line to separate this attempt from earlier output, because
            // SetupCommunications(false) kept the old messages.
            this.DisplayUserMessage();

            // Trimmed values are what get validated and sent; the status line below shows the raw
            // text box contents.
            string ssid = this.txtSSID.Text.Trim();
            string password = this.txtPassword.Text.Trim();

            // The length and emptiness checks only run when at least one field has text. Two empty
            // fields skip them and are sent as a clear request.
            if ((ssid != "") || (password != ""))
            {
                if (ssid.Length > 63)
                {
                    this.DisplayUserMessage("The access point name cannot be longer than 63 characters.");
                    return;
                }
                if (password.Length > 63)
                {
                    this.DisplayUserMessage("The password cannot be longer than 63 characters.");
                    return;
                }
                if (ssid == "")
                {
                    this.DisplayUserMessage("The access point cannot be empty when a password is entered.");
                    return;
                }
                if (password == "")
                {
                    this.DisplayUserMessage("The password cannot be empty when an SSID is entered.");
                    return;
                }
            }

            if ((ssid == "") && (password == ""))
                this.DisplayUserMessage("Clearing the current WiFi Settings");
            else
                this.DisplayUserMessage(string.Format("Setting WiFi Settings to: {0}, {1}", this.txtSSID.Text, this.txtPassword.Text));
            this.DisplayUserMessage("This can take as much as a minute. Please wait...");

            // The wait cursor stays on until something resets it, such as
            // DisplayUserCommandException when SetWiFiConfiguration throws.
            Application.UseWaitCursor = true;

            ActiveReader.SetWiFiConfiguration(new InterfaceSettings(ssid, password));
        }


        private void btnConnectBluetooth_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Selects the first eight characters of the up-down control's text, so typing replaces the
        /// current value.
        /// </summary>
        private void nudSelectAllText(object sender, EventArgs e)
        {
            ((NumericUpDown)sender).Select(0, 8);
        }

        /// <summary>
        /// Re-applies the visibility of the extra select-mode controls whenever this radio button's
        /// checked state changes.
        /// </summary>
        private void radSelectMode_CheckedChanged(object sender, EventArgs e)
        {
            currentView.SetExtraSelectModeVisibility();
        }

        /// <summary>
        /// The min/max Q labels and combo boxes are shown for every algorithm except the one at
        /// index 0. Each combo box follows its label's visibility.
        /// </summary>
        private void cbxAlgorithm_SelectedIndexChanged(object sender, EventArgs e)
        {
            lblMinQ.Visible = (cbxAlgorithm.SelectedIndex != 0);
            cbxMinQ.Visible = lblMinQ.Visible;
            lblMaxQ.Visible = (cbxAlgorithm.SelectedIndex != 0);
            cbxMaxQ.Visible = lblMaxQ.Visible;
        }

        /// <summary>
        /// Only sends the request. The values arrive later through DisplayGPSInfo.
        /// </summary>
        private void btnGetGPSInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;

            ActiveReader.GetGPSInfo();
        }

        /// <summary>
        /// Writes one GPS reading to the GPS tab boxes and to the summary labels. status and caller
        /// are not used. Coordinates show five decimals, so latitude 37.4219999 shows as
        /// "37.42200". Altitude, speed and heading show one decimal. Time uses month/day/year with
        /// hundredths of a second and AM/PM.
        /// </summary>
        private void DisplayGPSInfo(RFIDStatus status, GPSData gpsDataRead, string caller)
        {
            this.DoInvokedUpdate<GPSData>((gpsData) =>
            {
                txtLatitude.Text = gpsData.latitude.ToString("0.00000");
                txtLongitude.Text = gpsData.longitude.ToString("0.00000");
                txtAltitude.Text = gpsData.altitude.ToString("0.0");

                txtGPSTime.Text = gpsData.gpsTime.ToString("M/d/yyyy h:mm:ss.ff tt");
                txtSpeed.Text = gpsData.speed.ToString("0.0");
                txtHeading.Text = gpsData.heading.ToString("0.0");

                lblGPSLatitude.Text = gpsData.latitude.ToString("0.00000");
                lblGPSlongitude.Text = gpsData.longitude.ToString("0.00000");
                lblGPSElevation.Text = gpsData.altitude.ToString("0.0");
            }, gpsDataRead);
        }

        /// <summary>
        /// Copies the checkboxes and refresh rate into a GPSConfig and sends it, then asks for the
        /// configuration back. The button stays disabled and the wait cursor stays on until
        /// DisplayGPSConfiguration runs.
        /// </summary>
        private void btnSetGPSConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;

            GPSConfig gpsConfig = new GPSConfig();

            gpsConfig.location_enabled = chkLocation.Checked;
            gpsConfig.elevation_enabled = chkElevation.Checked;
            gpsConfig.heading_enabled = chkHeading.Checked;
            gpsConfig.speed_enabled = chkSpeed.Checked;
            gpsConfig.gps_time_enabled = chkGPSTime.Checked;
            gpsConfig.reader_time_enabled = chkRdrTime.Checked;
            // The explicit decimal-to-ushort cast drops any fraction of the up-down value.
            gpsConfig.refresh_rate = (ushort)nudGPSRefreshRate.Value;
            gpsConfig.include_in_data_stream = chkGPSData.Checked;

            this.messageResult.Clear();
            DisplayUserMessage("Sending Set GPS Configuration message.");
            Application.UseWaitCursor = true;
            btnSetGPSConfig.Enabled = false;

            ActiveReader.SetGPSConfiguration(gpsConfig);
            // Reading the configuration back right after the set lets the form show what the
            // reader now holds, not just what was requested.
            ActiveReader.GetGPSConfiguration();
        }

        /// <summary>
        /// Loads the reader's GPS configuration into the same controls btnSetGPSConfig_Click reads
        /// from. It then ends the wait state that click began.
        /// </summary>
        private void DisplayGPSConfiguration(RFIDStatus status, GPSConfig cfg, string caller)
        {
            this.DoInvokedUpdate<GPSConfig>((gpsConfig) =>
            {
                chkLocation.Checked = gpsConfig.location_enabled;
                chkElevation.Checked = gpsConfig.elevation_enabled;
                chkHeading.Checked = gpsConfig.heading_enabled;
                chkSpeed.Checked = gpsConfig.speed_enabled;
                chkGPSTime.Checked = gpsConfig.gps_time_enabled;
                chkRdrTime.Checked = gpsConfig.reader_time_enabled;
                nudGPSRefreshRate.Value = gpsConfig.refresh_rate;
                chkGPSData.Checked = gpsConfig.include_in_data_stream;

                btnSetGPSConfig.Enabled = true;
                Application.UseWaitCursor = false;
            }, cfg);
        }

        /// <summary>
        /// Setting _gbReportError before the request means a failure reply to this click is
        /// reported in the message box. DisplayIMUInfo clears the flag after every update, so later
        /// IMU updates without a new click do not repeat the message.
        /// </summary>
        private void btnGetIMUInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;
            _gbReportError = true;
            ActiveReader.GetIMUInfo();
        }

        /// <summary>
        /// Returns "NA" when there is no value; otherwise formats it. With "0.00000", 0.1234567
        /// becomes "0.12346".
        /// </summary>
        private string FormatNullableDecimal(decimal? value, string format)
        {
            if (value.HasValue)
                return value.Value.ToString(format);
            else
                return "NA";
        }
        /// <summary>
        /// Shows an IMU reading. Any axis or temperature value that is absent shows as "NA". When
        /// readFailure is set, every box shows "--" and the failure label becomes visible. The
        /// failure message is written only when _gbReportError was set by btnGetIMUInfo_Click.
        /// </summary>
        private void DisplayIMUInfo(RFIDStatus status, IMUData imuDataRead, string caller)
        {
            this.DoInvokedUpdate<IMUData>((imuData) =>
            {
                if (! imuData.readFailure)
                {
                    txtAccelerometerX.Text = FormatNullableDecimal(imuData.accelerometerX, "0.00000");
                    txtAccelerometerY.Text = FormatNullableDecimal(imuData.accelerometerY, "0.00000");
                    txtAccelerometerZ.Text = FormatNullableDecimal(imuData.accelerometerZ, "0.00000");

                    txtGyroscopeX.Text = FormatNullableDecimal(imuData.gyroscopeX, "0.00000");
                    txtGyroscopeY.Text = FormatNullableDecimal(imuData.gyroscopeY, "0.00000");
                    txtGyroscopeZ.Text = FormatNullableDecimal(imuData.gyroscopeZ, "0.00000");

                    txtMagnetometerX.Text = FormatNullableDecimal(imuData.magnetometerX, "0.00000");
                    txtMagnetometerY.Text = FormatNullableDecimal(imuData.magnetometerY, "0.00000");
                    txtMagnetometerZ.Text = FormatNullableDecimal(imuData.magnetometerZ, "0.00000");

                    if (imuData.temperature.HasValue)
                        txtThermometer.Text = imuData.temperature.Value.ToString("0.0");
                    else
                        txtThermometer.Text = "NA";
                    lblIMUFailure.Visible = false;
                }
                else
                {
                    txtAccelerometerX.Text = "--";
                    txtAccelerometerY.Text = "--";
                    txtAccelerometerZ.Text = "--";

                    txtGyroscopeX.Text = "--";
                    txtGyroscopeY.Text = "--";
                    txtGyroscopeZ.Text = "--";

                    txtMagnetometerX.Text = "--";
                    txtMagnetometerY.Text = "--";
                    txtMagnetometerZ.Text = "--";

                    txtThermometer.Text = "--";
                    lblIMUFailure.Visible = true;

                    if (_gbReportError)
                        DisplayUserMessage("IMU sensor failure. Chip is probably not populated.");
                }
                // Cleared on both branches so only the first reply after a button click can
                // produce the failure message.
                _gbReportError = false;
            }, imuDataRead);
        }

        /// <summary>
        /// Same send-then-read-back sequence as the GPS configuration. The button and wait cursor
        /// are restored in DisplayIMUConfiguration.
        /// </summary>
        private void btnSetIMUConfig_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;

            IMUConfig imuConfig = new IMUConfig();

            imuConfig.accelerometerEnabled = chkAccelerometer.Checked;
            imuConfig.gyroscopeEnabled = chkGyroscope.Checked;
            imuConfig.magnetometerEnabled = chkMagnetometer.Checked;
            imuConfig.thermometerEnabled = chkThermometer.Checked;
            imuConfig.reader_time_enabled = chkIMUReaderTime.Checked;
            imuConfig.refreshRate = (ushort)nudImuRefreshRate.Value;
            imuConfig.includeInDataStream = chkImuDataStream.Checked;

            this.messageResult.Clear();
            DisplayUserMessage("Sending Set IMU Configuration message.");
            Application.UseWaitCursor = true;
            btnSetIMUConfig.Enabled = false;

            ActiveReader.SetIMUConfiguration(imuConfig);
            ActiveReader.GetIMUConfiguration();
        }

        /// <summary>
        /// Loads the reader's IMU configuration into the controls. If any assignment throws, both
        /// IMU group boxes are disabled and the chip is reported as unavailable. For example,
        /// NumericUpDown.Value throws when the refresh rate is outside the control's
        /// Minimum..Maximum. The button and wait cursor are restored either way.
        /// </summary>
        private void DisplayIMUConfiguration(RFIDStatus status, IMUConfig imuConfigRead, string caller)
        {
            this.DoInvokedUpdate<IMUConfig>((imuConfig) =>
            {
                try
                {
                    nudImuRefreshRate.Value = (decimal)imuConfig.refreshRate;
                    chkAccelerometer.Checked = imuConfig.accelerometerEnabled;
                    chkGyroscope.Checked = imuConfig.gyroscopeEnabled;
                    chkMagnetometer.Checked = imuConfig.magnetometerEnabled;
                    chkThermometer.Checked = imuConfig.thermometerEnabled;
                    chkIMUReaderTime.Checked = imuConfig.reader_time_enabled;
                    chkImuDataStream.Checked = imuConfig.includeInDataStream;
                    gbxImuConfig.Enabled = true;
                    gbxImuInfo.Enabled = true;
                }
                catch(System.Exception)
                {
                    gbxImuConfig.Enabled = false;
                    gbxImuInfo.Enabled = false;
                    DisplayUserMessage("IMU Chip not available");
                }

                btnSetIMUConfig.Enabled = true;
                Application.UseWaitCursor = false;
            }, imuConfigRead);
        }


        /// <summary>
        /// Shows the reader's inventory filter using Invoke directly. A null filter resets the
        /// bank, length, start address and all eight mask boxes to zero or empty.
        /// </summary>
        private void DisplayInventoryFilter(RFID.Reader.RFIDStatus status, RFID.Reader.TagFilter tagFilter, string caller)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                if (tagFilter != null)
                {
                    cbxFilterMaskBank.SelectedItem = tagFilter.memoryBankId;
                    // SelectedIndex is set from the bank enum's integer value, so it wins over the
                    // SelectedItem assignment just above it.
                    cbxFilterMaskBank.SelectedIndex = (int)tagFilter.memoryBankId;
                    txtFilterMaskLength.Text = tagFilter.lengthOfFilterInBits.ToString();
                    txtFilterStartAddress.Text = tagFilter.offsetFromStartOfMemoryBankInBits.ToString();

                    // Packs the filter bytes two per box as four hex digits, across eight boxes
                    // (up to 16 bytes); any further bytes are not shown. With three data bytes,
                    // box 1 gets bytes 0 and 1, box 2 gets only byte 2 (two hex digits), and boxes
                    // 3 to 8 are emptied.
                    string hexWord;
                    int i = 0;
                    int dataLength = tagFilter.dataBits.Length;
                    for (int j = 1; j < 9; j++)
                    {
                        hexWord = "";
                        if (i < dataLength)
                            hexWord += tagFilter.dataBits[i++].ToString("X2");
                        if (i < dataLength)
                            hexWord += tagFilter.dataBits[i++].ToString("X2");

                        if (j == 1)
                            txtFilterMask1.Text = hexWord;
                        else if (j == 2)
                            txtFilterMask2.Text = hexWord;
                        else if (j == 3)
                            txtFilterMask3.Text = hexWord;
                        else if (j == 4)
                            txtFilterMask4.Text = hexWord;
                        else if (j == 5)
                            txtFilterMask5.Text = hexWord;
                        else if (j == 6)
                            txtFilterMask6.Text = hexWord;
                        else if (j == 7)
                            txtFilterMask7.Text = hexWord;
                        else if (j == 8)
                            txtFilterMask8.Text = hexWord;
                    }  // End 'for j' loop
                }
                else
                {
                    cbxFilterMaskBank.SelectedItem = 0;
                    cbxFilterMaskBank.SelectedIndex = 0;
                    txtFilterMaskLength.Text = "0";
                    txtFilterStartAddress.Text = "0";

                    txtFilterMask1.Text = "";
                    txtFilterMask2.Text = "";
                    txtFilterMask3.Text = "";
                    txtFilterMask4.Text = "";
                    txtFilterMask5.Text = "";
                    txtFilterMask6.Text = "";
                    txtFilterMask7.Text = "";
                    txtFilterMask8.Text = "";
                }
            }));
        }


        /// <summary>
        /// Reads six hex words from txtFEC_01..txtFEC_06 as a 96-bit (12-byte) message and runs
        /// FEC_BCH.encode on it. The resulting bytes go, two per box, into txtFEC_11..txtFEC_16.
        /// </summary>
        private void btnEncodeEPC_Click(object sender, EventArgs e)
        {
            int m = 6 * 16;
            FEC_BCH fec = new FEC_BCH(m, 4, 68);

            byte[] data = new byte[m / 8];
            byte[] errorCorrection;

            int j = 0;
            for (int i = 0; i < 6; i++)
            {
                // Controls.Find searches child controls recursively and the first match is used.
                // ushort.Parse in hex means each box must hold a hex value that fits in 16 bits.
                TextBox fecEPC = (TextBox)(Controls.Find("txtFEC_0" + (i + 1).ToString(), true)[0]);
                ushort epcWord = ushort.Parse(fecEPC.Text, System.Globalization.NumberStyles.HexNumber);
                // Stores each word big-endian: "3000" becomes bytes 0x30 then 0x00.
                data[j++] = (byte)((epcWord >> 8) & 0xFF);
                data[j++] = (byte)((epcWord) & 0xFF);
            }

            fec.encode(data, out errorCorrection);

            for (int i = 0; i < 6; i++)
            {
                TextBox fecEPC = (TextBox)(Controls.Find("txtFEC_1" + (i + 1).ToString(), true)[0]);
                // Reads errorCorrection bytes 0 to 11, so the encoder output must hold at least
                // twelve bytes.
                fecEPC.Text = String.Format("{0:X2}{1:X2}", errorCorrection[i * 2], errorCorrection[i * 2 + 1]);
            }
        }


        
        /// <summary>
        /// Any change to a sequence combo box recomputes the antenna status display.
        /// </summary>
        private void cbxSeqx_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateAntennaDisplay();
        }

        /// <summary>
        /// Copies the sequence chosen in the UI into the shared antennaSequenceG array and fills
        /// every unused slot after it with 127. It then passes the connected-antenna and sequence
        /// arrays to currentView, whose return value is stored in badAntennaSelection.
        /// </summary>
        private void UpdateAntennaDisplay()
        { 
            byte[] netAntennaSequence = GetAntennaSequenceFromUI();

            for (byte j = 0; j < netAntennaSequence.Length; j++)
            {
                antennaSequenceG[j] = netAntennaSequence[j];
            }
            // Filling the tail keeps entries from a longer previous sequence from staying in
            // antennaSequenceG.
            for (int j = netAntennaSequence.Length; j < antennaSequenceG.Length; j++)
            {
                antennaSequenceG[j] = 127;
            }

            badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
        }

        /// <summary>
        /// Draws a 2-pixel green border on all four sides of a white antenna status label. For any
        /// other color it draws no border.
        /// </summary>
        private void lblStatusAntx_Paint(object sender, PaintEventArgs e)
        {
            Label label = (Label)sender;
            Console.WriteLine(label.Name);
            if (label.BackColor == Color.White)
            {
                ControlPaint.DrawBorder(e.Graphics, label.DisplayRectangle, System.Drawing.Color.Green, 2, ButtonBorderStyle.Solid, Color.Green, 2, ButtonBorderStyle.Solid, System.Drawing.Color.Green, 2, ButtonBorderStyle.Solid, System.Drawing.Color.Green, 2, ButtonBorderStyle.Solid);
            }
            else
            {
                ControlPaint.DrawBorder(e.Graphics, label.DisplayRectangle, System.Drawing.Color.Red, ButtonBorderStyle.None);
            }
        }

        /// <summary>
        /// Sets the tooltip from the label's background color: green means in use, white means
        /// connected but unused, red means used in the sequence with no antenna detected, and any
        /// other color means no antenna.
        /// </summary>
        private void lblStatusAntX_MouseEnter(object sender, EventArgs e)
        {
            Label label = (Label)sender;
            if (label.BackColor == Color.Green)
                toolTips.SetToolTip(label, "In Use - Antenna connected and assigned in Sequencing.");
            else if (label.BackColor == System.Drawing.Color.White)
                toolTips.SetToolTip(label, "Available - Antenna connected but not used in Sequencing.");
            else if (label.BackColor == System.Drawing.Color.Red)
                toolTips.SetToolTip(label, "STOP! - No antenna detected but used in Sequencing.");
            else
                toolTips.SetToolTip(label, "No Antenna - No antenna detected.");

        }


        /// <summary>
        /// Each change is saved to settings at once, so the choice persists without the save
        /// button. The two handlers below work the same way.
        /// </summary>
        private void chkAutoClearTagList_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.AutoClearTagList = chkAutoClearTagList.Checked;
            Properties.Settings.Default.Save();
        }

        private void chkDetailedView_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.DetailedViewActive = chkDetailedView.Checked;
            Properties.Settings.Default.Save();
        }

        private void chkDispPC_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.DisplayPcWord = chkDispPC.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Shows or hides the XPC column at position 3 of the tag list and saves the choice to
        /// settings.
        /// </summary>
        private void chkDispXpc1_CheckedChanged(object sender, EventArgs e)
        {
            // Caches column 3 on the first call so the same column object can be re-inserted after
            // it has been removed.
            if (xpcColumn == null)
                xpcColumn = lstTagDisplay.Columns[3];
            Console.Write("xpcColumn info: ");
            Console.WriteLine(xpcColumn);
            if (chkDispXpc1.Checked)
            {
                // Inserts only if column 3 is not already the cached column, so checking again
                // does not add a duplicate.
                if (lstTagDisplay.Columns[3] != xpcColumn)
                    lstTagDisplay.Columns.Insert(3, xpcColumn);
                lstTagDisplay.Columns[3].Width = 60;
                foreach(ListViewItem lvi in lstTagDisplay.Items)
                {
                    // Adds an empty subitem at index 3 to every row so the row's subitems stay
                    // aligned with the shifted columns. The else branch removes subitem 3 for the
                    // same reason.
                    lvi.SubItems.Insert(3, new ListViewItem.ListViewSubItem());
                    lvi.SubItems[3].Text = "";
                }
            }
            else
            {
                lstTagDisplay.Columns.Remove(xpcColumn);
                foreach (ListViewItem lvi in lstTagDisplay.Items)
                {
                    lvi.SubItems.RemoveAt(3);
                }
            }

            Properties.Settings.Default.DisplayXPC = chkDispXpc1.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Checks the reader key file, sends its entire UTF-8 text to the reader, then requests the
        /// EPIC status so the reply can show the result.
        /// </summary>
        private void btnUploadCustomerKeyToReader_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
            {
                return;
            }

            string filename = this.txtCustomerKey.Text;
            if (CustomerKeyFileIsValid(filename))
            {
                // read all of the text to send it to the reader.
                string customerKey;
                using (StreamReader reader = new StreamReader(filename, Encoding.UTF8))
                {
                    customerKey = reader.ReadToEnd();
                }
                ActiveReader.SetCustomerKey(customerKey);

                ActiveReader.GetEpicStatus();
            }
        }

        /// <summary>
        /// Loads the console's decoding key and reports success or failure in the message box, the
        /// notifications box and the key info label. The result is kept in _gValidCustomerKey. An
        /// exception from any of these steps is caught and nothing is reported.
        /// </summary>
        private void btnLoadConsoleCustomerKey_Click(object sender, EventArgs e)
        {
            try
            {
                _gValidCustomerKey = CheckCustomerKey();
                if (_gValidCustomerKey)
                {
                    DisplayUserMessage("Customer key for EPIC decoding was successfully loaded");
                    txtNotifications.Text = "Customer key for EPIC decoding was successfully loaded";
                }
                else
                {
                    DisplayUserMessage("Customer key file was not valid.");
                    txtNotifications.Text = "Customer key file was not valid.";
                }
                DisplayConsoleCustomerKeyInfo(_gValidCustomerKey);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Lets the user pick a console key file. If the path changed, the label says the key is
        /// not active until the load button is clicked, because only
        /// btnLoadConsoleCustomerKey_Click initializes the codecs.
        /// </summary>
        private void btnBrowseForConsoleCustomerKey_Click(object sender, EventArgs e)
        {
            string origName = txtConsoleCustomerKeyFile.Text;


            HandleBrowseForCustomerKeyFile(txtConsoleCustomerKeyFile, "CustomerKey");
            if (origName != txtConsoleCustomerKeyFile.Text)
            {
                lblConsoleCustKeyInfo.Text = "New key. Click \"Load Customer Key\" to activate";
            }
        }

        private void btnBrowseForReaderCustomerKeyFile_Click(object sender, EventArgs e) =>
            HandleBrowseForCustomerKeyFile(txtCustomerKey, "ReaderCustomerKey");

        /// <summary>
        /// keyProperty names the settings property that stores the chosen path. The path is written
        /// to the text box and saved only when the file passes CustomerKeyFileIsValid and differs
        /// from the current text. A cancelled dialog or an invalid file changes nothing.
        /// </summary>
        private void HandleBrowseForCustomerKeyFile(TextBox txtKeyFilename, string keyProperty)
        {
            string filename = txtKeyFilename.Text;
            openFileDialog.Title = "Select customer key to be used in decoding process.";
            openFileDialog.FileName = filename;
            openFileDialog.Filter = ".dat Files | *.dat";
            DialogResult result = openFileDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                filename = openFileDialog.FileName;
                if (CustomerKeyFileIsValid(filename))
                {
                    if (filename != txtKeyFilename.Text)
                    {
                        txtKeyFilename.Text = filename;
                        Properties.Settings.Default[keyProperty] = filename;
                        Properties.Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a path only if it is non-empty, the file exists, and the file is at most 512
        /// bytes. Each rejection writes its reason to the message box. A 513-byte file fails with
        /// "too large".
        /// </summary>
        private bool CustomerKeyFileIsValid(string filename)
        {
            if (filename == "")
            {
                DisplayUserMessage("A non-blank customer key file name must be provided.");
                return false;
            }
            else
            {
                FileInfo fi = new FileInfo(filename);
                int fileSize = 0;

                if (!fi.Exists)
                {
                    DisplayUserMessage("The customer key file specified does not exist.");
                    return false;
                }
                else
                {
                    fileSize = (int)fi.Length;
                    if (fileSize > 512)
                    {
                        DisplayUserMessage("Invalid customer key file: too large.");
                        return false;
                    }
                    return true;
                }
            }

        }





        /// <summary>
        /// Initializes codec0 with the key file path; codec1 is initialized only if codec0 reports
        /// the key valid. The result is true only when both report valid.
        /// </summary>
        private bool CheckCustomerKey()
        {

            string customerKeyFilename = txtConsoleCustomerKeyFile.Text;
            // The path is marshalled as an ANSI string in unmanaged memory. Both codec calls get
            // the same pointer, so it is freed only after both have run.
            IntPtr goodPtr = Marshal.StringToHGlobalAnsi(customerKeyFilename);
            bool allGood = false;

            codec0.CallCodecInit(goodPtr);
            allGood = codec0.CallCodecIsValid();
            if (allGood)
            {
                codec1.CallCodecInit(goodPtr);
                allGood = codec1.CallCodecIsValid();
            }

            Marshal.FreeHGlobal(goodPtr);

            return allGood;
        }

        /// <summary>
        /// Builds the key info label from text in the key file. "Customer SU" is found
        /// case-insensitively, "Customer " is skipped, and the next 8 characters become the
        /// customer id, so "Customer SU123456" gives "SU123456". "Codec SC" is handled the same way
        /// and gives a 6-character codec id. Ids not found stay "Unknown".
        /// </summary>
        private void DisplayConsoleCustomerKeyInfo(bool keyValid)
        {
            if (!keyValid)
                lblConsoleCustKeyInfo.Text = "Console Customer Key Not Loaded";
            else
            {
                string filename = txtConsoleCustomerKeyFile.Text;
                string key = File.ReadAllText(filename);
                string customerId = "Unknown";
                string codecId = "Unknown";
                int index = key.IndexOf("Customer SU", System.StringComparison.InvariantCultureIgnoreCase);
                if (index >= 0)
                {
                    index += "Customer ".Length;
                    customerId = key.Substring(index, 8);
                }

                int index2 = key.IndexOf("Codec SC", System.StringComparison.InvariantCultureIgnoreCase);
                if (index2 >= 0)
                {
                    index2 += "Codec ".Length;
                    codecId = key.Substring(index2, 6);
                }
                lblConsoleCustKeyInfo.Text = "Customer Id: " + customerId + ", Codec Id: " + codecId;
            }
        }


        /// <summary>
        /// Gates the EPIC tab. If the stored EPICPassword setting equals the dash-separated hex
        /// form of the expected bytes, access is granted without a prompt. Otherwise the user's
        /// entry is UTF-8 encoded, hashed with SHA-256 and compared byte for byte with the expected
        /// bytes.
        /// </summary>
        private void tabctlConfigurationPages_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabctlConfigurationPages.SelectedTab.Text == "EPIC")
            {
                byte[] password = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                bool accessAllowed = false;
                string storedPassword = Properties.Settings.Default.EPICPassword;

                if ((storedPassword != null) && (storedPassword != "") && (storedPassword == BitConverter.ToString(password)))
                {
                    accessAllowed = true;
                }
                else
                {

                    // open a dialog box and let the user enter a password
                    DialogRequestPassword dlgRequestPassword = new DialogRequestPassword();
                    dlgRequestPassword.Text = "Access EPIC";
                    if (dlgRequestPassword.ShowDialog() == DialogResult.OK)
                    {
                        string providedPassword = dlgRequestPassword.txtPassword.Text;
                        byte[] inBytes = System.Text.Encoding.UTF8.GetBytes(providedPassword);
                        using (var sha = new System.Security.Cryptography.SHA256Managed())
                        {
                            inBytes = sha.ComputeHash(inBytes);
                        }
                        accessAllowed = inBytes.SequenceEqual(password);
                    }
                }
                // On success the hex form is saved, so later visits to the tab match the stored
                // setting and skip the dialog. On failure or cancel the selection returns to the
                // first tab.
                if (accessAllowed)
                {
                    Properties.Settings.Default.EPICPassword = BitConverter.ToString(password);
                    Properties.Settings.Default.Save();
                }
                else
                {
                    tabctlConfigurationPages.SelectedIndex = 0;
                }
            }

        }

        /// <summary>
        /// Saves the EPIC setting and removes the EPIC page when unchecked. When checked, it
        /// re-inserts the page at the front only if it is missing, so repeated checks do not add it
        /// twice.
        /// </summary>
        private void cbEPICEnabled_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.EPICPowered = cbEPICEnabled.Checked;
            Properties.Settings.Default.Save();
            if (!cbEPICEnabled.Checked)
                tabctlEpicMultiSelect.TabPages.Remove(tbEPIC);
            else if (!tabctlEpicMultiSelect.TabPages.Contains(tbEPIC))
                tabctlEpicMultiSelect.TabPages.Insert(0, tbEPIC);
        }

        private void chkDecodeOnConsole_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.DecodeOnConsole = chkDecodeOnConsole.Checked;
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// Does nothing when no reader type is selected. Otherwise it sends the selected item's
        /// text as the reader type.
        /// </summary>
        private void btnSetReaderType_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))	// false says don't clear the messages.
                return;
            if (cbxReaderType.SelectedIndex < 0)
                return;

            Console.WriteLine("Setting reader type to: " + cbxReaderType.SelectedItem.ToString());
            ActiveReader.SetReaderType(cbxReaderType.SelectedItem.ToString());
        }

        private void fullUserDataToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Reads clipboard text and removes dashes, edge whitespace and spaces. A 36-character
        /// result has its first four characters dropped, and a 32-character result is kept as is.
        /// Either way it is split into eight 4-character words in saParsedData. Any other length
        /// shows a warning and leaves the array as passed in.
        /// </summary>
        private void ParseData(ref string[] saParsedData)
        {
            string sTempData = Clipboard.GetText();
            // first get rid of all the junk
            sTempData = sTempData.Replace("-", "").Trim();
            sTempData = sTempData.Replace(" ", "");

            // Then verify it's an 'acceptable' length (either 32 or 36)
            if (sTempData.Length == 36)
            {
                sTempData = sTempData.Remove(0, 4);
            }
            else if (sTempData.Length != 32)
            {
                MessageBox.Show("Data is the incorrect length", "Incorrect Length", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Then Set the Text fields
            for (int i = 0; i < 8; i++)
            {
                // For a 32-character string such as "30001111...", entry 0 gets "3000", entry 1
                // gets "1111", and so on.
                saParsedData[i] = sTempData.Substring(i * 4, 4);
            }

        }

        /// <summary>
        /// Fills the eight EPC word boxes from the clipboard through ParseData. After a length
        /// warning, the array entries are still null and the boxes are set from them.
        /// </summary>
        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string[] saParsedData = new string[8];

            ParseData(ref saParsedData);

            txtEPC1.Text = saParsedData[0];
            txtEPC2.Text = saParsedData[1];
            txtEPC3.Text = saParsedData[2];
            txtEPC4.Text = saParsedData[3];
            txtEPC5.Text = saParsedData[4];
            txtEPC6.Text = saParsedData[5];
            txtEPC7.Text = saParsedData[6];
            txtEPC8.Text = saParsedData[7];

        }

        /// <summary>
        /// Joins the eight EPC boxes with no separators. Eight 4-digit words give a 32-character
        /// string that the paste item accepts.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string sTempText = "";
            sTempText += txtEPC1.Text;
            sTempText += txtEPC2.Text;
            sTempText += txtEPC3.Text;
            sTempText += txtEPC4.Text;
            sTempText += txtEPC5.Text;
            sTempText += txtEPC6.Text;
            sTempText += txtEPC7.Text;
            sTempText += txtEPC8.Text;
            Clipboard.SetText(sTempText);
        }

        /// <summary>
        /// Same as the EPC paste, but fills the eight user-memory boxes.
        /// </summary>
        private void pasteUserDataToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string[] saParsedData = new string[8];

            ParseData(ref saParsedData);

            txtUM1.Text = saParsedData[0];
            txtUM2.Text = saParsedData[1];
            txtUM3.Text = saParsedData[2];
            txtUM4.Text = saParsedData[3];
            txtUM5.Text = saParsedData[4];
            txtUM6.Text = saParsedData[5];
            txtUM7.Text = saParsedData[6];
            txtUM8.Text = saParsedData[7];
        }

        /// <summary>
        /// Same as the EPC copy, but joins the eight user-memory boxes.
        /// </summary>
        private void copyUserDataToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string sTempText = "";
            sTempText += txtUM1.Text;
            sTempText += txtUM2.Text;
            sTempText += txtUM3.Text;
            sTempText += txtUM4.Text;
            sTempText += txtUM5.Text;
            sTempText += txtUM6.Text;
            sTempText += txtUM7.Text;
            sTempText += txtUM8.Text;
            Clipboard.SetText(sTempText);
        }

        private void lblGeneralConsoleSettings_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Disposes the designer's components container only on an explicit dispose (disposing
        /// true). Base Form cleanup runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
