/*
 * Turns engineering-page input into reader commands and shows the replies on the form, and starts
 * or stops continuous reads. Most button handlers check communications with SetupCommunications,
 * parse text boxes and numeric controls into bytes or numbers, and call a method on the active
 * reader. The reply arrives later through a Display or Update callback, which hands its value to
 * DoInvokedUpdate to update the form. Raw MTI commands all share the GetMtiRegisterContentsReply
 * event, so each command briefly swaps in its own reply handler and then restores
 * DisplayMtiRegisterContents. Continuous reading moves shared state (continuousReadState,
 * readerDwellTimer, readClocksStarted under clockLock, selectPhase) through one of three mode
 * handlers chosen by radio button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RFID;
using RFID.Reader;
using AsyncRFIDReader;
using RFID.RFIDEngineeringReader;
using rfid_console.Properties;
using System.Threading;


namespace rfid_console
{
    public partial class JalraLia: Form
    {
        /// <summary>
        /// Looks up readerCollection[activeReaderIndex] on every access, so all handlers below
        /// follow any change of activeReaderIndex.
        /// </summary>
        private AsyncReader ActiveReader { get { return readerCollection[activeReaderIndex]; } }
    
        private void btnReadMtiRegister_Click(object sender, EventArgs e)
        {
            // Every handler calls this first and does nothing if it returns false, so no command
            // is sent without a working connection.
            if (!SetupCommunications(false)) return;

            byte commandCode = 0;
            // HexNumber takes plain hex digits with surrounding white space but no "0x" prefix,
            // and values above FF fail. So "8A" parses, while "0x8A" and "1FF" are rejected.
            bool parsedOK = byte.TryParse(txtMtiCommandCode.Text,
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out commandCode);

            if (!parsedOK)
            {
                DisplayEngineeringMessage("Improperly formatted command code. Please enter a hex byte");
                return;
            }
            
            // get the items, segments separated by a dash
            string[] addressPieces = txtItemIndex.Text.Trim().Split('-');
            // One address byte per dash-separated piece. "10--2A" gives {0x10, 0x00, 0x2A}, and an
            // empty box gives the single byte {0x00}.
            byte[] addresses = new byte[addressPieces.Length];

            // convert the segments to the proper byte format
            for (int i = 0; i < addressPieces.Length; i++)
            {
                byte regIndex = 0;
                // An empty or blank piece stands for address 0 rather than failing, so a doubled
                // or trailing dash just adds a zero byte.
                if (addressPieces[i].Trim() == "")
                    regIndex = 0;
                else
                {
                    parsedOK = byte.TryParse(addressPieces[i],
                                            NumberStyles.HexNumber,
                                            CultureInfo.InvariantCulture, out regIndex);
                    if (!parsedOK)
                    {
                        DisplayEngineeringMessage(
                            "Item #" + i.ToString() + " was not a valid hex byte. Please enter a hex byte");
                        // A single bad piece discards the whole request, so no partial address
                        // list is ever sent.
                        return; // abandon the process
                    }
                }

                addresses[i] = regIndex;
            }
                

            
            // The reply comes back through GetMtiRegisterContentsReply, which normally points to
            // DisplayMtiRegisterContents.
            ActiveReader.GetMtiRegisterContents(commandCode, addresses);
        }

        /// <summary>
        /// Default reply handler for raw MTI commands. It shows the whole reply as dash-separated
        /// hex, e.g. {0x01, 0xAB} becomes "01-AB".
        /// </summary>
        [Helper]
        private void DisplayMtiRegisterContents(RFIDStatus status, byte[] registerValue, string caller)
        {
            this.DoInvokedUpdate((x) => lblMtiRegisterContents.Text = BitConverter.ToString(x), registerValue);
        }

        private void btnGetFirmwareInfo_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            // The subsystem byte is the combo box position itself, so the item order in
            // cbxSubsystemID must match the subsystem IDs the reader expects.
            byte subSystem = (byte)cbxSubsystemID.SelectedIndex;
            // Position 0 (and -1 when nothing is selected) is refused, so only positions 1 and up
            // are sent as subsystem IDs.
            if (cbxSubsystemID.SelectedIndex < 1)
            {
                DisplayEngineeringMessage("Please select a subsystem for your info request.");
                return;
            }

            string subCommandId = txtSubcommandID.Text.Trim();
            byte subcommand = 0;

            bool parsedOK = byte.TryParse(subCommandId, NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out subcommand);

            if (!parsedOK)
            {
                DisplayEngineeringMessage("Subcommand ID was not a valid hex byte. Please enter a hex byte");
                return;
            }
           
            ActiveReader.GetFirmwareStateInfo(subSystem, subcommand);
        }

        /// <summary>
        /// Shows the firmware state reply as dash-separated hex bytes, with no decoding.
        /// </summary>
        [Helper]
        private void DisplayFirmwareStateInfo(RFIDStatus status, byte[] stateInfo, string caller)
        {
            this.DoInvokedUpdate((x) => lblFirmwareStateInfo.Text = BitConverter.ToString(x), stateInfo);
        }

        private void btnSetRandomDataPulseTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            byte commandCode = 0x84;

            ushort onTime, offTime;
            // UInt16.TryParse rejects negatives, non-digits and anything above 65535, so each time
            // fits the two bytes packed below.
            if (!UInt16.TryParse(txtRandPulseOnTime.Text, out onTime))
            {
                DisplayEngineeringMessage("Pulse on time is not a valid number. (Value must be between 0 and 65535.)");
                return;
            }
            if (!UInt16.TryParse(txtRandPulseOffTime.Text, out offTime))
            {
                DisplayEngineeringMessage("Pulse off time is not a valid number. (Value must be between 0 and 65535.)");
                return;
            }

            // Both times are packed low byte first. An on time of 300 (0x012C) gives data[0]=0x2C,
            // data[1]=0x01.
            byte[] data = new byte[4];
            data[0] = (byte)(onTime & 0xff);
            data[1] = (byte)((onTime >> 8) & 0xff);
            data[2] = (byte)(offTime & 0xff);
            data[3] = (byte)((offTime >> 8) & 0xff);

            // Removing first and then adding keeps exactly one subscription of each handler. While
            // this call runs, a reply raised on the event reaches DisplaySetRegisterResponse
            // instead of the default display, and the default is put back afterwards.
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(commandCode, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;

        }

        /// <summary>
        /// Reads byte 5 of the reply as the command code and byte 6 as its status.
        /// </summary>
        private void DisplaySetRegisterResponse(RFIDStatus status, byte[] registerValue, string caller)
        {
            this.DoInvokedUpdate((x) =>
            {
                // For the four listed command codes, byte 6 equal to zero means success. A reply
                // 5=0x84, 6=0x00 prints "Command 0x84 succeeded". Any other code, such as 0x85
                // from the get-pulse-time button, is shown as raw hex in the register label.
                switch (x[5])
                {
                    case 0x80:
                    case 0x82:
                    case 0x84:
                    case 0x8B:
                        DisplayEngineeringMessage(string.Format("Command 0x{0:X} {1}", x[5], x[6] == 0 ? "succeeded" : "failed"));
                        break;
                    default:
                        lblMtiRegisterContents.Text = BitConverter.ToString(x);
                        break;
                }
            }, registerValue);
        }

        private void btnGetRandomDataPulseTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            byte commandCode = 0x85;
            // The command is sent with no payload bytes.
            byte[] data = new byte[0];

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(commandCode, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;        
        }

        private void btnStopModulation_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            byte commandCode = 0x50;
            byte[] data = new byte[0];

            // Uses the same temporary handler swap as the set commands, but with a reply handler
            // that ignores the reply content.
            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayStopModulationResponse;
            ActiveReader.GetMtiRegisterContents(commandCode, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayStopModulationResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;        
        }

        /// <summary>
        /// Prints a fixed message whatever status or bytes the reply carries.
        /// </summary>
        private void DisplayStopModulationResponse(RFIDStatus status, byte[] registerValue, string caller)
        {
            // just do the standard message
            DisplayEngineeringMessage("Modulation stopped.");
        }

        private void btnSetTestFrequency_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            uint freq = 0;
            // UInt32.TryParse accepts only unsigned whole numbers up to 4294967295. Decimal
            // points, signs and hex are rejected, and the bad text is echoed in the message.
            if(!UInt32.TryParse(txtFrequencyToSet.Text, out freq))
            {
                DisplayEngineeringMessage("The frequency that you specified is not a valid number: '" + txtFrequencyToSet.Text + "'");
                return;
            }

            // The hopping table holds a single entry (numberOfFreqs = 1) with the typed value,
            // sent unchanged.
            HoppingTable ht = new HoppingTable();
            ht.numberOfFreqs = 1;
            ht.frequencies[0] = freq;

            ActiveReader.SetTestFrequency(ht);
        }

        private void btnSetToRegionOpMode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // The same SetTestFrequency call as the test-frequency button, but the table has zero
            // entries instead of one.
            HoppingTable ht = new HoppingTable();
            ht.numberOfFreqs = 0;
            ActiveReader.SetTestFrequency(ht);
        }

        private void btnTransmitRandomData_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // Byte 0 = ‘0’ for continuous and ‘1’ for once
            byte contOrOnce = (byte)(radContinuous.Checked ? 0 : 1);

            // Bytes 1-4 = duration in milliseconds, only used when byte 0 = ‘1’,Range from 0 to 0xFFFFFFFF
            uint duration = 0;
            if (!UInt32.TryParse(txtXmitRandomDataDuration.Text, out duration))
            {
                DisplayEngineeringMessage("The duration you specified is not a valid number: '" + txtXmitRandomDataDuration.Text + "'");
                return;
            }

            // Byte 5 = ‘0’ for internally generated random data and ‘1’ for externally
            //generated random data (Digital Radio Modulator).
            byte internalOrExternal = (byte)(radInternalRandom.Checked ? 0 : 1);

            // Payload layout follows the comments above: byte 0 is the mode, bytes 1-4 the
            // duration low byte first, byte 5 the source. A duration of 1000 (0x3E8) gives bytes
            // 1-4 = E8 03 00 00.
            byte[] data = new byte[6];
            data[0] = contOrOnce;
            data[1] = (byte)(duration & 0xff);
            data[2] = (byte)((duration >> 8) & 0xff);
            data[3] = (byte)((duration >> 16) & 0xff);
            data[4] = (byte)((duration >> 24) & 0xff);
            data[5] = internalOrExternal;

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(0x8B, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;


        }

        private void btnSetPortTestConfiguration_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            // Power is sent in tenths: the decimal value times 10, cut to a whole number, split
            // low byte first. A level of 27.5 gives 275 = 0x0113, so data[1]=0x13 and
            // data[2]=0x01, and 27.56 also becomes 275.
            byte portNumber = (byte)nudPortNum.Value;

            double powerLevel = (double)nudPowerLevel.Value;
            byte[] data = new byte[3];
            data[0] = portNumber;
            data[1] = (byte)((ushort)(powerLevel * 10) & 0xff);
            data[2] = (byte)(((ushort)(powerLevel * 10) >> 8) & 0xff);

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContents(0x80, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplaySetRegisterResponse;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
        }

        private void btnCwOnOff_Click(object sender, EventArgs e)
        {

            if (!SetupCommunications(false)) return;

            txtEngineeringMessages.Clear();
            txtEngineeringMessages.AppendText(
                string.Format("Toggling CW setting for {0}", gIPAddress) + Environment.NewLine);

            byte portNumber = (byte)nudPortNum.Value;
            double powerLevel = (double)nudPowerLevel.Value;

            // Sends the toggle and then asks for the current setting, so the reply to the read
            // shows the state the reader actually holds.
            readerCollection[activeReaderIndex].ToggleContinuousWaveSetting(portNumber, powerLevel);
            readerCollection[activeReaderIndex].GetContinuousWaveSetting();
        }

        private void btnTurnCWOn_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // The payload is empty. The reply goes to DisplayContWaveSetting for the length of the
            // call, so the On/Off buttons follow the result.
            byte commandCode = 0x88;
            byte[] data = new byte[0];

            DisplayEngineeringMessage("Turning CW On ...");

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContents(commandCode, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;    
            
        }


        private void btnTurnCWOff_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
         
            byte commandCode = 0x89;
            byte[] data = new byte[0];

            DisplayEngineeringMessage("Turning CW Off ...");

            ActiveReader.GetMtiRegisterContentsReply -= DisplayMtiRegisterContents;
            ActiveReader.GetMtiRegisterContentsReply += DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContents(commandCode, data);
            ActiveReader.GetMtiRegisterContentsReply -= DisplayContWaveSetting;
            ActiveReader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;    
        }

        [Helper]
        private void DisplayContWaveSetting(RFIDStatus status, byte[] commandReply, string caller)
        {
            this.DoInvokedUpdate((x) =>
            {
                // Status for the 0x88 command is reversed - need to remap to the other setting
                string cwSetting = "Off";
                // For 0x88 a zero status means On. For any other code, e.g. 0x89, a non-zero byte
                // 6 means On, so 0x89 with status 0 reads as Off.
                if (x[5] == 0x88)
                {
                    if (x[6] == 0)
                        cwSetting = "On";
                }
                else
                {
                    if (x[6] != 0)
                        cwSetting = "On";
                }
                // end of inverted conversion

                if (cwSetting == "On")
                {
                    btnTurnCWOn.Enabled = false;
                    btnTurnCWOff.Enabled = true;
                }
                else
                {
                    btnTurnCWOn.Enabled = true;
                    btnTurnCWOff.Enabled = false;
                }
                DisplayEngineeringMessage("CW Setting is " + cwSetting);
            }, commandReply);
        }

        private void tabAdvanced_Enter(object sender, EventArgs e)
        {
            // A saved "suppress" choice skips the warning for good. Otherwise
            // advancedTabOkForSession, which is shared with tpgGen2Settings_Enter, shows it at
            // most once per run after it has been accepted.
            if (Settings.Default.SuppressAdvancedFeaturesWarning)
                return;

            if (advancedTabOkForSession)
                return;

            AdvancedFeaturesWarning aw = new AdvancedFeaturesWarning();
            DialogResult dr = aw.ShowDialog(this);
            // Cancel sends the user back to the Configure tab, so the advanced page cannot be used
            // without accepting.
            if (dr == DialogResult.Cancel)
            {
                tabctlTopLevel.SelectedTab = tpgConfigure;
            }
            else
            {
                advancedTabOkForSession = true;
                // The suppress checkbox is saved only when the dialog is accepted, so cancelling
                // never turns the warning off.
                Settings.Default.SuppressAdvancedFeaturesWarning = aw.chkSuppressWarning.Checked;
                Settings.Default.Save();
            }
        }

        private void tpgGen2Settings_Enter(object sender, EventArgs e)
        {
            if (Settings.Default.SuppressAdvancedFeaturesWarning)
                return;

            if (advancedTabOkForSession)
                return;

            AdvancedFeaturesWarning aw = new AdvancedFeaturesWarning();
            DialogResult dr = aw.ShowDialog(this);
            if (dr == DialogResult.Cancel)
            {
                // The same warning logic as tabAdvanced_Enter. Cancel here returns to the RFID
                // Power page, and acceptance is shared through the same session flag.
                tabctlRfidSetup.SelectedTab = tpgRFIDPower;
            }
            else
            {
                advancedTabOkForSession = true;
                Settings.Default.SuppressAdvancedFeaturesWarning = aw.chkSuppressWarning.Checked;
                Settings.Default.Save();
            }
        }

        private void btnToggleDRM_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false))
                return;

            // The direction comes from the button caption, so it relies on UpdateDrmToggleButton
            // writing exactly "Turn DRM On" when DRM is off. Any other caption means turn off.
            bool turnItOn = btnToggleDRM.Text == "Turn DRM On" ? true : false;

            ActiveReader.SetDrmState(turnItOn);

            // call to read the DRM state since it may not have been applied
            ActiveReader.GetDrmState();
        }

        [Helper]
        private void UpdateDrmToggleButton(RFIDStatus status, bool drmOn, string caller)
        {
            this.DoInvokedUpdate((x) =>
            {
                btnToggleDRM.Text = x ? "Turn DRM Off" : "Turn DRM On";
                lblDrmState.Text = x ? "DRM Is On" : "DRM Is Off";
            }, drmOn);
        }

        private void btnSetHopTime_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // Combo position i maps to hopTimes[i]. The dictionary in UpdateFreqHopTime is the
            // reverse of this table, so both must change together.
            uint[] hopTimes = new uint[] {50, 100, 200, 400};
            uint ht = hopTimes[cbxFreqHopTime.SelectedIndex];

            ActiveReader.SetFrequencyHopTime(ht);

            // call to read the Hop Time since it may not have been applied
            ActiveReader.GetFrequencyHopTime();

        }

        [Helper]
        private void UpdateFreqHopTime(RFIDStatus status, uint hoppingTime, string caller)
        {
            this.DoInvokedUpdate((x) =>
            {
                DisplayEngineeringMessage("Frequency Hop Time: " + hoppingTime.ToString());

                try
                {
                    Dictionary<uint, int> timeToIndex = new Dictionary<uint,int>() {
                                                                { 50, 0 },
                                                                { 100, 1 },
                                                                { 200, 2 },
                                                                { 400, 3 }};

                    // A time missing from the map throws KeyNotFoundException. The catch reports
                    // it and leaves the combo box unchanged, e.g. a reply of 150.
                    cbxFreqHopTime.SelectedIndex = timeToIndex[hoppingTime];
                }
                catch (Exception)
                {
                    DisplayEngineeringMessage("Retrieved unexpected Frequency Hop Time: " + hoppingTime.ToString());
                }
            }, hoppingTime);
        }

        [Helper]
        private void DisplayFreqHopTimeSettingStatus(RFIDStatus status, RFIDStatus setStatus, string caller)
        {
            DisplayEngineeringMessage("Setting Frequency Hop Time " + (setStatus == RFIDStatus.OK ? "succeeded" : "failed"));
        }

        private void btnSetSjcParameters_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            SJC_Parameters settings = new SJC_Parameters();

            // enabled status
            settings.SJC_Enabled = cbxSJC_Active.SelectedIndex == 1;
            settings.CoarseScanStep = (int)nudSJC_CoarseStepSize.Value;
            settings.CoarseScanSize = (int)nudSJC_CoarseScanSize.Value;
            settings.FineScanCount  = (int)nudMinorScanCount.Value;
            settings.RSSI_ReportingEnabled = cbxSJC_RSSI_Reporting.SelectedIndex == 1;

            // The read that follows refreshes the controls from the reader through
            // DisplaySjcSettings.
            ActiveReader.SetSjcParameters(settings);

            // call to read the SJC settings since the Set might not have taken
            ActiveReader.GetSjcSetup();
        }


        [Helper]
        private void DisplaySjcSettings(RFIDStatus status, SJC_Parameters sjcParameters, string caller)
        {
            this.DoInvokedUpdate((SJC_Parameters settings) =>
                {
                    // The raw text is written before the controls. If a value falls outside a
                    // NumericUpDown's Minimum/Maximum, that control throws, the catch reports it,
                    // and any later controls stay unchanged.
                    lblSJC_RegContents.Text = settings.ToString();
                    try
                    {
                        cbxSJC_Active.SelectedIndex = settings.SJC_Enabled ? 1 : 0;
                        nudSJC_CoarseStepSize.Value = settings.CoarseScanStep;
                        nudSJC_CoarseScanSize.Value = settings.CoarseScanSize;
                        nudMinorScanCount.Value = settings.FineScanCount;
                        cbxSJC_RSSI_Reporting.SelectedIndex = settings.RSSI_ReportingEnabled ? 1 : 0;
                    }
                    catch(Exception ex)
                    {
                        DisplayEngineeringMessage("Error displaying SJC settings: " + ex.Message);
                    }
                }, sjcParameters);
        }


        [Helper]
        private void DisplaySetSjcParametersStatus(RFIDStatus status, RFIDStatus setStatus, string caller)
        {
            // Like the hop-time status, this reports success only when setStatus is OK.
            DisplayEngineeringMessage("Setting SJC Parameters " + (setStatus == RFIDStatus.OK ? "succeeded" : "failed"));
        }

        private void btnProgramCustomRegion_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // Order matters: program the custom mode, select the "Custom" region code, then read
            // the region back so the display shows what the reader applied.
            ActiveReader.ProgramChinaCustomMode();
            ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode("Custom"));
            ActiveReader.GetRegionSetting();
        }

        private void btnSetSelectParameters_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // Both values are raw combo box positions cast to bytes. DisplaySelectParameters maps
            // the reply back the same way, so the item order in both combos must match the
            // reader's codes.
            byte mode = (byte)cbxInventoryMode.SelectedIndex;
            byte preselectCount = (byte)cbxNumberOfPreselects.SelectedIndex;

            ActiveReader.SetSelectParameters(mode, preselectCount);
            ActiveReader.GetSelectParameters();        
        }

        [Helper]
        private void DisplaySelectParameters(RFIDStatus status, byte[] selectParameters, string caller)
        {
            this.DoInvokedUpdate((byte[] selParams) =>
                {
                    try
                    {
                        // A byte past the end of a combo's item list throws. The exception text
                        // goes only to the console, and the second combo is not updated if the
                        // first one fails.
                        cbxInventoryMode.SelectedIndex = selParams[0];
                        cbxNumberOfPreselects.SelectedIndex = selParams[1];
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                }
                , selectParameters);
        }

        private void btnSetEpicMode_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            // The mode is the combo position, and DisplayAfecMode writes the reader's byte back as
            // the position.
            byte mode = (byte)cbxAfecMode.SelectedIndex;

            ActiveReader.SetAfecMode(mode);
            ActiveReader.GetAfecMode();
        }

        [Helper]
        private void DisplayAfecMode(RFIDStatus status, byte afecMode, string caller)
        {
            this.DoInvokedUpdate((byte afec) =>
            {
                try
                {
                    cbxAfecMode.SelectedIndex = (int)afec;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }
                , afecMode);
        }

        private void btnGetBaudRate_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            readerCollection[activeReaderIndex].GetBaudRate();
        }

        [Helper]
        private void DisplayBaudRate(RFIDStatus status, byte baudRateCode, string caller)
        {
            if (status == RFIDStatus.OK)
            {
                this.DoInvokedUpdate((byte brc) =>
                {
                    cbxNewBaudRate.SelectedIndex = brc;
                    uint rate = (uint)(115200.0 * Math.Pow(2.0, brc));
                    DisplayEngineeringMessage("Baud Rate: " + rate.ToString());
                    DisplayEngineeringCommandStatus(status, caller);
                }
                , baudRateCode);
            }
            else DisplayEngineeringCommandStatus(status, caller);
        }

        private void btnSetBaudRate_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            // The combo position goes straight to the reader as the new baud code.
            readerCollection[activeReaderIndex].SetBaudRate((byte)cbxNewBaudRate.SelectedIndex);
        }

        private void btnGetMemoryContents_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;

            try
            {
                string startAddress = txtStartAddress.Text.Trim();
                // An optional "0x"/"0X" prefix is removed because AllowHexSpecifier accepts only
                // hex digits. "0x1F00" becomes 0x1F00 (7936).
                if (startAddress.ToLower().StartsWith("0x"))
                    startAddress = startAddress.Substring(2);
                // Parse throws on empty text, non-hex characters or values above FFFFFFFF. The
                // catch prints "Bad Address" and the exception text, and nothing is sent.
                uint start = UInt32.Parse(startAddress, NumberStyles.AllowHexSpecifier);


                // The NumericUpDown value is cast to a single byte, so the count sent is one byte.
                byte byteCount = (byte)nudMemoryByteCount.Value;

                ActiveReader.GetMemoryContents(start, byteCount);
            }
            catch (Exception ex)
            {
                DisplayEngineeringMessage("Bad Address");
                DisplayEngineeringMessage(ex.Message);
            }            
        }

        /// <summary>
        /// Replies are added, not replacing earlier ones: each read adds one dash-separated hex
        /// line and a blank separator line.
        /// </summary>
        private void DisplayMemoryContents(RFIDStatus status, byte[] memoryContents, string caller)
        {
            string printable = BitConverter.ToString(memoryContents);

            this.DoInvokedUpdate((string memContents)=>
                {
                    txtMemoryContents.AppendText(memContents + Environment.NewLine);
                    txtMemoryContents.AppendText(Environment.NewLine);
                }
                , printable);
            
        }

        private void btnSendHttpMessage_Click( object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            ActiveReader.DoHttpRequest(txtHttpRequest.Text);
        }

        /// <summary>
        /// Response text is added to the box with each "\n" turned into Environment.NewLine so the
        /// multiline TextBox breaks lines.
        /// </summary>
        private void DisplayHttpResponse(RFIDStatus status, string httpResponse, string caller)
        {
            this.DoInvokedUpdate((string response) =>
            {
                txtHttpResponse.Text += response.Replace("\n", Environment.NewLine) + Environment.NewLine;
            }, httpResponse);
        }

        /* Event handlers and controls for implementing continuous read */
        public enum ContinuousReadReportingState { Started, Stopping, Stopped, ClearingTagQueue, TagQueueCleared, ReadComplete }
        /// <summary>
        /// Raised on the UI thread with the new continuous-read stage.
        /// </summary>
        public event EventHandler<ContinuousReadReportingState> ContinuousReadStateChanged;
        protected virtual void OnContinuousReadStateChanged(ContinuousReadReportingState e)
        {
            // Copying the delegate to a local means a listener that unsubscribes between the null
            // check and the call cannot cause a null call.
            EventHandler<ContinuousReadReportingState> handler = ContinuousReadStateChanged;
            if (handler != null)
            {
                // Control.Invoke runs the handlers on the form's UI thread and blocks the raising
                // thread until they finish.
                this.Invoke((MethodInvoker) delegate {
                    handler(this, e);
             });
           }
        }

        

        /// <summary>
        /// The same button starts and stops reading. Its caption and whether tbMultiSelect is
        /// present tell the mode handlers which one to do.
        /// </summary>
        public void btnReadContinous_Click(Object sender, EventArgs e)
        {
            // if there is a bad antenna selection, give the user a chance to not use it
            bool cancelReadBecauseOfAntennaSelection = false;
            // The antenna question is asked only when starting, i.e. when the caption is "Read". A
            // click on "Stop" is never held up by it.
            if (badAntennaSelection && btnReadContinuous.Text == "Read")
            {
                DialogResult dr = MessageBox.Show(
                    "The current antenna sequence includes a port without an antenna connected. Do you wish to continue reading?",
                    "Antenna Selection Issue", MessageBoxButtons.YesNo);

                if (dr == DialogResult.No)
                {
                    messageResult.Clear();
                    cancelReadBecauseOfAntennaSelection = true;
                }
            }

            if (!cancelReadBecauseOfAntennaSelection)
            {
                // tbMultiSelect is removed while a read runs (see showHideControlsRunContinuous),
                // so setup and validation happen only when starting. A failed validation ends the
                // click before any mode handler runs.
                if  (tabctlEpicMultiSelect.TabPages.Contains(tbMultiSelect))
                {
                    clearMessages = true;
                    SetupInventoryControlParameters();
                    if (!DoInventorySetupValidation())
                        return;
                }

                // should we clear the contents of the tag list?
                if (chkAutoClearTagList.Checked && continuousReadState == JalraLia.ContinuousReadState.IDLE && tabctlEpicMultiSelect.Enabled)
                    btnClearTagList_Click(null, null);



                // The three radio buttons pick the mode. When neither of the first two is checked,
                // Select Before Read is assumed.
                if (radStdMode.Checked)
                    HandleStandardModeControl();
                else if (radReadB4Select.Checked)
                    HandleReadBeforeSelectModeControl();
                else // must be Select B4 Read
                    HandleSelectBeforeReadControl();

            }
        }

        /// <summary>
        /// tabctlEpicMultiSelect.Enabled tells a start (enabled) from a stop (disabled).
        /// </summary>
        private void HandleStandardModeControl()
        {
            // Is this the standard mode, or should we include selects?
            if (tabctlEpicMultiSelect.Enabled)
            {
                continuousReadState = JalraLia.ContinuousReadState.RUNNING;

                OnContinuousReadStateChanged(ContinuousReadReportingState.Started);
                // readClocksStarted is shared with the timer callback on a thread-pool thread, so
                // it is reset under clockLock.
                lock (clockLock)
                {
                    readClocksStarted = false;
                }


                // A due time of 200 ms with a period of Timeout.Infinite makes a one-shot timer
                // that calls StartupClockTimer_Tick once with SEQUENTIAL_READING as its state.
                readerDwellTimer = new System.Threading.Timer(StartupClockTimer_Tick, JalraLia.WhichInventoryActive. SEQUENTIAL_READING, 200, Timeout.Infinite);

                InitiateContinuousRead();

            }
            else
            {

                StopContinuousRead();
            }
        }

        /// <summary>
        /// Starts a read that mixes selects with inventory rounds, or, when the controls are
        /// disabled, either restarts a select-only cycle or stops.
        /// </summary>
        private void HandleReadBeforeSelectModeControl()
        {
            if (tabctlEpicMultiSelect.Enabled)
            {


                OnContinuousReadStateChanged(ContinuousReadReportingState.Started);

                continuousReadState = JalraLia.ContinuousReadState.RUNNING;

                // block to get timers set right
                lock (clockLock)
                {
                    readClocksStarted = false;

                                    // use a one time timer so that the precious time before the inventory starts is accounted for
                    readerDwellTimer = new System.Threading.Timer(StartupClockTimer_Tick, JalraLia.WhichInventoryActive.SEQUENTIAL_READING, 200, Timeout.Infinite);
                }

                // Starting in the standard inventory phase lets the selects run between inventory
                // rounds, not before them.
                selectPhase = STANDARD_INVENTORY_SELECTS_PHASE; // Since we are interleaving Selects with inventory, just go

                

                InitiateContinuousRead(); // Start the Read
            }
            else
            {
                // After a user stop this runs a select-only cycle: counters reset, a one-shot
                // dwell timer set from the post-select interval, and the first select sent.
                if (continuousReadState == JalraLia.ContinuousReadState.USER_ISSUED_STOP)
                {
                    // Neither Start or Stop was selected, so start the timers without invoking inventories.
                    readTime = 0;
                    txtTagReadTime.Text = "0";
                    readerDwellTime = (int)nudPostSelectInterval.Value;
                    selectCycleCount = (int)nudPostSelectCycleCount.Value;

                    continuousReadState = JalraLia.ContinuousReadState.RUNNING;

                    readerDwellTimer = new System.Threading.Timer(ExtraSelectDwellTimer_Tick, null,
                                                                    readerDwellTime, Timeout.Infinite);

                    SendInventorySelectOption(SELECT_ONLY_PHASE);
                }
                else
                {
                    // Any other state while disabled means a timer or read is active, so the click
                    // is a stop.
                    StopContinuousRead(); // Click stop because a timer is running or a read is going on
                }
            }
        }

        private void HandleSelectBeforeReadControl()
        {
            // Is this the standard mode, or should we include selects?
            if (tabctlEpicMultiSelect.TabPages.Contains(tbMultiSelect))
            {

                // Read time, dwell interval and cycle count are reset before the timer starts,
                // because ExtraSelectDwellTimer_Tick depends on them. The timer fires once after
                // readerDwellTime milliseconds.
                readTime = 0;
                txtTagReadTime.Text = "0";
                readerDwellTime = (int)nudPostSelectInterval.Value;
                selectCycleCount = (int)nudPostSelectCycleCount.Value;

                continuousReadState = JalraLia.ContinuousReadState.RUNNING;

                readerDwellTimer = new System.Threading.Timer(ExtraSelectDwellTimer_Tick, null,
                                                                readerDwellTime, Timeout.Infinite);

                // The caption is changed before showHideControlsRunContinuous so it sees a running
                // read and removes tbMultiSelect, which turns the next click into a stop.
                btnReadContinuous.Text = "Stop";

                showHideControlsRunContinuous();

                // need to do 1st of the selects commands
                SendInventorySelectOption(SELECT_ONLY_PHASE);
            }
            else
            {

                StopContinuousRead();
            }
        }

        /// <summary>
        /// Gets timing and antenna-sequence settings ready for a new continuous read and returns
        /// false when any of them is invalid.
        /// </summary>
        private bool SetupInventoryControlParameters()
        {
            bool success = true;

            // set some minimum thread settings
            int minWorkerThreads = 0, minCompletionPortThreads = 0;
            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
            Console.WriteLine("Minimum: # Worker Threads {0}", minWorkerThreads);

            // The minimum is raised to 32 worker and 8 I/O threads, so the pool creates threads up
            // to those counts on demand without its usual ramp-up delay. This is a process-wide
            // setting.
            ThreadPool.SetMinThreads(32, 8);

            try
            {
                // An empty dwell box means 0. Text that is not a whole number sets -1 and returns
                // at once, so the sequence and index below are not refreshed.
                if (this.txtReaderDwellTime.Text == "")
                    readerDwellTime = 0;
                else
                    readerDwellTime = int.Parse(this.txtReaderDwellTime.Text);
            }
            catch (Exception)
            {
                readerDwellTime = -1;
                return false;
            }

            try
            {
                if (txtStopAfter.Text == "")
                    readStopTime = 0;
                else
                {
                    // uint.Parse refuses a minus sign, so "-5" ends in the catch with readStopTime
                    // = -1. An empty box means 0.
                    readStopTime = (int)uint.Parse(txtStopAfter.Text);
                }
            }
            catch
            { readStopTime = -1;
                return false;
            }

            // The method's result is the result of GetReaderSequence. Reading always restarts from
            // the first entry of the sequence.
            success = GetReaderSequence();

            readerSequenceIndex = 0;

            // The inventory time text is stored now, so later timing uses the value in force when
            // the read started.
            savedCommInventoryTime = this.txtInventoryTime.Text; // save for read timings

            return success;
        }


        // Called when a read button changes caption: while either reads, the setup controls are disabled and the
        // Read Mode page is taken away, so a click on "Stop" stops without setting up (or starting) another read.
        private void showHideControlsRunContinuous()
        {
            // The form counts as idle only when neither read button's caption contains "Stop".
            bool idle = !btnReadContinuous.Text.Contains("Stop") && !btnReadConcurrently.Text.Contains("Stop");
            currentView.SetTagInventoryView(idle);
            // The contains check before adding stops tbMultiSelect from being added twice when
            // this runs more than once while idle.
            if (!idle) tabctlEpicMultiSelect.TabPages.Remove(tbMultiSelect);
            else if (!tabctlEpicMultiSelect.TabPages.Contains(tbMultiSelect)) tabctlEpicMultiSelect.TabPages.Add(tbMultiSelect);
        }

        // The View menu (Standard, Certification, Production, Standard Tabs): closes the current view and opens the chosen one.
        private void mniView_Click(object sender, EventArgs e)
        {
            // The old view is closed before a new one is made. Senders are compared by reference,
            // so any item other than Production or Certification opens a StandardView.
            currentView.Close();
            currentView = sender == mniProductionView ? new ProductionView(this) : sender == mniCertificationView ? new CertificationView(this) : new StandardView(this);
            currentView.Open();
        }
    }
}
