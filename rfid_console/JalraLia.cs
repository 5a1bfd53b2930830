/*
 * Drives an RFID reader from a Windows Forms console: it reads and sets the reader's clock,
 * connection string, AutoSens startup state and AutoSens program, streams tag data into a list or
 * a text box, and reads, writes, locks and kills a tag picked from that list. Button handlers call
 * SetupCommunications first and return if it fails, then send requests to the reader, mostly
 * following each set with a get so the reply handler refreshes the control. Reply handlers move
 * control updates onto the UI thread through DoInvokedUpdate or Invoke. The tagTIDs dictionary,
 * keyed by the text shown in lstTagInventory and holding a dash-separated TID string, links the
 * list to the per-tag operations, which filter on the first 12 TID bytes. Reading a selected tag
 * walks the configured banks one at a time, with _uiActiveDataBank and _uiBankRetryCount carrying
 * the state between DisplayTagData and ReadTargettedTagData.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;


using RFID.Reader;
using AsyncRFIDReader;
using RFID.RFIDEngineeringReader;

namespace rfid_console
{
    public partial class JalraLia : Form
    {
        #region AutoSens Macro Program 
        /// <summary>
        /// Subscribes the three AutoSens and connection reply handlers on the given reader. Each
        /// call adds them again, so calling it twice on one reader makes every reply update the
        /// controls twice.
        /// </summary>
        private void RegisterAutoSensCallbacks(AsyncReader reader) {
            reader.GetConnectionInfoReply += DisplayConnectionInfo;
            reader.GetAutoSensStartupStateReply += DisplayAutoSensStartupState;
            reader.GetAutoSensProgramReply += DisplayAutoSensProgram;
        }

        /// <summary>
        /// Only sends four requests to ActiveReader and returns; the controls change later, when
        /// the replies arrive in the display handlers. Connection index 0 is the same one
        /// btnSetConnectionInfo_Click writes.
        /// </summary>
        private void GetAutoSensSettings() {
            ActiveReader.GetReaderDateTime();
            ActiveReader.GetConnectionInfo((byte)0);
            ActiveReader.GetAutoSensStartupState();
            ActiveReader.GetAutoSensProgram();
        }

        private void DisplayReaderDateTime(RFIDStatus status, string dateAndTime, string caller) {
            // Every 'T' in the reply becomes a space, so a reply in the "yyyy-MM-ddTHH:mm:ss" form
            // that btnSetDateTime_Click sends shows as "yyyy-MM-dd HH:mm:ss".
            DoInvokedUpdate((x) => lblCurrentDateTime.Text = "Current Setting: " + x.Replace('T', ' '), dateAndTime);
            DisplayEngineeringMessage("Reader Date/Time = " + dateAndTime);
        }

        #region Reader Date/Time 
        /// <summary>
        /// Sets the reader clock from the PC clock, then asks for it back so the label shows the
        /// reader's own value rather than what was sent.
        /// </summary>
        private void btnSetDateTime_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;

            // Local time in 24-hour form with no time zone, using the 'T' separator that
            // DisplayReaderDateTime turns back into a space.
            string dateTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            ActiveReader.SetReaderDateTime(dateTime);
            ActiveReader.GetReaderDateTime();
        }
        #endregion Reader Date/Time 

        #region Connection Info 
        /// <summary>
        /// The raw string is logged on the calling thread first; only the text box updates go
        /// through DoInvokedUpdate.
        /// </summary>
        private void DisplayConnectionInfo(RFIDStatus status, string connectionString, string caller) {
            DisplayEngineeringMessage("Connection string: " + connectionString);
            DoInvokedUpdate((connInfo) => {

                try {
                    // A string starting with 'H' in either case is shown whole, with the port
                    // cleared. Anything else is "address:port", or the address alone, shown with
                    // the port cleared. An empty string throws before any box changes and is
                    // reported by the catch.
                    if (connectionString.ToUpper()[0] == 'H') {
                        txtConnectionIPAddress.Text = connectionString.Trim();
                        txtConnInfoPortNumber.Text = "";
                    }
                    // Otherwise, it is an IP connection
                    else {
                        // A string with one ':' gives address and port; with more than one ':'
                        // only the first two parts are shown and the rest are dropped.
                        string[] address = connInfo.Split(':');
                        txtConnectionIPAddress.Text = address[0];
                        txtConnInfoPortNumber.Text = address.Length > 1 ? address[1] : "";
                    }
                }
                catch (Exception x) {
                    DisplayEngineeringMessage("Display Connection Info error: ");
                    DisplayEngineeringMessage(x.ToString());
                }
            }, connectionString);
        }


        /// <summary>
        /// Builds the inverse of the format DisplayConnectionInfo parses: the address alone when
        /// the port box is blank, otherwise "address:port" with both parts trimmed. The port is not
        /// checked here, so any text is sent.
        /// </summary>
        private void btnSetConnectionInfo_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;
            string connInfo;

            if (txtConnInfoPortNumber.Text.Trim() == "") connInfo = txtConnectionIPAddress.Text.Trim();
            else connInfo = txtConnectionIPAddress.Text.Trim() + ":" + txtConnInfoPortNumber.Text.Trim();

            ActiveReader.SetConnectionInfo((byte)0, connInfo);
            // Reading back makes the boxes show the value the reader stored, parsed again by
            // DisplayConnectionInfo.
            ActiveReader.GetConnectionInfo((byte)0);
        }
        #endregion Connection Info 

        #region AutoSens Startup State 
        /// <summary>
        /// The check box mirrors the reader's reported startup state on each reply.
        /// </summary>
        private void DisplayAutoSensStartupState(RFIDStatus status, bool startupState, string caller)
        => DoInvokedUpdate((x) => chkAutoSensStartupState.Checked = x, startupState);

        /// <summary>
        /// Sends the check box state as it stands, then reads the state back so the box reflects
        /// what the reader accepted.
        /// </summary>
        private void btnSetAutoSensStartupState_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;

            ActiveReader.SetAutoSensStartupState(chkAutoSensStartupState.Checked);
            ActiveReader.GetAutoSensStartupState();
        }
        #endregion AutoSens Startup State 

        #region AutoSens Program 
        private void DisplayAutoSensProgram(RFIDStatus status, string autoSensProgram, string caller)
        => DoInvokedUpdate((theProg) => {
            DisplayEngineeringMessage("AutoSens Program => " + autoSensProgram);


            // Cleared first so each reply replaces the box contents instead of adding to them.
            txtAutoSensProgram.Clear();
            // The program is ';'-separated; each statement gets its own line with its ';'
            // restored, so "A;B" and "A;B;" both show as "A;" and "B;". Empty elements, such as
            // the one after a trailing ';', are skipped.
            foreach (string line in theProg.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                txtAutoSensProgram.AppendText(line + ";" + Environment.NewLine);
            }
        }, autoSensProgram);


        private void btnSetAutoSensProgram_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;

            // The line breaks the display put after each ';' are not part of the program.
            ActiveReader.SetAutoSensProgram(txtAutoSensProgram.Text.Replace(Environment.NewLine, ""));
            // The reply is split again by DisplayAutoSensProgram, so the box shows the program as
            // the reader stored it.
            ActiveReader.GetAutoSensProgram();
        }
        #endregion AutoSens Program 
        #endregion AutoSens Macro Program 

        #region Access Data Stream 
        /// <summary>
        /// Builds a fresh tag list: it empties the list and the per-tag dictionaries, then streams
        /// words 0 to 5 of bank 2 from each tag. On the Commission Tags tab each record lands in
        /// tagTIDs through DisplayAccessDataStreamRecord; on other tabs it is only written to the
        /// text box.
        /// </summary>
        private void btnInventoryTags_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;

            txtInventoryTime.Text = "2";
            // The list and both dictionaries are cleared together; the duplicate check in
            // DisplayAccessDataStreamRecord relies on tagTIDs starting empty, so each run lists
            // each EPC once.
            lstTagInventory.Items.Clear();
            tagTIDs.Clear();
            tagPCs.Clear();
            tagRSSIList.Clear();

            try {
                byte antID = 0;
                uint password = 0;
                // Bank 2 is the TID bank, as the filter code below also uses; six words are 12
                // bytes, the length the TID filters later match on.
                byte bankCode = (byte)(2);
                ushort startOffset = 0;
                ushort wordLength = 6;

                txtAccessDataStream.AppendText(string.Format("Reading Access Data Stream: {0}, {1}, {2}, {3}, {4}",
                                                              antID, password, bankCode, startOffset, wordLength) + Environment.NewLine);
                // The callback is set before the read starts so every record the read produces
                // goes to DisplayAccessDataStreamRecord.
                ActiveReader.SetReadAccessDataStreamCallback(DisplayAccessDataStreamRecord);
                ActiveReader.ReadAccessDataStream(antID, password, bankCode, startOffset, wordLength);
            }
            catch (Exception g) {
                txtAccessDataStream.AppendText("Command failed:" + Environment.NewLine);
                txtAccessDataStream.AppendText("  " + g.ToString());
            }
        }

        /// <summary>
        /// Reads any bank range typed by the user into the text box, which is cleared first. Start
        /// and length are parsed as decimal; text that is not a number, or a value above 65535,
        /// throws and is reported by the catch below.
        /// </summary>
        private void btnReadAccessData_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;

            // Clear access data stream records
            txtAccessDataStream.Clear();

            try {
                byte antID = 0;
                uint password = 0;
                // The bank number is the combo box position, so its entries must stay in bank
                // order; with nothing selected, SelectedIndex is -1, which the cast turns into 255
                // in an unchecked context.
                byte bankCode = (byte)cbxAccessDataBank.SelectedIndex;
                ushort startOffset = UInt16.Parse(txtAccessDataStart.Text);
                ushort wordLength = UInt16.Parse(txtDataLength.Text);

                txtAccessDataStream.AppendText(string.Format("Reading Access Data Stream: {0}, {1}, {2}, {3}, {4}",
                                                              antID, password, bankCode, startOffset, wordLength) + Environment.NewLine);
                ActiveReader.SetReadAccessDataStreamCallback(DisplayAccessDataStreamRecord);
                ActiveReader.ReadAccessDataStream(antID, password, bankCode, startOffset, wordLength);
            }
            catch (Exception x) {
                txtAccessDataStream.AppendText("Command failed:" + Environment.NewLine);
                txtAccessDataStream.AppendText("  " + x.ToString());
            }
        }

        /// <summary>
        /// Control.Invoke waits until the UI thread has run the delegate, so records are handled
        /// one at a time in arrival order.
        /// </summary>
        private void DisplayAccessDataStreamRecord(AccessInfo accessInfo, RFIDReader reader, object obj) {
            // Changes directly to controls (e.g., "txtAccessDataStream.AppendText()") need to be done
            // in the thread on which they were created.  In case we are calling back on a different thread
            // we use a MethodInvoker delegate to do the change on the proper thread. 

            Invoke((MethodInvoker)delegate () {
                // A failed record only prints its error code; nothing is added to the
                // dictionaries.
                if (accessInfo.Status == RFIDStatus.OPERATION_SUCCESS) {
                    if (tabctlTopLevel.SelectedTab == tpgCommissionTags) {
                        // Only the first record for an EPC is kept; later records for the same EPC
                        // in the same stream are ignored, so list entries stay unique.
                        if (!tagTIDs.ContainsKey(accessInfo.EPC)) {
                            tagTIDs.Add(accessInfo.EPC, accessInfo.TagField);
                            // tagTIDs and tagPCs get the same key, so every list entry has a TID
                            // string that the selection, write and lock code can look up.
                            tagPCs.Add(accessInfo.EPC, accessInfo.EPCLength);
                            lstTagInventory.Items.Add(accessInfo.EPC);
                        }
                    }
                    else
                        txtAccessDataStream.AppendText("EPC: " + accessInfo.EPC + Environment.NewLine +
                                                       "  Data: " + accessInfo.TagField + Environment.NewLine);
                }
                else
                    txtAccessDataStream.AppendText(string.Format("Completed with error code {0:X4}",
                                                                                    accessInfo.ErrorCode) + Environment.NewLine);
            }
            );
        }
        #endregion Access Data Stream 

        #region Tag Read/UpdateFunctionality 
        /// <summary>
        /// Checking one of the PC and EPC boxes unchecks the other. The unchecked box's own handler
        /// then sees Checked false and does nothing, so the two handlers do not loop.
        /// </summary>
        private void chkUpdatePC_CheckedChanged(object sender, EventArgs e) {
            if (chkUpdatePC.Checked) chkUpdateEPC.Checked = false;
        }

        private void chkUpdateEPC_CheckedChanged(object sender, EventArgs e) {
            if (chkUpdateEPC.Checked) chkUpdatePC.Checked = false;
        }

        /// <summary>
        /// Starts a full read of the selected tag. Returns at once when the selection is cleared,
        /// as happens while WriteTagDataReply removes the entry.
        /// </summary>
        private void lstTagInventory_SelectedIndexChanged(object sender, EventArgs e) {
            if (lstTagInventory.SelectedItem == null) return;
            if (!SetupCommunications(false)) return;
            clearTagDataFields();
            txtWriteTagsMessages.Clear();
            txtWriteTagsMessages.AppendText("Reading targetted tag data" + Environment.NewLine);

            // ValidateAccessPassword takes _uiAccessPassword by ref, so it can set the password
            // every later bank read in this walk uses.
            if (!ValidateUserDataOffset(_uiaDataBankAddress) || !ValidateAccessPassword(ref _uiAccessPassword)) return;

            Console.WriteLine("User Data Offset: " + _uiaDataBankAddress[3]);

            // Index 0 is the read whose failure after retries ends the whole walk in
            // DisplayTagData.
            _uiActiveDataBank = 0;
            _uiBankRetryCount = 0;
            // The list text is the dictionary key; entries are only added to the list together
            // with their tagTIDs key, so this lookup finds one.
            string hexString = tagTIDs[lstTagInventory.SelectedItem.ToString()];
            // _bIsMagnusTag stays true only if the first TID word is "E282" and the second begins
            // with "40". It decides whether bank indices past 3 are read.
            _bIsMagnusTag = true;
            string[] endHexArray = hexString.Split(new char[] { '-' });
            int a = 0;

            // The TID string holds one byte per dash-separated element, so pairs are joined into
            // words: "E2-82-40-..." gives "E282" in txtTID1 and a word starting "40" in txtTID2.
            // Twelve elements are needed for the six boxes.
            for (int i = 0; i < 6; i++) {
                // Controls.Find searches child controls too; [0] takes the first match, so txtTID1
                // to txtTID6 must exist.
                TextBox txt = (TextBox)Controls.Find("txtTID" + (i + 1).ToString(), true)[0];
                txt.Text = endHexArray[a] + endHexArray[a + 1];
                a = a + 2;

                if (i == 0) {
                    if (txt.Text != "E282") {
                        _bIsMagnusTag = false;
                    }
                }
                else if (i == 1) {
                    if (txt.Text.Substring(0, 2) != "40") {
                        _bIsMagnusTag = false;
                    }
                }
            }

            // Reads only the first bank; DisplayTagData requests each following one as the
            // previous result is handled.
            ReadTargettedTagData(ActiveReader);
        }

        /// <summary>
        /// Handles one bank's result, then either repeats the same bank, moves on, or stops. The
        /// Invoke below waits for the UI thread, so bReadErrorDetected is already set when the
        /// retry logic after it reads it.
        /// </summary>
        private void DisplayTagData(RFIDStatus status, AsyncRFIDReader.TagData tagData, string caller) {

            bool bReadErrorDetected = false;
            Invoke((MethodInvoker)delegate () {
                if (status == RFIDStatus.OPERATION_SUCCESS) {
                    switch (tagData.bank) {
                        case 0:  //get access password, and kill password
                            // Bank 0 is read a password at a time; start word 0 is the kill
                            // password, any other start the access password.
                            if (tagData.startWord == 0) {
                                // Two words make one 32-bit value, high word first: words 0x1234
                                // and 0x5678 show as "12345678".
                                txtKillPassword.Text = ((tagData.data[0] << 16) | tagData.data[1]).ToString("X8");
                            }
                            else {
                                txtAccessPassword.Text = ((tagData.data[0] << 16) | tagData.data[1]).ToString("X8");
                            }

                            break;
                        case 1:
                            // Word 0 is the stored CRC and word 1 the PC; the EPC itself starts at
                            // word 2.
                            txtEpcCRC.Text = tagData.data[0].ToString("X4");
                            txtEpcPC.Text = tagData.data[1].ToString("X4");
                            // The EPC length in words is the top five bits of the PC: PC 0x3000
                            // gives (0x3000 >> 11) & 31 = 6, so six EPC boxes are filled below.
                            ushort wordCount = (ushort)((tagData.data[1] >> 11) & 31);  

                            // tagData is passed by ref, so any change AddRandomDataErrors makes
                            // also reaches the EPC boxes filled below.
                            AddRandomDataErrors(ref tagData, nudSimulatedErrorCount.Value);

                            // The array is sized for all dataWordLength words but only words from
                            // 2 on are copied, so with 8 words the 16 bytes hold words 2 to 7 in
                            // bytes 0 to 11 and bytes 12 to 15 stay zero.
                            byte[] epcBytes = new byte[tagData.dataWordLength * sizeof(ushort)];  // Ignore the StoreCRC and StorePC bytes
                            for (int k = 2; k < tagData.dataWordLength; k++) {
                                // Each word goes in high byte first, so 0xE200 becomes 0xE2, 0x00.
                                epcBytes[2 * (k - 2)] = (byte)((tagData.data[k] >> 8) & 0xff);
                                epcBytes[2 * (k - 2) + 1] = (byte)(tagData.data[k] & 0xff);
                            }

                            byte[] esgtin96_data = null;
                            int num_bit_errors_corrected = 0;
                            byte[] num_symbol_errors_detected = null;

                            int symbol_size = 4;
                            int data_size = 68;  //  68 bits can do 20-bit ESGTIN
                            // A new decoder is built for every EPC reply from the fixed sizes
                            // above.
                            FEC_BCH fec_bch_38_4 = new FEC_BCH(96, symbol_size, data_size);

                            fec_bch_38_4.decode(
                                epcBytes, // data in,
                                out esgtin96_data, // decoded data,
                                out num_bit_errors_corrected,
                                out num_symbol_errors_detected);

                            txtErrorsCorrected.Text = num_bit_errors_corrected.ToString();

                            // A negative corrected count turns the label red; zero or more turns
                            // it green.
                            lblCorrectedEPC.ForeColor = (num_bit_errors_corrected < 0) ? Color.Red : Color.Green;

                            // Data index i goes to box txtEPC(i-1), so data[2] fills txtEPC1; the
                            // count comes from the PC, not from dataWordLength.
                            for (int i = 2; i < (wordCount + 2); i++) {
                                string epcWord = tagData.data[i].ToString("X4");
                                TextBox txt = (TextBox)Controls.Find("txtEPC" + (i - 1).ToString(), true)[0];
                                txt.Text = epcWord;
                            }

                            break;

                        case 2:  //read TID
                            // The TID shown here comes from the stored tagTIDs string for the
                            // selected entry, one dash-separated element per box, not from the
                            // words in tagData.
                            String tid = tagTIDs[lstTagInventory.SelectedItem.ToString()];
                            _bIsMagnusTag = true;

                            String[] endHexArray = tid.Split(new char[] { '-' });

                            for (int i = 0; i < tagData.dataWordLength; i++) {
                                TextBox txt = (TextBox)Controls.Find("txtTID" + (i + 1).ToString(), true)[0];
                                txt.Text = endHexArray[i];
                                if (i == 0) {
                                    if (endHexArray[0] != "E282") {
                                        _bIsMagnusTag = false;
                                    }
                                }
                                else if (i == 1) {
                                    if (endHexArray[1].Substring(0, 2) != "40") {
                                        _bIsMagnusTag = false;
                                    }
                                }
                            }
                            break;
                        case 3:
                            // At most eight user words are shown, in txtUM1 to txtUM8, even if
                            // more were read.
                            int iLen = Math.Min(8, (int)tagData.dataWordLength);
                            for (int i = 0; i < iLen; i++) {
                                string userWord = tagData.data[i].ToString("X4");
                                TextBox txt = (TextBox)Controls.Find("txtUM" + (i + 1).ToString(), true)[0];
                                txt.Text = userWord;
                            }
                            break;
                        case 4:
                            // For banks 4 to 6 only the first word is shown, in decimal, in the
                            // message box.
                            DisplayTagAccessMessage("Temperature Bytes: " + tagData.data[0].ToString());
                            break;
                        case 5:
                            DisplayTagAccessMessage("On-Chip RSSI Bytes: " + tagData.data[0].ToString());
                            break;
                        case 6:
                            DisplayTagAccessMessage("Sensor Code Bytes: " + tagData.data[0].ToString());
                            break;
                        default:
                            break;
                    }
                }
                else {
                    // A failed read goes only to the console; the flag drives the retry logic
                    // below.
                    Console.WriteLine(string.Format("Read Tag Data ({0}) failed. Error Code: {1}. Retry count: {2}",
                                                                                        tagData.DataBankName, tagData.accessError, _uiBankRetryCount));
                    bReadErrorDetected = true;
                }
            });

            // If error ... retry up to maximum count
            if (bReadErrorDetected && (_uiBankRetryCount++ < 4)) {
                /* nothing else to do */
            }
            else {
                // If we completed all banks... but had errors...
                if (_uiBankRetryCount >= 4 && bReadErrorDetected) {
                    // Reached after the fifth failed attempt on one bank: the post-increment test
                    // above lets failures at counts 0 to 3 pass as retries, and the fifth leaves
                    // the count at 5, the number the messages print. At index 0 the method
                    // returns, so no later bank is read.
                    if (_uiActiveDataBank == 0) {
                        DisplayTagAccessMessage(string.Format("Unable to read TID after {0} retries. Other tag fields cannot be read.", _uiBankRetryCount));
                        return;
                    }
                    else {
                        if (bReadErrorDetected) {
                            // For any later bank the failure is reported and the walk still moves
                            // to the next bank.
                            DisplayTagAccessMessage(string.Format("Unable to read tag field {0} after {1} attempts.",
                                                                                                tagData.DataBankName, _uiBankRetryCount));
                        }
                    }
                }

                // ... bump the data bank and retry count to advance to the next bank
                _uiActiveDataBank++;
                // Each bank starts with its own full set of retries.
                _uiBankRetryCount = 0;
            }

            // Read the next data bank or conclude
            if (_uiActiveDataBank < 4 || (_bIsMagnusTag && _uiActiveDataBank < _uiaDataBankAddress.Length)) {
                // After a failed attempt that is still within its retries the index is unchanged,
                // so the same bank is read again. Indices 0 to 3 are always read; higher ones only
                // when _bIsMagnusTag is true, up to the length of _uiaDataBankAddress.
                ReadTargettedTagData(ActiveReader);
            }
        }

        /// <summary>
        /// Sends one read for bank index _uiActiveDataBank, filtered on the first 12 TID bytes of
        /// the selected tag. It is called from the UI thread and from DisplayTagData, so the list
        /// is read through Invoke, which runs the delegate directly when already on the UI thread.
        /// </summary>
        private void ReadTargettedTagData(AsyncRFIDReader.AsyncReader reader) {
            try {
                RFID.Reader.TagFilter tagFilter = new RFID.Reader.TagFilter();

                Invoke((MethodInvoker)delegate () {
                    // Dashes are removed so "E2-82-..." becomes "E282...", two hex digits per
                    // filter byte; a TID shorter than 24 digits makes Substring below throw, which
                    // the catch reports.
                    _sTagTID = tagTIDs[lstTagInventory.SelectedItem.ToString()].Replace("-", "");

                });

                tagFilter.memoryBankId = 2;                // Per Gen2v2 this is the TID bank
                tagFilter.offsetFromStartOfMemoryBankInBits = 0;  // Always start at TID marker
                // 96 bits is 12 bytes, six TID words, the same span the inventory stream reads.
                tagFilter.lengthOfFilterInBits = 12 * 8;

                tagFilter.dataBits = new byte[12];

                for (int i = 0; i < tagFilter.dataBits.Length; i++)
                    tagFilter.dataBits[i] = byte.Parse(_sTagTID.Substring(i * 2, 2), NumberStyles.HexNumber);

                // Only the first bank of a walk, including its retries, on a MODULE_M6E reader
                // gets this; the loop runs with loop 0 to 4, setting the filter five times.
                if (_uiActiveDataBank == 0 && reader.modType == MODULE_TYPE.MODULE_M6E) {
                    // Hit the reader multiple times for the initial read...
                    for (int loop = 0; loop <= 4; loop++) reader.SetInventoryFilter(tagFilter);

                    // ...and give it some time to bring its act together for the  read.
                    reader.Sleep(1500);
                }

                AsyncRFIDReader.TagData readDataBank = new AsyncRFIDReader.TagData();

                // The three arrays are read at the same index, so their entries must line up, and
                // each needs an entry for every index the walk in DisplayTagData reaches.
                readDataBank.bank = _baReadDataBanks[_uiActiveDataBank];
                readDataBank.startWord = _uiaDataBankAddress[_uiActiveDataBank];
                readDataBank.dataWordLength = _uiaDataBankLengths[_uiActiveDataBank];

                // Visibility of txtEPC8 is the switch for reading the two extra words.
                if (readDataBank.bank == 1 && txtEPC8.Visible)
                    readDataBank.dataWordLength += 2; // Handles Gen2v2 [Store]PC, Store[CRC]  that are only in EPC

                // User Data Offset may be modified
                if (readDataBank.bank == 3 && txtUserDataOffset.Text.Trim() != "") {
                    // A non-blank offset overrides the user bank's start word, read as hex as
                    // ValidateUserDataOffset checked it.
                    readDataBank.startWord = UInt16.Parse(txtUserDataOffset.Text, NumberStyles.HexNumber);
                }

                // Indices 0 to 3 use a plain bank read; higher indices use the sensor read, whose
                // first argument is bank minus 3, so banks 4, 5 and 6 pass 1, 2 and 3.
                if (_uiActiveDataBank <= 3)
                    reader.ReadTagData(_uiAccessPassword, tagFilter, readDataBank);
                else
                    reader.ReadRfMicronSensorData((byte)(readDataBank.bank - 3), (byte)2, _uiAccessPassword,
                                                   tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits,
                                                   tagFilter.lengthOfFilterInBits, tagFilter.dataBits, readDataBank);

                // Clear filters from the ThingMagic; shouldn't be necessary for Impinj
                for (int loop = 0; loop <= ((reader.modType == MODULE_TYPE.MODULE_M6E) ? 4 : 0); loop++) reader.ClearInventoryFilter();
            }


            catch (Exception x) {
                // Only the message is shown: _uiActiveDataBank is left as it was and this method
                // sends no further read.
                DisplayTagAccessMessage("Read Tag Data: " + x.Message);
            }
        }
        #endregion Tag Read/UpdateFunctionality 

        #region Update Tag Data 
        /// <summary>
        /// Writes the selected tag field by field in the order kill password, access password, PC,
        /// EPC, user data, each gated by its check box. A field with bad input is reported and
        /// skipped while the others still go ahead; each enabled field is its own write, whose
        /// result is reported separately.
        /// </summary>
        private void btnUpdateTagData_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;
            txtWriteTagsMessages.Clear();
            DisplayTagAccessMessage("Writing Tag Fields");
            DisplayTagAccessMessage("");
            bool bGoForUpdate = true;

            try {
                RFID.Reader.TagFilter tagFilter = null;
                // A blank authenticating password leaves 0 in use.
                uint accessPassowrd = 0;

                try {
                    if (lstTagInventory.SelectedIndex < 0) {
                        DisplayTagAccessMessage("Please select a tag before trying to update data fields.");
                        return;
                    }

                    // Non-hex text throws FormatException, caught below; more than eight hex
                    // digits throws OverflowException, which only the outer catch reports and
                    // which ends the whole update.
                    if (txtAuthenticatingAccessPassword.Text.Trim() != "") accessPassowrd = Convert.ToUInt32(txtAuthenticatingAccessPassword.Text.Trim(), 16);
                    tagFilter = GetTIDFilter(); if (tagFilter == null) return;
                }
                catch (FormatException) {
                    DisplayTagAccessMessage("Invalid character(s) in Authenticating Password");
                    DisplayTagAccessMessage("    Paswords can only contain [0-9A-F] ");
                    DisplayTagAccessMessage("    with no spaces or special characters.");
                    return;
                }

                // Parallel arrays, one entry per field. Bank 0 words 0-1 and 2-3 are the kill and
                // access passwords, bank 1 word 1 is the PC, bank 1 from word 2 is the EPC, and
                // bank 3 from the user data offset (word 0 when blank) holds eight user words. The
                // entry index also selects the case below.
                byte[] bankCode = { 0, 0, 1, 1, 3 }; // Kill, Access, PC, EPC, User
                // The entry index picks one column of these arrays: entry 1 means bank 0, start
                // word 2, two words, which is the access password.
                ushort[] wordCounts = { 2, 2, 1, 6, 8 };
                ushort[] wordStart = { 0, 2, 1, 2, 0 };

                for (int i = 0; i < bankCode.Length; i++) {
                    AsyncRFIDReader.TagData writeDataBank = new AsyncRFIDReader.TagData();
                    RFID.Reader.RFIDWriteMethod rfidWriteMethod = RFIDWriteMethod.WriteTagData;
                    // Reset for every field so a skipped field does not stop the next one.
                    bGoForUpdate = true;

                    writeDataBank.bank = bankCode[i];
                    writeDataBank.startWord = wordStart[i];
                    // The user offset is parsed as hex here, outside the per-field catches, so bad
                    // text throws to the outer catch and no later field is written.
                    if (writeDataBank.bank == 3 && txtUserDataOffset.Text.Trim() != "")
                        writeDataBank.startWord = UInt16.Parse(txtUserDataOffset.Text, NumberStyles.HexNumber);
                    writeDataBank.dataWordLength = wordCounts[i];

                    // The PC entry keeps its single word; the EPC entry grows from 6 to 8 words,
                    // and the loop in case 3 then reads txtEPC1 to txtEPC8.
                    if (i != 2 && writeDataBank.bank == 1 && txtEPC8.Visible)
                        writeDataBank.dataWordLength += 2; //Handles Gen2v2 [Store]PC, Store[CRC]  that are only in EPC

                    switch (i) {
                        case 0:  // Kill Password
                            if (chkUpdateKillPwd.Checked) {
                                try {
                                    // The value is split high word first, the layout
                                    // DisplayTagData joins on read: 0x12345678 gives data[0] =
                                    // 0x1234 (shift 16) and data[1] = 0x5678 (shift 0).
                                    UInt32 pwd = Convert.ToUInt32(txtKillPassword.Text, 16);
                                    for (int loop = 0; loop < 2; loop++) {
                                        writeDataBank.data[loop] = (ushort)(((pwd >> ((1 - loop) * 16)) & 0xffff));
                                    }
                                }
                                catch (FormatException) {
                                    DisplayTagAccessMessage("Invalid character(s) in Kill Password");
                                    DisplayTagAccessMessage("    Kill Password can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bGoForUpdate = false;
                                }
                                catch (ArgumentOutOfRangeException) {
                                    // Convert.ToUInt32 with base 16 throws
                                    // ArgumentOutOfRangeException for an empty string, which is
                                    // why this catch reports a blank field.
                                    DisplayTagAccessMessage("Kill Password fields cannot be blank. ");
                                    bGoForUpdate = false;
                                }
                                catch (Exception x) {
                                    // More than eight hex digits overflows and lands here.
                                    DisplayTagAccessMessage("Kill Password field error: " + x.Message);
                                    bGoForUpdate = false;
                                }
                            }
                            else {
                                // An unchecked field prints a skip line and sends no write.
                                DisplayTagAccessMessage("Skipping update of Kill Password");
                                bGoForUpdate = false;
                            }

                            break;

                        case 1:  // Access Password
                            if (chkUpdateAccessPwd.Checked) {
                                try {
                                    UInt32 pwd = Convert.ToUInt32(txtAccessPassword.Text, 16);
                                    for (int loop = 0; loop < 2; loop++) {
                                        writeDataBank.data[loop] = (ushort)(((pwd >> ((1 - loop) * 16)) & 0xffff));
                                    }
                                }
                                catch (FormatException) {
                                    DisplayTagAccessMessage("Invalid character(s) in Access Password");
                                    DisplayTagAccessMessage("    Access Password can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bGoForUpdate = false;
                                }
                                catch (ArgumentOutOfRangeException) {
                                    DisplayTagAccessMessage("Access Password fields cannot be blank. ");
                                    bGoForUpdate = false;
                                }
                                catch (Exception x) {
                                    DisplayTagAccessMessage("Access Password field error: " + x.Message);
                                    bGoForUpdate = false;
                                }
                            }
                            else {
                                DisplayTagAccessMessage("Skipping update of Access Password");
                                bGoForUpdate = false;
                            }

                            break;

                        case 2:  // EPC PC Data
                            if (chkUpdatePC.Checked) {
                                try {
                                    // The PC is one word written at word 1; more than four hex
                                    // digits overflows and is reported by the general catch below.
                                    writeDataBank.data[0] = Convert.ToUInt16(txtEpcPC.Text, 16);

                                    DisplayTagAccessMessage("Updating PC Data ...");
                                }
                                catch (FormatException) {
                                    DisplayTagAccessMessage("Invalid character(s) in PC Data");
                                    DisplayTagAccessMessage("    PC data can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bGoForUpdate = false;
                                }
                                catch (ArgumentOutOfRangeException) {
                                    DisplayTagAccessMessage("The PC Data field cannot be blank.");
                                    bGoForUpdate = false;
                                }
                                catch (Exception x) {
                                    DisplayTagAccessMessage("PC Data field error: " + x.Message);
                                    bGoForUpdate = false;
                                }
                            }
                            else {
                                DisplayTagAccessMessage("Skipping update of PC Data");
                                bGoForUpdate = false;
                            }

                            break;

                        case 3:  // EPC Data
                            if (chkUpdateEPC.Checked) {
                                try {
                                    // Words are taken from txtEPC1 onwards in order and written
                                    // from word 2, just past the CRC and PC.
                                    for (int j = 0; j < writeDataBank.dataWordLength; j++) {
                                        TextBox txt = (TextBox)Controls.Find("txtEPC" + (j + 1).ToString(), true)[0];
                                        ushort epcWord = Convert.ToUInt16(txt.Text, 16);
                                        writeDataBank.data[j] = epcWord;
                                    }
                                    DisplayTagAccessMessage("Updating EPC Data ...");
                                }
                                catch (FormatException) {
                                    DisplayTagAccessMessage("Invalid character(s) in EPC Data");
                                    DisplayTagAccessMessage("    EPC data can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bGoForUpdate = false;
                                }
                                catch (ArgumentOutOfRangeException) {
                                    DisplayTagAccessMessage("Blank field in EPC Data");
                                    DisplayTagAccessMessage("    EPC data fields cannot be blank. ");
                                    bGoForUpdate = false;
                                }
                                catch (Exception x) {
                                    DisplayTagAccessMessage("EPC Data field error: " + x.Message);
                                    bGoForUpdate = false;
                                }
                            }
                            else {
                                DisplayTagAccessMessage("Skipping update of EPC Data");
                                bGoForUpdate = false;
                            }
                            break;

                        case 4:  // User Data
                            if (chkUpdateUserData.Checked) {
                                // Only user data uses the indexed write method; all other fields
                                // keep WriteTagData.
                                rfidWriteMethod = RFID.Reader.RFIDWriteMethod.IndexedWriteTagData;

                                try {
                                    // Eight words from txtUM1 to txtUM8 are written from the start
                                    // word set above.
                                    for (int j = 0; j < writeDataBank.dataWordLength; j++) {
                                        TextBox txt = (TextBox)Controls.Find("txtUM" + (j + 1).ToString(), true)[0];
                                        ushort userWord = Convert.ToUInt16(txt.Text, 16);
                                        writeDataBank.data[j] = userWord;
                                    }
                                    DisplayTagAccessMessage("Updating User Data ...");
                                }
                                catch (FormatException) {
                                    DisplayTagAccessMessage("Invalid character(s) in User Data");
                                    DisplayTagAccessMessage("    User data can only contain [0-9A-F] ");
                                    DisplayTagAccessMessage("    with no spaces or special characters.");
                                    bGoForUpdate = false;
                                }
                                catch (ArgumentOutOfRangeException) {
                                    DisplayTagAccessMessage("Blank field in User Data");
                                    DisplayTagAccessMessage("    User data fields cannot be blank. ");
                                    bGoForUpdate = false;
                                }
                                catch (Exception x) {
                                    DisplayTagAccessMessage("User Data field error: " + x.Message);
                                    bGoForUpdate = false;
                                }
                            }
                            else {
                                DisplayTagAccessMessage("Skipping update of User Data");
                                bGoForUpdate = false;
                            }
                            break;

                        default:
                            break;
                    }

                    // Every field whose input was valid is sent, whatever happened to the fields
                    // before it.
                    if (bGoForUpdate)
                        ActiveReader.WriteTagData(accessPassowrd, tagFilter, writeDataBank, 4, rfidWriteMethod, 2, true, true);
                }

                // Clear filters from the ThingMagic; shouldn't be necessary for Impinj
                for (int loop = 0; loop <= ((ActiveReader.modType == MODULE_TYPE.MODULE_M6E) ? 4 : 0); loop++) ActiveReader.ClearInventoryFilter();
            }
            catch (Exception x) {
                // The full exception text is shown, covering overflowing passwords, a bad user
                // offset and failures of the writes themselves.
                DisplayTagAccessMessage("Update Selected Tag Fields: " + x.ToString());
            }
        }


        /// <summary>
        /// Builds the same 12-byte TID filter as ReadTargettedTagData, but on the calling thread.
        /// lstTagInventory must have a selection; with none, SelectedItem is null and the call
        /// throws, which the callers' outer catch blocks report.
        /// </summary>
        [Helper]
        private RFID.Reader.TagFilter GetTIDFilter() {
            RFID.Reader.TagFilter tagFilter = new RFID.Reader.TagFilter();

            tagFilter.memoryBankId = 2;                       // Per C1G2 this is the TID bank
            tagFilter.offsetFromStartOfMemoryBankInBits = 0;  // Always start at TID marker
            tagFilter.lengthOfFilterInBits = 12 * 8;

            // Rounds bits up to whole bytes: 96 bits gives (96 + 7) / 8 = 12 bytes, and 100 bits
            // would give 13.
            int byteCount = (tagFilter.lengthOfFilterInBits + 7) / 8;
            tagFilter.dataBits = new byte[byteCount];

            string tagTID;

            tagTID = tagTIDs[lstTagInventory.SelectedItem.ToString()].Replace("-", "");

            for (int i = 0; i < (tagFilter.lengthOfFilterInBits + 7) / 8; i++)
                tagFilter.dataBits[i] = byte.Parse(tagTID.Replace("-", "").Substring(i * 2, 2), NumberStyles.HexNumber);

            return tagFilter;
        }



        /// <summary>
        /// Reports the outcome of one field write. After a successful EPC write the list entry is
        /// renamed to the new EPC and the tag is read again so the boxes match the tag.
        /// </summary>
        [Helper]
        private void WriteTagDataReply(RFIDStatus status, AsyncRFIDReader.TagData tagData, string caller) {
            Invoke((MethodInvoker)delegate () {

                if (status == RFIDStatus.OPERATION_SUCCESS) {
                    // A PC write starts at word 1 and does not rename the entry; only writes from
                    // word 2 on carry EPC words.
                    if (tagData.bank == 1 && tagData.startWord >= 2) {
                        byte[] bBuffer = new byte[tagData.dataWordLength * 2];

                        for (int k = 0; k < tagData.dataWordLength; k++) {
                            UInt16 usWord = tagData.data[k];
                            bBuffer[k * 2] = (byte)((usWord >> 8) & 0xff);
                            bBuffer[k * 2 + 1] = (byte)(usWord & 0xff);
                        }

                        // The entry renamed is whichever one is selected when the reply arrives.
                        string oldTIDkey = lstTagInventory.SelectedItem.ToString();
                        // BitConverter.ToString gives upper-case bytes joined by dashes, so words
                        // 0xE200 and 0x0011 give "E2-00-00-11", the same form the inventory stream
                        // uses for keys.
                        string newTIDkey = BitConverter.ToString(bBuffer, 0, tagData.dataWordLength * 2);

                        // Re-keyed before the list changes, so lookups by list text, the
                        // selection handler's among them, find the tag's TID.
                        string tagTID = tagTIDs[oldTIDkey];
                        tagTIDs.Remove(oldTIDkey);
                        tagTIDs.Add(newTIDkey, tagTID);

                        // The renamed entry is removed and added again, so it moves to the end of
                        // the list; n is its new index.
                        lstTagInventory.Items.RemoveAt(lstTagInventory.SelectedIndex);
                        int n = lstTagInventory.Items.Add(newTIDkey);
                        // Setting SelectedIndex raises SelectedIndexChanged, but its handler is refused
                        // while this write's task keeps the reader busy, so the tag is re-read below.
                        lstTagInventory.SelectedIndex = n;

                        //Update display fields
                        _uiActiveDataBank = 0;
                        // Restarts the walk at bank index 0 so every box shows what the tag now
                        // holds.
                        ReadTargettedTagData(ActiveReader);
                    }
                }

                // Any bank other than 0, 1 or 3 is reported with this label.
                string strDataField = "Oops";
                switch (tagData.bank) {
                    case 0:
                        if (tagData.startWord == 0) strDataField = "Kill Password";
                        else strDataField = "Access Password";
                        break;
                    case 1:
                        if (tagData.startWord == 1) strDataField = "PC Data";
                        else strDataField = "EPC Data";
                        break;
                    case 3:
                        strDataField = "User Data";
                        break;
                    default:
                        break;
                }

                if (status == RFIDStatus.OPERATION_SUCCESS) {
                    DisplayTagAccessMessage("Write " + strDataField + " succeeded.");
                }
                else {
                    DisplayTagAccessMessage("Write " + strDataField + " failed. Error Code: " + tagData.accessError);
                }
            });
        }
        #endregion Update Tag Data 

        #region Lock Tag Functionality 
        /// <summary>
        /// Locks or unlocks the access password, kill password, EPC and user memory of the selected
        /// tag in one command. txtTID1 being filled shows a tag was read; the filter still comes
        /// from the list selection through GetTIDFilter.
        /// </summary>
        private void btnUpdateTagLocks_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;
            DisplayTagAccessMessage("");
            DisplayTagAccessMessage("Locking tag data");

            try {
                if (txtTID1.Text.Trim() == "") {
                    DisplayTagAccessMessage("Please select a tag before trying to lock data fields.");
                    return;
                }

                RFID.Reader.TagFilter tagFilter = GetTIDFilter(); if (tagFilter == null) return;

                UInt32 accessPassowrd = 0;
                // A bad or overflowing password throws to the catch below, so nothing is sent.
                if (txtAuthenticatingAccessPassword.Text.Trim() != "") accessPassowrd = Convert.ToUInt32(txtAuthenticatingAccessPassword.Text.Trim(), 16);

                AsyncRFIDReader.TagLocks tagLocks = new AsyncRFIDReader.TagLocks();  // Set All to Null/not Ignored

                // Only the exact texts "Lock" and "Unlock" change a field; any other combo box
                // text leaves that field as the new TagLocks set it.
                if (String.Compare(cbxAccessPwdLock.Text, "Lock") == 0) tagLocks.accessLock |= RFIDLockState.RFID_LOCKSTATE_LOCK;
                else if (String.Compare(cbxAccessPwdLock.Text, "Unlock") == 0) tagLocks.accessLock |= RFIDLockState.RFID_LOCKSTATE_UNLOCK;

                if (String.Compare(cbxKillPwdLock.Text, "Lock") == 0) tagLocks.killLock |= RFIDLockState.RFID_LOCKSTATE_LOCK;
                else if (String.Compare(cbxKillPwdLock.Text, "Unlock") == 0) tagLocks.killLock |= RFIDLockState.RFID_LOCKSTATE_UNLOCK;

                if (String.Compare(cbxEpcLock.Text, "Lock") == 0) tagLocks.epcLock |= RFIDLockState.RFID_LOCKSTATE_LOCK;
                else if (String.Compare(cbxEpcLock.Text, "Unlock") == 0) tagLocks.epcLock |= RFIDLockState.RFID_LOCKSTATE_UNLOCK;

                if (String.Compare(cbxUserMemLock.Text, "Lock") == 0) tagLocks.userMemoryLock |= RFIDLockState.RFID_LOCKSTATE_LOCK;
                else if (String.Compare(cbxUserMemLock.Text, "Unlock") == 0) tagLocks.userMemoryLock |= RFIDLockState.RFID_LOCKSTATE_UNLOCK;

                // The command goes to readerCollection at activeReaderIndex; the result is
                // reported by DisplayTagLockReply.
                readerCollection[activeReaderIndex].LockTag(accessPassowrd, tagFilter, tagLocks);
            }
            catch (Exception x) {
                DisplayTagAccessMessage("Lock Tag Setup problem: " + x.ToString());
            }
        }
        /// <summary>
        /// Shows success, or the access error code carried in the reply's locks.
        /// </summary>
        [Helper]
        private void DisplayTagLockReply(RFIDStatus status, AsyncRFIDReader.TagLocks locks, string caller) {
            Invoke((MethodInvoker)delegate () {
                if (status == RFIDStatus.OPERATION_SUCCESS) {
                    DisplayTagAccessMessage("Lock tag data succeeded.");
                }
                else {
                    DisplayTagAccessMessage("Lock tag data failed. Error Code: " + locks.accessError);
                }
            });
        }
        #endregion Lock Tag Functionality 

        #region Kill Tag Functionality 
        /// <summary>
        /// Kills the tag whose TID is in the text boxes after the user confirms the kill password.
        /// The dialog repeats until the text parses as hex or the user cancels, and the same dialog
        /// object is reused so the prompt can change between tries.
        /// </summary>
        private void btnKillTag_Click(object sender, EventArgs e) {
            if (!SetupCommunications(false)) return;
            DisplayTagAccessMessage("");
            DisplayTagAccessMessage("Killing tag");
            if (txtTID1.Text.Trim() == "") {
                DisplayTagAccessMessage("Please select a tag before trying to kill it.");
                return;
            }

            UInt32 killPassword = 0;
            DialogRequestPassword requestPassword = new DialogRequestPassword();
            requestPassword.lblPrompt.Text = "Confirm the Kill Password (use [0-9A-F] only):";
            // '\0' turns off masking, so the typed password is visible.
            requestPassword.txtPassword.PasswordChar = '\0'; // Make it visible for this prompt

            DialogResult result = DialogResult.OK;

            while (true) {
                result = requestPassword.ShowDialog();

                if (result == DialogResult.OK) {
                    // Hex parsing with the invariant culture: "1A2B" gives 0x1A2B, surrounding
                    // white space is allowed, and blank text, non-hex characters or more than
                    // eight digits fail.
                    if (UInt32.TryParse(requestPassword.txtPassword.Text,
                                        NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                                        out killPassword)) {
                        break;
                    }
                    txtWriteTagsMessages.AppendText("The Kill Password is invalid." + Environment.NewLine);
                    if (requestPassword.txtPassword.Text.Trim() == "")
                        
                        txtWriteTagsMessages.AppendText("The Kill Password cannot be blank." + Environment.NewLine);
                    else
                        txtWriteTagsMessages.AppendText("The Kill Password must be from 1 to 8 hex digits [0-9A-F]." + Environment.NewLine);

                    requestPassword.lblPrompt.Text = "Retry entering the Kill Password (use [0-9A-F] only):";
                }
                else {
                    txtWriteTagsMessages.AppendText("Kill Tag operation canceled." + Environment.NewLine);
                    return;
                }
            }

            DisplayTagAccessMessage("Killing tag ...");
            // The password is both stored on the reader object and passed to KillTag below.
            readerCollection[activeReaderIndex].killPassword = killPassword;

            try {
                RFID.Reader.TagFilter tagFilter = new RFID.Reader.TagFilter();

                tagFilter.memoryBankId = 2;                       // Per C1G2 this is the TID bank
                tagFilter.offsetFromStartOfMemoryBankInBits = 0;  // Always start at TID marker
                tagFilter.lengthOfFilterInBits = 12 * 8;
                tagFilter.dataBits = new byte[12];

                // This filter comes from the TID boxes, not from tagTIDs: 96 / 16 = 6 words from
                // txtTID1 to txtTID6, each split high byte first, so "E282" gives 0xE2, 0x82.
                for (int i = 0; i < tagFilter.lengthOfFilterInBits / 16; i++) {
                    TextBox txt = (TextBox)Controls.Find("txtTID" + (i + 1).ToString(), true)[0];

                    ushort tagTIDwd = 0;
                    try {
                        tagTIDwd = Convert.ToUInt16(txt.Text, 16);
                    }
                    catch (Exception x) {
                        // Any box that is not valid hex stops the kill before anything is sent.
                        MessageBox.Show("TID Conversion Error: " + Environment.NewLine + x.Message);
                        return;
                    }
                    tagFilter.dataBits[i * 2] = (byte)((tagTIDwd >> 8) & 0xff);
                    tagFilter.dataBits[i * 2 + 1] = (byte)(tagTIDwd & 0xff);
                }
                readerCollection[activeReaderIndex].KillTag(killPassword, tagFilter);
            }
            catch (Exception x) {
                DisplayTagAccessMessage("Kill Tag Setup problem: " + x.ToString());
            }
        }

        #endregion Kill Tag Functionality 
    }
}
