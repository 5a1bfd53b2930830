/*
 * Lets the user pick a reader from the sensor list, loads that reader's configuration into the
 * form, and sends edited connection, heartbeat, SNTP, bootloader-port and inventory-filter
 * settings back to it. A left-click or a check on a list item selects it and calls
 * ReadSensorSetup, which clears every field and branches on the reader's OpMode. In the normal
 * case it subscribes a connectivity handler and calls CheckSensorConnection; that handler then
 * issues a long, fixed-order series of Get queries. Each setter validates the text fields, calls
 * the matching Set method and then the Get method, so the form shows what the reader reports. The
 * Display methods take a status, a value and a caller, and make their UI writes through Invoke.
 * The methods share ActiveReader, readerCollection, activeReaderIndex, readerSequence and
 * gIPAddress.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using AsyncRFIDReader;
using System.Configuration;

namespace rfid_console
{
    public partial class JalraLia : Form
    {
        #region Local Area
        //==========================================================
        //  Utility commands
        //==========================================================
        [UI_Only]
        private void ClearAllFormFields(Object sender, EventArgs e)
        {
            // Blanks every reader-derived field so a newly selected reader never shows values left
            // from the previous one. ReadSensorSetup calls this first, passing null for both
            // arguments, which the body never reads.
            tsIPValue.Text = "";
            tsReaderModelNumber.Text = "";
            tsBuildNumber.Text = "";
            tsJalraLiaSerialNumber.Text = "";
            txtReaderId.Text = "";
            txtFirmwareId.Text = "";
            txtErrorCount.Text = "";
            lblModuleTemp.Text = "";
            lblModuleBuild.Text = "";
            lblGPSLatitude.Text = "";
            lblGPSlongitude.Text = "";
            lblGPSElevation.Text = "";
            // The up-downs go to their Minimum rather than to zero, because setting a
            // NumericUpDown Value outside Minimum..Maximum throws ArgumentOutOfRangeException.
            nudReadPower1.Value = nudReadPower1.Minimum;
            nudReadPower2.Value = nudReadPower2.Minimum;
            nudReadPower3.Value = nudReadPower3.Minimum;
            nudReadPower4.Value = nudReadPower4.Minimum;
            txtEnvRSSI.Text = "";
            txtIPv4Address.Text = "";
            txtNetmask.Text = "";
            txtGateway.Text = "";
            txtDNSServer.Text = "";
            txtSensorPort.Text = "";
            txtBLPortNumber.Text = "";
            txtHBPortNumber.Text = "";
            txtHBIP.Text = "";
            txtHBInterval.Text = "";
            txtHeartbeatCount.Text = "";
            txtNumFreqs.Text = "";
            lstHoppingFrequencies.Items.Clear();
            messageResult.Clear();
            // ClearPOECheckMarks also resets the GPO, 24V and activate-on-startup boxes, so
            // ClearGPIOCheckMarks is not needed here as well.
            ClearPOECheckMarks();
            ClearIVReadings();
            txtAntennaDwellTime.Text = "";
            txtGapTime.Text = "";
            // The antenna read sequence shrinks to one visible slot at its first choice. The loop
            // below hides slots 1 to 7 and indexes up to 7, so cbxSeq must hold at least eight
            // combo boxes.
            numOfAntInSeq.SelectedIndex = 0;
            cbxSeq[0].Visible = true;
            cbxSeq[0].SelectedIndex = 0;
            for (int i = 1; i < 8; i++)
            {
                cbxSeq[i].Visible = false;
                cbxSeq[i].SelectedIndex = 0;
            }
            // The temperature alert and notification fields are kept in a separate helper so they
            // can also be cleared on their own.
            ClearTempNotificationFields();
        }

        /// <summary>
        /// Empties the two temperature interval boxes and the two temperature threshold boxes.
        /// </summary>
        [Helper]
        public void ClearTempNotificationFields()
        {
            txtAlertInterval.Text = "";
            txtNotificationInterval.Text = "";
            txtWarningThreshold.Text = "";
            txtAlertThreshold.Text = "";
        }

        /// <summary>
        /// Puts every relay (NC/NO), PSE, GPO, 24V and activate-on-startup box into Indeterminate,
        /// so none of them shows either a checked or an unchecked state until something sets it
        /// again.
        /// </summary>
        [Helper]
        public void ClearPOECheckMarks()
        {
            chkNC1.CheckState = CheckState.Indeterminate;
            chkNC2.CheckState = CheckState.Indeterminate;
            chkNC3.CheckState = CheckState.Indeterminate;
            chkNC4.CheckState = CheckState.Indeterminate;
            chkNO1.CheckState = CheckState.Indeterminate;
            chkNO2.CheckState = CheckState.Indeterminate;
            chkNO3.CheckState = CheckState.Indeterminate;
            chkNO4.CheckState = CheckState.Indeterminate;
            chkPSE1.CheckState = CheckState.Indeterminate;
            chkPSE2.CheckState = CheckState.Indeterminate;
            chkPSE3.CheckState = CheckState.Indeterminate;
            chkPSE4.CheckState = CheckState.Indeterminate;
            chkGPO1.CheckState = CheckState.Indeterminate;
            chkGPO2.CheckState = CheckState.Indeterminate;
            chkGPO3.CheckState = CheckState.Indeterminate;
            chkGPO4.CheckState = CheckState.Indeterminate;
            chk24VState.CheckState = CheckState.Indeterminate;
            chkActivateOnStartup.CheckState = CheckState.Indeterminate;
        }

        /// <summary>
        /// Resets only the GPO, 24V and activate-on-startup boxes. This is the subset of
        /// ClearPOECheckMarks that leaves the relay and PSE boxes as they are.
        /// </summary>
        [Helper]
        public void ClearGPIOCheckMarks()
        {
            chkGPO1.CheckState = CheckState.Indeterminate;
            chkGPO2.CheckState = CheckState.Indeterminate;
            chkGPO3.CheckState = CheckState.Indeterminate;
            chkGPO4.CheckState = CheckState.Indeterminate;
            chk24VState.CheckState = CheckState.Indeterminate;
            chkActivateOnStartup.CheckState = CheckState.Indeterminate;
        }

        /// <summary>
        /// Empties the current (I) and voltage (V) boxes for PSE ports 1 through 4.
        /// </summary>
        [Helper]
        public void ClearIVReadings()
        {
            txtPSE_I1.Text = "";
            txtPSE_I2.Text = "";
            txtPSE_I3.Text = "";
            txtPSE_I4.Text = "";
            txtPSE_V1.Text = "";
            txtPSE_V2.Text = "";
            txtPSE_V3.Text = "";
            txtPSE_V4.Text = "";
        }
        #endregion Local Area 

        #region Reader Discovery handling
        /// <summary>
        /// Handles only a right-click on empty space, where only "Add reader" makes sense. The menu
        /// states for a right-click on an item are set in listSensors_MouseClick.
        /// </summary>
        [UI_Only]
        private void lstSensors_MouseDown(object sender, MouseEventArgs e)
        {
            // HitTest reports None when no item, subitem or icon lies under the pointer. That is
            // the only case this handler acts on.
            ListViewHitTestInfo info = lstSensors.HitTest(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                if (info.Location == ListViewHitTestLocations.None)
                {
                    // Right-click in an empty area.  Show add and remove options.
                    mniAddReader.Enabled = true;
                    mniEditReaderIPAddress.Enabled = false;
                    mniCloseReaderConnection.Enabled = false;
                    mniShowHeartbeatProperties.Enabled = false;
                    mniRemoveReader.Enabled = false;
                    mnuReaderPopup.Show(lstSensors, e.Location.X, e.Location.Y);
                }
            }
        }


        /// <summary>
        /// Acts only while some item is selected. Control alone (not Control with Shift or Alt,
        /// since the comparison needs exact equality) opens the heartbeat properties. Any other
        /// click finds the item under the pointer and either connects to it or shows its context
        /// menu.
        /// </summary>
        [UI_Only]
        private void listSensors_MouseClick(object sender, MouseEventArgs e)
        {
            if (lstSensors.SelectedItems.Count > 0)
            {
                if (ModifierKeys == Keys.Control)
                {
                    ShowHeartbeatProperties();
                }
                else
                {
                    // The item is found by testing each item's rectangle against the click point,
                    // not by taking SelectedItems. Only the first match is processed, because the
                    // break at the end of the match stops the loop.
                    for (int i = 0; i < lstSensors.Items.Count; i++)
                    {
                        if (lstSensors.GetItemRect(i).Contains(e.Location))
                        {
                            // Get the sensor tag's associated data.
                            JalraLiaProperties sensorProperties = (JalraLiaProperties)lstSensors.Items[i].Tag;

                            string targetMACAddr = sensorProperties.FindItem("MACAddress");
                            string targetReaderName = sensorProperties.FindItem("ReaderName");
                            // The Connected property counts as set only when it is "Y" in either
                            // case. Any other value leaves targetConnected false.
                            bool targetConnected = sensorProperties.FindItem("Connected").ToUpper() == "Y";

                            // See if this program already holds an open connection to it.
                            bool targetPreConnected = false;
                            // A reader flagged as connected is treated as connected by this
                            // program only if some readerCollection entry has the same MAC address
                            // and its reader reports isConnected.
                            if (targetConnected)
                            {
                                for (int j = 0; j < readerCollection.Length; j++)
                                {
                                    if ((readerCollection[j].MACAddress == targetMACAddr) &&
                                        (readerCollection[j].reader.isConnected()) )
                                    {
                                        targetPreConnected = true;
                                        break;
                                    }
                                }
                            }

                            // See if another independent application is already communicating with reader.
                            if ( targetConnected && !targetPreConnected)
                            {
                                // When the reader says it is connected but no entry here holds
                                // that connection, the click ends with a beep and a message. The
                                // list selection, the name fields and the view stay unchanged.
                                SystemSounds.Beep.Play();
                                messageResult.Clear();
                                messageResult.AppendText(String.Format("Cannot connect to reader \"{0}\".", targetReaderName) + Environment.NewLine);
                                messageResult.AppendText("  Reader is already connected to another program.");
                                return;
                            }

                            // Select reader's list item.
                            lstSensors.Items[i].Selected = true;
                            // Select moves focus to the list view, so the newly selected item
                            // shows as highlighted.
                            lstSensors.Select();
                            txtReaderName.Text = targetReaderName;
                            gbxEpicConfiguration.Text = "EPIC Configuration for \"" + targetReaderName + "\"";
                            lblSensorReaderName.Text = targetReaderName;

                            // Display fields used by specified reader.
                            currentView.SetModuleDependentFieldVisibility(sensorProperties.GetModuleType(), sensorProperties.FindItem("ReaderVersion"));
                            currentView.SetModelDependentFieldVisibility(sensorProperties);
                            Update();

                            // The left button loads the reader's setup. Every other button opens
                            // the item menu instead, with Add disabled and the per-reader actions
                            // enabled.
                            if (e.Button == MouseButtons.Left)
                            {
                                // Update app's states for reader.
                                ReadSensorSetup();

                                string operationMode = sensorProperties.FindItem("OpMode");
                                // ReadSensorSetup has already written its UPD notice. Here the
                                // user is also offered the firmware update. OK switches to the
                                // Updates tab, repaints it, and calls btnUpdateAll_Click with null
                                // sender and arguments.
                                if (operationMode == "UPD")
                                {
                                    DialogResult rc = MessageBox.Show(this, "Reader is in application update mode. The main application firmware needs to be updated before being able to use reader. Would you like to start the application firmware update process?", "Application Update Needed", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                    if (rc == DialogResult.OK)
                                    {
                                        // The user can upgrade a M7E running BLU / UPD to APP via the "Updates" tab.

                                        // go to the Updates tab
                                        tabctlConfigurationPages.SelectedTab = tpgUpdatesNew;
                                        tabctlConfigurationPages.Update();
                                        // Update the reader    
                                        btnUpdateAll_Click(null, null);

                                    }
                                    // Returning here also leaves the item loop, just as the break
                                    // below does.
                                    return;
                                }
                            }
                            else
                            {
                                mniAddReader.Enabled = false;
                                mniEditReaderIPAddress.Enabled = true;
                                mniCloseReaderConnection.Enabled = true;
                                mniShowHeartbeatProperties.Enabled = true;
                                mniRemoveReader.Enabled = true;
                                mnuReaderPopup.Show(lstSensors, e.Location.X, e.Location.Y);
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the left-click path for an item whose box is checked while it is not selected.
        /// Unchecking an item, or checking one that is already selected, does nothing here.
        /// </summary>
        [UI_Only]
        private void lstSensors_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            ListViewItem lvi = e.Item;
            if (lvi.Checked == true)
            {
                // Was selected by check box instead of clicking.
                if (lvi.Selected == false)
                {
                    // Get the sensor tag's associated data.
                    JalraLiaProperties sensorProperties = (JalraLiaProperties)lvi.Tag;
                    string targetReaderName = sensorProperties.FindItem("ReaderName");

                    // Select reader's list item.
                    lvi.Selected = true;
                    lstSensors.Select();
                    txtReaderName.Text = targetReaderName;
                    gbxEpicConfiguration.Text = "EPIC Configuration for \""+targetReaderName+"\"";
                    lblSensorReaderName.Text = targetReaderName;

                    // Display fields used by specified reader.
                    currentView.SetModuleDependentFieldVisibility(sensorProperties.GetModuleType(), sensorProperties.FindItem("ReaderVersion"));
                    currentView.SetModelDependentFieldVisibility(sensorProperties);

                    // Update app's states for reader.
                    ReadSensorSetup();

                    string operationMode = sensorProperties.FindItem("OpMode");
                    // Same UPD handling as a left-click. On OK the user is taken to the Updates
                    // tab and btnUpdateAll_Click starts the update.
                    if (operationMode == "UPD")
                    {
                        DialogResult rc = MessageBox.Show(this, "Reader is in application update mode. The main application firmware needs to be updated before being able to use reader. Would you like to start the application firmware update process?", "Application Update Needed", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
                        if (rc == DialogResult.OK)
                        {
                            // go to the Updates tab
                            tabctlConfigurationPages.SelectedTab = tpgUpdatesNew;
                            tabctlConfigurationPages.Update();
                            // Update the reader    
                            btnUpdateAll_Click(null, null);

                        }
                    }

                }
            }
        }
        #endregion Reader Discovery handling


        /// <summary>
        /// Starts loading the selected reader's configuration. The form is cleared first, so if any
        /// step returns early the fields stay empty rather than stale. The method only sends a
        /// connectivity check. The queries themselves run later in whichever handler is subscribed
        /// to ConnectivityCheckReply.
        /// </summary>
        private void ReadSensorSetup()
        {
            ClearAllFormFields(null, null);

            // If SetupCommunications returns false, nothing more is attempted and the form stays
            // cleared.
            if (SetupCommunications(false) == false) return;

            // Check to see if reader is in BLU mode.  If so, don't bother
            // trying to access it normally.
            JalraLiaProperties sensorProperties = (JalraLiaProperties)lstSensors.SelectedItems[0].Tag;
            string operationMode = sensorProperties.FindItem("OpMode");
            if (operationMode == "UPD")
            {
                // The reader is not queried in update or bootloader mode, so the bootloader port
                // box shows DEFAULT_FIRMWARE_UPDATER_PORT instead of a value read from the reader.
                txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                messageResult.AppendText("*************************************************************" + Environment.NewLine);
                messageResult.AppendText("You must reload the application firmware for this" + Environment.NewLine);
                messageResult.AppendText("reader before you will can change its settings." + Environment.NewLine);
                messageResult.AppendText("*************************************************************");
                return;
            }
            if (operationMode == "BLU")
            {
                txtBLPortNumber.Text = DEFAULT_FIRMWARE_UPDATER_PORT.ToString();
                messageResult.AppendText("This reader is in bootloader update mode. Reboot or restart bootloader updater.");
                return;
            }
            if (operationMode == "AUT")
            { 
                // AUT mode passes the current activeReaderIndex, so the assignment inside
                // ReadAutostartSensorSetup leaves it unchanged on this path.
                ReadAutostartSensorSetup(activeReaderIndex);
                return; 
            }

            messageResult.AppendText(String.Format("Reading Sensor Setup for {0}", gIPAddress) + Environment.NewLine);

            // Display reader ids to flag this reader as supported or not.
            AsyncReader checkedReader = ActiveReader;
            // Removing a delegate that is not subscribed is a no-op. After these three lines,
            // exactly one CheckReaderConnectivityHandler is subscribed and the autostart handler
            // is not, so repeated clicks never stack handlers or repeat the query burst.
            checkedReader.ConnectivityCheckReply -= this.CheckReaderConnectivityHandler;
            checkedReader.ConnectivityCheckReply -= this.AutostartConnectivityCheckHandler;
            checkedReader.ConnectivityCheckReply += this.CheckReaderConnectivityHandler;
            // The method returns without waiting. Everything that fills the form starts in
            // CheckReaderConnectivityHandler when the reply arrives.
            checkedReader.CheckSensorConnection();
        }

        /// <summary>
        /// Ignores its status, connected and caller arguments and works on whatever ActiveReader is
        /// when it runs. Queries go out in a fixed order: ids, IPv4, heartbeat, local IP and
        /// locator; then the module and radio queries unless update-only mode is checked; then
        /// accessories, the bootloader port and the error list. UI writes go through Invoke, which
        /// blocks until the delegate has run on the UI thread.
        /// </summary>
        [Helper]
        private void CheckReaderConnectivityHandler(RFID.Reader.RFIDStatus status, bool connected, string caller)
        {
            // Tie in to the reader of interest and eliminate multi-check messages.
            AsyncReader reader = ActiveReader;

            // Only the M7E module type prints this banner here. The autostart handler prints it
            // for M6E Nano too.
            if (reader.modType == RFID.Reader.MODULE_TYPE.MERC_M7E)
                this.Invoke((Action)delegate { DisplayUserMessage("M-Powered"); });

            // Most common things are devType, version and serial number.
            reader.GetReaderIds();

            // For the M6E Nano the wait cursor turns on before the IPv4 query. DisplayIPv4Settings
            // turns it off when the IPv4 reply is shown.
            if (ActiveReader.modType == RFID.Reader.MODULE_TYPE.MERC_M6E_NANO) this.Invoke((Action)delegate { Application.UseWaitCursor = true; });
            reader.GetIPv4Settings();
            reader.GetHeartbeatSettings();
            // GetLocalIpAddress is called inside the delegate, so it runs on the UI thread while
            // this handler waits for Invoke to return.
            this.Invoke((Action)delegate { lblLocalIpAddress.Text = reader.reader.GetLocalIpAddress(); });
            reader.GetLocatorSignalState();

            // Update radio and module properties, but only when not in update-only mode..
            if (!chkUpdateFirmwareOnly.Checked)
            {
                // This block skips the radio and module queries when only firmware updates are
                // wanted.
                reader.GetReaderName();
                reader.GetBuildVersion();
                reader.GetReaderType();
                reader.GetModuleIds();

                // Inventory filter, GPS and IMU queries are sent only for the M6E Nano module
                // type.
                if (reader.modType == RFID.Reader.MODULE_TYPE.MERC_M6E_NANO)
                {
                    reader.GetInventoryFilter();
                    reader.GetGPSInfo();
                    reader.GetGPSConfiguration();
                    // IMU queries go out only when buildNumber.CompareTo places it at or after
                    // IMU_INITIAL_BUILD_NUMBER. _gbReportError is cleared just before they are
                    // sent.
                    if (reader.buildNumber.CompareTo(IMU_INITIAL_BUILD_NUMBER) >= 0)
                    {
                        _gbReportError = false;
                        reader.GetIMUConfiguration();
                        reader.GetIMUInfo();
                    }
                }

                reader.GetPowerSettings();
                reader.GetAntennaConnections();
                reader.GetModuleTemperature();
                reader.GetReadGapTimes();
                reader.GetAntennaReadSequence();
                reader.GetTemperatureNotificationSettings();
                reader.GetGen2Parameters();
                reader.GetRFMode();
                reader.GetSearchMode();
                reader.GetHoppingTable();
                // Invoke blocks until the region combo box has been rebuilt for this module type,
                // so the list is filled before the region query is sent.
                this.Invoke((Action)delegate { SetupRegionComboBox(reader.modType); });
                reader.GetRegionSetting();

                // The simulator skips the Expresso, SJC, frequency hop time, select and EPIC
                // queries. Real modules get the Expresso and EPIC queries only when their support
                // checks pass.
                if (reader.modType != RFID.Reader.MODULE_TYPE.SIMULATOR)
                {
                    // Determine application version running: the DRM query goes out when the
                    // module id reply is shown (DisplayModuleIds).

                    if (HasDirectExpressoModeSupport(reader))
                        reader.GetExpressoModeParameters();

                    reader.GetSjcSetup();
                    reader.GetFrequencyHopTime();
                    reader.GetSelectParameters();

                    if (hasEpicSupport(reader))
                        reader.GetEpicStatus();
                }
            }
            else
            {
                // In update-only mode just this notice is shown. The accessory, bootloader port
                // and error queries below still run.
                this.Invoke((Action)delegate { DisplayUserMessage("UPDATE ONLY MODE: Skipping module query calls."); });
            }

            // Accessories.
            reader.GetGPIOSetup();
            reader.Get24VStatus();

            // Only the simulator is asked for its PoE setup. Every other module type goes through
            // the form's GetAutoSensSettings instead.
            if (reader.modType == RFID.Reader.MODULE_TYPE.SIMULATOR)
                reader.GetPOESetup();
            else
                GetAutoSensSettings();

            // The bootloader port and the error list come last; their replies fill the bootloader
            // port box and version label, and the error count box.
            reader.GetBootloaderPortNumber();
            reader.GetErrorList();
        }

        /// <summary>
        /// Reports a communication failure through Invoke. It does not reopen the connection; the
        /// user has to click the reader again to retry.
        /// </summary>
        [Helper]
        private void ConnectivityExceptionHandler(System.Exception ex, string caller)
        {
            this.Invoke((Action)delegate
            {
                DisplayUserMessage("Reader IDs: " + ex.Message);
                DisplayUserMessage("Reader communications reset while getting Reader IDs.");
                DisplayUserMessage("    Click on the reader again to reconnect.");
            });
        }

        public void ReadAutostartSensorSetup(int autostartIndex)
        {
            // activeReaderIndex is shared state. AutostartConnectivityCheckHandler reads it again
            // when the reply arrives, so it must still point at this reader by then. The value
            // must be a valid index into readerCollection.
            activeReaderIndex = autostartIndex;

            // Display reader ids to flag this reader as supported or not.
            AsyncReader autostartReader = readerCollection[activeReaderIndex];
            // Same handler swap as in ReadSensorSetup, in reverse. After these lines only the
            // autostart handler is subscribed, once.
            autostartReader.ConnectivityCheckReply -= this.CheckReaderConnectivityHandler;
            autostartReader.ConnectivityCheckReply -= this.AutostartConnectivityCheckHandler;
            autostartReader.ConnectivityCheckReply += this.AutostartConnectivityCheckHandler;
            // The IP box is filled from the collection entry, since no IPv4 query is sent on this
            // path.
            tsIPValue.Text = autostartReader.ipAddress;
            autostartReader.CheckSensorConnection();
        }

        /// <summary>
        /// For a reader running AutoSens, this sends only GetReaderIds. None of the settings
        /// queries are issued, so the settings fields stay as they were.
        /// </summary>
        [Helper]
        private void AutostartConnectivityCheckHandler(RFID.Reader.RFIDStatus status, bool connected, string caller)
        {
            // Tie in to the reader of interest and eliminate multi-check messages.
            AsyncReader reader = readerCollection[activeReaderIndex];

            // The AutoSens notice is shown only for M7E and M6E Nano modules. Other module types
            // get just the ids query.
            if (reader.modType == RFID.Reader.MODULE_TYPE.MERC_M7E || reader.modType == RFID.Reader.MODULE_TYPE.MERC_M6E_NANO)
            {
                this.Invoke((Action)delegate
                {
                    DisplayUserMessage("M-Powered.");
                    DisplayUserMessage("AutoSens is running.");
                    DisplayUserMessage("You will need to stop AutoSens before you will be able to change reader settings.");
                });
            }

            // Most common things are devType, version and serial number.
            reader.GetReaderIds();
        }

        /// <summary>
        /// Combo position 0 clears the filter. Any other position becomes the memory bank id. The
        /// mask is built from txtFilterMask1, txtFilterMask2 and so on, each holding up to four hex
        /// digits. Example: a length of 20 bits gives byteLength 3 and wordPairLength 2. "ABCD"
        /// fills bytes AB and CD, and "E" pads to E000, giving byte E0; its low byte is dropped
        /// because index 3 is not below 3.
        /// </summary>
        private void btnApplyInventoryFilter_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;

            txtEngineeringMessages.Clear();
            if (cbxFilterMaskBank.SelectedIndex == 0)
            {
                ActiveReader.ClearInventoryFilter();
            }
            else
            {
                RFID.Reader.TagFilter filterDef = new RFID.Reader.TagFilter();
                try
                {
                    // The bank id is the combo box position itself, so the item order in
                    // cbxFilterMaskBank must match the reader's bank numbering.
                    filterDef.memoryBankId = (byte)(cbxFilterMaskBank.SelectedIndex);
                    filterDef.offsetFromStartOfMemoryBankInBits = Convert.ToUInt16(txtFilterStartAddress.Text);
                    filterDef.lengthOfFilterInBits = Convert.ToUInt16(txtFilterMaskLength.Text);
                    // lengthOfFilterInBits is promoted to int before adding, so a length of 65535
                    // does not wrap. The integer divisions round up to whole bytes and whole
                    // 16-bit groups.
                    uint byteLength = (uint)((filterDef.lengthOfFilterInBits + 7) / 8);
                    uint wordPairLength = (uint)((filterDef.lengthOfFilterInBits + 15) / 16);

                    filterDef.dataBits = new byte[byteLength];
                    for (int iGrpIdx = 0; iGrpIdx < wordPairLength; iGrpIdx++)
                    {
                        // Controls.Find searches child controls recursively. If no box with that
                        // name exists, indexing [0] throws, and the catch below reports it.
                        TextBox tbx = (TextBox)this.Controls.Find("txtFilterMask" + (iGrpIdx + 1).ToString(), true)[0];
                        // The text is padded on the right with zeros to four hex digits, so "E" is
                        // read as 0xE000, not 0x000E. Text longer than four characters makes
                        // Substring throw, and the catch below reports it.
                        ushort grp = Convert.ToUInt16(tbx.Text + "0000".Substring(0, 4 - tbx.Text.Length), 16);
                        filterDef.dataBits[(iGrpIdx * 2) + 0] = (byte)((grp >> 8) & 0xFF);
                        if (((iGrpIdx * 2) + 1) < byteLength)
                            filterDef.dataBits[(iGrpIdx * 2) + 1] = (byte)((grp >> 0) & 0xFF);
                    }
                }
                catch (Exception eX)
                {
                    // A parse or lookup failure ends the click here with an engineering message,
                    // before anything is sent to the reader.
                    DisplayEngineeringMessage("Set Inventory Filter exception: " + eX.Message);
                    return;
                }

                // The filter is read back right after it is set, so its displayed state comes from
                // the reader's reply.
                ActiveReader.SetInventoryFilter(filterDef);
                ActiveReader.GetInventoryFilter();
            }
        }

        private void btnStartAutoSens_Click(object sender, EventArgs e)
        {
            // Starts the AutoSens program on ActiveReader once SetupCommunications succeeds.
            if (!SetupCommunications(false)) return;
            ActiveReader.StartAutoSensProgram();
        }

        private void btnStopAutomode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            // The notice, the stop command and the state change to USER_ISSUED_STOP all happen
            // while stopLock is held, so any code that also locks stopLock sees them together.
            lock (stopLock)
            {
                this.Invoke((Action)delegate
                {
                    txtNotifications.AppendText("  Tag Read Stopping ..." + Environment.NewLine + Environment.NewLine);
                });

                // The combo box position, not its text, is sent as the pause interval byte.
                int iPauseInterval = cbxAutoSensPauseInterval.SelectedIndex;
                ActiveReader.StopContinuousRead((byte)iPauseInterval);
                continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
            }

            // ContinuousReadStopped runs after the lock is released, and the reader's input buffer
            // is cleared after that.
            ContinuousReadStopped();
            readerCollection[activeReaderIndex].ClearInputBuffer();
        }


        /// <summary>
        /// Fills readerSequence with the readerCollection indices of the checked items, in list
        /// order, and sets -1 in every other slot. The search starts at collection index 1, so
        /// entry 0 is never chosen. Example: if item B matches entry 3 and item C matches entry 1,
        /// and both are checked, the sequence becomes 3, 1, -1, ... and the method returns true.
        /// </summary>
        public bool GetReaderSequence()
        {
            int Index = -1;

            // Clear the Sequence.
            for (int i = 0; i < readerSequence.Length; i++)
            {
                readerSequence[i] = -1;
            }

            for (int i = 0; i < lstSensors.Items.Count; i++)
            {
                ListViewItem lvi = lstSensors.Items[i];
                if (lvi.Checked == true)
                {
                    JalraLiaProperties sensorProperties = (JalraLiaProperties)lvi.Tag;
                    string checkedMAC = sensorProperties.FindItem("MACAddress");
                    // A checked item whose MAC address matches no collection entry is skipped
                    // without using a slot.
                    for (int j = 1; j < readerCollection.Length; ++j)
                    {
                        if (readerCollection[j].MACAddress == checkedMAC)
                        {
                            Index++;
                            readerSequence[Index] = (byte)j;
                            break;
                        }
                    }
                }
            }

            // This fall back, if no sensors were checked, enables the user to do a inventory
            // only on highlighted sensor without having to check it.
            if (Index == -1)
            {
                // With nothing checked, the single selected item is used. When nothing is selected
                // either, every slot stays -1.
                if (lstSensors.SelectedItems.Count > 0)
                {
                    JalraLiaProperties sensorProperties = (JalraLiaProperties)lstSensors.SelectedItems[0].Tag;
                    string checkedMAC = sensorProperties.FindItem("MACAddress");
                    for (int j = 1; j < readerCollection.Length; ++j)
                    {
                        if (readerCollection[j].MACAddress == checkedMAC)
                        {
                            Index++;
                            readerSequence[Index] = (byte)j;
                            break;
                        }
                    }
                }
            }
            // Returns true when at least one slot was filled.
            return (Index > -1);
        }

      
        #region Set Connection(Ethernet and Heartbeat) properties functions
        /// <summary>
        /// Checks the address, netmask, gateway, DNS server and port in that order, and stops at
        /// the first one that fails. The port is parsed as UInt16, so 65535 is the upper limit by
        /// type and only the lower bound of 1024 is tested. Once all checks pass, the settings are
        /// sent and then read back.
        /// </summary>
        private void btnSetIpv4Info_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;

            AsyncRFIDReader.IPv4Settings ipv4Settings = new AsyncRFIDReader.IPv4Settings();
            ipv4Settings.usingDHCP = (radAutomaticIP.Checked);

            messageResult.Clear();
            DisplayUserMessage(String.Format("Updating IPv4 on {0} to {1}", gIPAddress, txtIPv4Address.Text));
            // The out arguments write straight into the fields of the IPv4Settings value that is
            // sent below.
            if (!IPAddress.TryParse(txtIPv4Address.Text, out ipv4Settings.IPv4Address))
            {
                DisplayUserMessage("  The IP Address is not valid.");
                DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }
            if (!IPAddress.TryParse(txtNetmask.Text, out ipv4Settings.ipv4Netmask))
            {
                DisplayUserMessage("  The Netmask is not valid.");
                DisplayUserMessage("  The Netmask must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }
            if (!IPAddress.TryParse(txtGateway.Text, out ipv4Settings.ipv4Gateway))
            {
                DisplayUserMessage("  The Gateway IP Address is not valid.");
                DisplayUserMessage("  The Gateway IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }
            if (!IPAddress.TryParse(txtDNSServer.Text, out ipv4Settings.ipv4DnsServer))
            {
                DisplayUserMessage("  The DNS Server IP Address is not valid.");
                DisplayUserMessage("  The DNS Server IP Address must adhere to standard IPv4 dotted notation.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }
            if (!UInt16.TryParse(txtSensorPort.Text, out ipv4Settings.sensorPort) || (ipv4Settings.sensorPort < 1024))
            {
                DisplayUserMessage("  The communication port number is not valid.");
                DisplayUserMessage("  The communication port number must be between 1024 and 65535.");
                DisplayUserMessage("Setting IPv4 info failed.");
                return;
            }

            ActiveReader.SetIPv4Settings(ipv4Settings);
            // For the M6E Nano the wait cursor stays on until DisplayIPv4Settings shows the
            // read-back reply.
            if (ActiveReader.modType == RFID.Reader.MODULE_TYPE.MERC_M6E_NANO) Application.UseWaitCursor = true;
            // The fields are emptied before the read-back, so they stay blank until the reader's
            // reply is written into them.
            ClearIPv4Settings();
            ActiveReader.GetIPv4Settings();
        }

        [Helper]
        private void ClearIPv4Settings()
        {
            txtIPv4Address.Text = "";
            txtNetmask.Text = "";
            txtGateway.Text = "";
            txtDNSServer.Text = "";
            txtSensorPort.Text = "";
        }

        /// <summary>
        /// Writes each address as its first four bytes in dotted form and copies the reader's IP
        /// into the status strip. It picks the DHCP or static radio button and always turns off the
        /// wait cursor that the M6E Nano paths turned on.
        /// </summary>
        [Helper]
        private void DisplayIPv4Settings(RFID.Reader.RFIDStatus status, AsyncRFIDReader.IPv4Settings ipv4Settings, string caller)
        {
            this.Invoke((Action)delegate
            {
                byte[] IPv4Address = ipv4Settings.IPv4Address.GetAddressBytes();
                txtIPv4Address.Text = String.Format("{0}.{1}.{2}.{3}", IPv4Address[0], IPv4Address[1], IPv4Address[2], IPv4Address[3]);
                tsIPValue.Text = txtIPv4Address.Text;

                byte[] ipv4Netmask = ipv4Settings.ipv4Netmask.GetAddressBytes();
                txtNetmask.Text = String.Format("{0}.{1}.{2}.{3}", ipv4Netmask[0], ipv4Netmask[1], ipv4Netmask[2], ipv4Netmask[3]);
                byte[] ipv4Gateway = ipv4Settings.ipv4Gateway.GetAddressBytes();
                txtGateway.Text = String.Format("{0}.{1}.{2}.{3}", ipv4Gateway[0], ipv4Gateway[1], ipv4Gateway[2], ipv4Gateway[3]);
                byte[] ipv4DnsServer = ipv4Settings.ipv4DnsServer.GetAddressBytes();
                txtDNSServer.Text = String.Format("{0}.{1}.{2}.{3}", ipv4DnsServer[0], ipv4DnsServer[1], ipv4DnsServer[2], ipv4DnsServer[3]);
                if (ipv4Settings.usingDHCP) radAutomaticIP.Checked = true; else radStaticIP.Checked = true;

                txtSensorPort.Text = ipv4Settings.sensorPort.ToString();

                Application.UseWaitCursor = false;
            });
        }

        /// <summary>
        /// Validates the heartbeat target address, port, interval and count in that order, stopping
        /// at the first failure, then sends the settings and reads them back. The count's failure
        /// messages are written straight to messageResult instead of going through
        /// DisplayUserMessage.
        /// </summary>
        private void btnSetHeartbeatInfo_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;

            messageResult.Clear();
            DisplayUserMessage(String.Format("Setting heartbeat info for {0}", gIPAddress));
            AsyncRFIDReader.HeartbeatSettings heartbeatSettings = new AsyncRFIDReader.HeartbeatSettings();
            if (!IPAddress.TryParse(txtHBIP.Text, out heartbeatSettings.ipAddress))
            {
                DisplayUserMessage("The heartbeat IP Address was not a valid value.");
                DisplayUserMessage("  The heartbeat IP Address must adhere to the standard dotted notation.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }
            // The port parses as UInt32 here, so both bounds, 1024 and 65535, are checked.
            if (!UInt32.TryParse(txtHBPortNumber.Text, out heartbeatSettings.portNumber) || (heartbeatSettings.portNumber < 1024) || (heartbeatSettings.portNumber > 65535))
            {
                DisplayUserMessage("  The heartbeat port number was not a valid value.");
                DisplayUserMessage("  The heartbeat port number must be between 1024 and 65535.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }
            // The interval must parse as an unsigned number greater than 0.
            if (!UInt32.TryParse(txtHBInterval.Text, out heartbeatSettings.interval) || (heartbeatSettings.interval == 0))
            {
                DisplayUserMessage("  The heartbeat interval was not a valid value.");
                DisplayUserMessage("  The heartbeat interval must a number greater than 0.");
                DisplayUserMessage("Setting heartbeat info failed.");
                return;
            }
            if (!Int32.TryParse(txtHeartbeatCount.Text, out heartbeatSettings.hbCount))
            {
                messageResult.AppendText("  The heartbeat count was not a valid value." + Environment.NewLine);
                messageResult.AppendText("  The heartbeat count must a number greater than 0." + Environment.NewLine);
                messageResult.AppendText("Setting heartbeat info failed." + Environment.NewLine);
                return;
            }

            // The settings are read back right away, so the heartbeat fields show what the reader
            // now reports.
            ActiveReader.SetHeartbeatSettings(heartbeatSettings);
            ActiveReader.GetHeartbeatSettings();
        }

        /// <summary>
        /// Fills the four heartbeat fields from the reader's reply. The address is shown as its
        /// first four bytes.
        /// </summary>
        [Helper]
        private void DisplayHeartbeatSettings(RFID.Reader.RFIDStatus status, AsyncRFIDReader.HeartbeatSettings hbSettings, string caller)
        {
            this.Invoke((Action)delegate
            {
                byte[] HBAddr = hbSettings.ipAddress.GetAddressBytes();
                txtHBIP.Text = String.Format("{0}.{1}.{2}.{3}", HBAddr[0], HBAddr[1], HBAddr[2], HBAddr[3]);
                txtHBPortNumber.Text = hbSettings.portNumber.ToString();
                txtHBInterval.Text = hbSettings.interval.ToString();
                txtHeartbeatCount.Text = hbSettings.hbCount.ToString();
            });
        }

        /// <summary>
        /// The enable flag and the trimmed server text are sent as they are, with no further
        /// checks, then read back.
        /// </summary>
        private void btnSetSntpInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            messageResult.Clear();
            DisplayUserMessage(String.Format("Setting SNTP info for {0}", gIPAddress));
            AsyncRFIDReader.SntpSettings confSntpSettings = new AsyncRFIDReader.SntpSettings();

            confSntpSettings.sntpEnabled = chkSntpEnabled.Checked;
            confSntpSettings.sntpServer = txtSntpServer.Text.Trim();

            ActiveReader.SetSntpSettings(confSntpSettings);
            ActiveReader.GetSntpSettings();
        }

        /// <summary>
        /// Shows the reader's reported SNTP enable flag and server text.
        /// </summary>
        private void DisplaySntpSettings(RFID.Reader.RFIDStatus status, AsyncRFIDReader.SntpSettings sntpSettings, string caller)
        {
            this.Invoke((Action)delegate
            {
                chkSntpEnabled.Checked = sntpSettings.sntpEnabled;
                txtSntpServer.Text = sntpSettings.sntpServer;
            });
        }

        private void btnToggleLocatorSignal_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;
            messageResult.Clear();

            // Toggle signal.
            bool toggledState = btnToggleLocatorSignal.Text == "Turn Locator On";
            // The desired state comes from the button's caption: "Turn Locator On" requests on,
            // and any other caption requests off. The read-back reply resets the caption through
            // DisplayLocatorSignalState, keeping the caption in step with the reader.
            readerCollection[activeReaderIndex].SetLocatorSignalState(toggledState);
            readerCollection[activeReaderIndex].GetLocatorSignalState();
        }

        /// <summary>
        /// Shows On or Off from the reader's reply and sets the button caption to the opposite
        /// action, which the toggle click then reads.
        /// </summary>
        [Helper]
        private void DisplayLocatorSignalState(RFID.Reader.RFIDStatus status, bool locatorState, string caller)
        {
            this.Invoke((Action)delegate
            {
                txtLocatorSignalStatus.Text = locatorState ? "On" : "Off";
                if (txtLocatorSignalStatus.Text == "Off")
                    btnToggleLocatorSignal.Text = "Turn Locator On";
                else
                    btnToggleLocatorSignal.Text = "Turn Locator Off";
            });
        }

        private void btnGetBLPortNumber_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;

            messageResult.Clear();
            messageResult.AppendText(String.Format("Getting Bootloader Port Info using {0}", gIPAddress) + Environment.NewLine);

            // The reply fills the port box and version label through DisplayBootloaderPortNumber.
            readerCollection[activeReaderIndex].GetBootloaderPortNumber();
        }

        [Helper]
        private void DisplayBootloaderPortNumber(RFID.Reader.RFIDStatus status, AsyncRFIDReader.BootloaderInfo blInfo, string caller) => 
            this.Invoke((Action)delegate
            {
                // A major version of 0 is shown as "V?.?". Otherwise, for example, major 2 and
                // minor 5 show as "V2.5".
                txtBLPortNumber.Text = blInfo.portNumber.ToString();
                if (blInfo.major == 0)
                    lblBLVersionNumber.Text = "V?.?";
                else
                    lblBLVersionNumber.Text = String.Format("V{0}.{1}", blInfo.major, blInfo.minor);
            });

        private void btnSetBLPortNumber_Click(object sender, EventArgs e)
        {
            ushort portNumber;
            // ushort.TryParse already limits the value to 0..65535. The check runs before
            // SetupCommunications, so bad input shows a message box and never touches the
            // connection.
            if (!(ushort.TryParse(txtBLPortNumber.Text, out portNumber) && (portNumber >= 0) && (portNumber <= 65535)))
            {
                MessageBox.Show("Please input an integer between 0 to 65535 only.");
                return;
            }

            if (SetupCommunications(false) == false) return;

            messageResult.Clear();
            // The new port is not read back afterwards, so the port box keeps the typed value.
            readerCollection[activeReaderIndex].SetBootloaderPortNumber(portNumber);
        }

        private void btnShowErrors_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;
            messageResult.Clear();

            // The reply is listed through DisplayErrorList.
            readerCollection[activeReaderIndex].GetErrorList();
        }

        [Helper]
        private void DisplayErrorList(RFID.Reader.RFIDStatus status, AsyncRFIDReader.ErrorList errorList, string caller) =>
            this.Invoke((Action)delegate
            {
                // Prints errorCount entries from errors, so errors must hold at least that many
                // items. A count of zero prints "No errors logged." In both cases the count goes
                // into txtErrorCount.
                if (errorList.errorCount != 0)
                {
                    for (int i = 0; i < errorList.errorCount; i++)
                    {
                        DisplayUserMessage(errorList.errors[i].ToString());
                    }
                }
                else
                {
                    DisplayUserMessage("No errors logged.");
                }
                txtErrorCount.Text = errorList.errorCount.ToString();
            });

        private void btnClearErrorList_Click(object sender, EventArgs e)
        {
            if (SetupCommunications(false) == false) return;
            messageResult.Clear();

            // No read-back follows the clear, so txtErrorCount keeps its old value until the error
            // list is fetched again.
            readerCollection[activeReaderIndex].ClearErrorList();
        }

        [FunctionGroup("Helper functions for displaying reader/module ids")]
        [Helper]
        private void DisplayReaderIds(RFID.Reader.RFIDStatus status, String[] jalraLiaIds, String caller) =>
            DoInvokedUpdate<string[]>((string[] x) =>
            {
                // Only element 2 of the id array is used, shown as the serial number in both the
                // status strip and the label. The array therefore needs at least three entries.
                tsJalraLiaSerialNumber.Text = x[2];
                lblSerialNumber.Text = x[2];
            }, jalraLiaIds);
        #endregion Set Connection(Ethernet and Heartbeat) properties functions
    }
}
