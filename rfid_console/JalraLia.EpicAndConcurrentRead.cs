/*
 * Decodes EPIC-encoded tag reads, picks the highlight colour for their error codes, runs the
 * multi-reader concurrent read cycle, and handles the engineering tab's region, register and
 * hopping-table commands. EPICPower uses DetermineCodec to choose a codec from the PC word,
 * decodes the PC and EPC bytes, and rewrites the read's EPC, PC and sensorStatus in place. A
 * concurrent read starts every reader in readerSequence with ConcurrentReadCallbackWithReaderParam
 * as its callback. That callback queues reads on sensorInfoQueue and, on the first Success, starts
 * the dwell and seconds timers. A dwell tick or a Stop click changes continuousReadState under
 * contStopLock and stops the readers; each reader's InventoryComplete then decrements
 * activeReaderCount, and the last one either restarts all readers or ends the cycle, while
 * engineering buttons check the connection, parse hex input and send a command whose reply
 * handlers update the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using RFID.Reader;
using AsyncRFIDReader;
using System.IO;
using System.Runtime.CompilerServices;

namespace rfid_console
{
    public partial class JalraLia : Form
    {
        /// <summary>
        /// Raised with Started, Stopping and Stopped as a concurrent read moves through its cycle;
        /// handlers always run on the UI thread.
        /// </summary>
        public event EventHandler<ConcurrentReadState> ConcurrentReadStateChanged;
        protected virtual void OnConcurrentReadStateChanged(ConcurrentReadState e)
        {
            // The delegate is copied to a local so that a handler unsubscribing on another thread
            // between the null check and the call cannot leave a null to invoke.
            EventHandler<ConcurrentReadState> handler = ConcurrentReadStateChanged; ;
            if (handler != null)
            {
                // if we fire the event out on the client's thread,
                // there's no danger of a cross-thread update being made
                this.Invoke(new MethodInvoker(() => { handler(this, e); }));
            }
        }
       /// <summary>
       /// Shows the result of a kill command in the tag access messages. On success it shows a
       /// plain message; otherwise it adds the access error code. It runs through Invoke because
       /// the reply can arrive on a non-UI thread.
       /// </summary>
       [Helper]
       private void DisplayKillTagReply(RFIDStatus status, byte accessError, string caller)
       {
           this.Invoke(new MethodInvoker(
                () =>
            {
                if (status == RFIDStatus.Success)
                    DisplayTagAccessMessage("Kill Tag succeeded.");
                else
                    DisplayTagAccessMessage("Kill Tag failed. Error Code: " + accessError);
            }));
        }
        /// <summary>
        /// Only reads whose sensorStatus is exactly 0x80 are decoded; all others pass through
        /// unchanged. The read object is changed in place: EPC, EPIC, sensorStatus and, on a
        /// successful decode, PC are rewritten.
        /// </summary>
        private void EPICPower(TagReadInfo readInfo)
        {
            if (readInfo.sensorStatus != 0x80)
                return;

            // When the PC is shown, the EPC string already starts with it, as the success branch
            // below shows by prepending EPIC[1]. Removing six characters drops two hyphenated
            // bytes such as "30-00-", so the PC is not counted twice in DataIn.
            if (chkDispPC.Checked)
            {
                readInfo.EPC = readInfo.EPC.Remove(0, 6);
            }

            int retval = 0;
            // The PC is written as lowercase hex without padding, and the hyphens are stripped
            // from the EPC. GetHexVal accepts lowercase digits. For PC 0x3000 and a 12-byte EPC,
            // this gives 4 + 24 = 28 characters.
            string DataIn = Convert.ToString(readInfo.PC, 16) + readInfo.EPC.Replace("-", "");
            // This is half the hex length, which equals the byte count of DataBuff. For the
            // 28-character example above, it is 14.
            uint WordSize = (uint)DataIn.Length / 2;

            // Convert the stringified bitstream to a byte array.
            byte[] DataBuff = StringToByteArrayFastest(DataIn);

            byte[] EPICData = new byte[18];
            byte[] BCHData = new byte[10];
            int[] numErrors = new int[1];
            int bchRetval = 0;
            // The PC word alone decides which decoder runs. NONE returns before anything is
            // changed, so sensorStatus stays 0x80.
            EPIC_CODEC_TYPE type = DetermineCodec(readInfo.PC);

            switch (type)
            {
                case EPIC_CODEC_TYPE.EPIC_CODEC_NONE:
                    Console.WriteLine(string.Format("NONE, PC = {0:X4}", readInfo.PC));
                    return;
                case EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128:
                    Console.WriteLine(string.Format("BCH, PC = {0:X4}", readInfo.PC));
                    // The BCH decoder writes a comma-separated string into this buffer. Splitting
                    // it gives the EPIC fields used below, where index 0 is the result code and,
                    // for EPICFormat 2, the data read is at index 3.
                    StringBuilder EPICData1 = new StringBuilder(512);
                    retval = codec0.CallUTIL_FECDecode(DataBuff, WordSize, EPICData1, EPICData1.Capacity + 1, EPICFormat);
                    readInfo.EPIC = EPICData1.ToString().Split(',');
                    break;
                case EPIC_CODEC_TYPE.EPIC_CODEC_RS_128:
                    Console.WriteLine(string.Format("RS, PC = {0:X4}", readInfo.PC));
                    retval = codec1.CallUTIL_FECDecode(DataBuff, EPICData, numErrors, BCHData);

                    // The fields are result code, PC as four uppercase hex digits, decoded data,
                    // and error count. The data length depends on the code: 0 gives 12 bytes (24
                    // hex characters), 2 gives 14, and 5 gives 18. Any other code keeps the data
                    // as read.
                    readInfo.EPIC = new string[4];
                    readInfo.EPIC[0] = retval.ToString();
                    readInfo.EPIC[1] = (readInfo.PC >> 8).ToString("X2") + (readInfo.PC & 0xFF).ToString("X2"); 
                    switch (retval)
                    {
                        case 0:
                            readInfo.EPIC[2] = BitConverter.ToString(EPICData, 0, 12).Replace("-", "");
                            break;
                        case 2:
                            readInfo.EPIC[2] = BitConverter.ToString(EPICData, 0, 14).Replace("-", "");
                            break;
                        case 5:
                            readInfo.EPIC[2] = BitConverter.ToString(EPICData, 0, 18).Replace("-", "");
                            break;
                        default:
                            // A failed decode keeps the PC and EPC as they were read.
                            readInfo.EPIC[2] = BitConverter.ToString(DataBuff).Replace("-", "");
                            break;
                    }
                    readInfo.EPIC[3] = numErrors[0].ToString();
                    break;
            }

            // After a clean decode in formats 1 and 2, sensorStatus takes the value of EPIC[3].
            // For the RS codec that is the corrected error count. Codes 1 to 5 become 0x81 to
            // 0x85, so retval 5 gives 0x85, the value that GetBitErrorIndicator names "CORRUPT".
            // Any other code leaves 0x80.
            if (retval == 0)
            {
                if ((EPICFormat == 1) || (EPICFormat == 2))
                {
                    readInfo.sensorStatus = Convert.ToByte(readInfo.EPIC[3]);
                }
            }
            else if ((retval >= 1) && (retval <= 5))
            {
                readInfo.sensorStatus = (byte)(0x80 + retval);
            }

            Console.WriteLine("EPIC[] = " + readInfo.EPIC[0] + ", " + readInfo.EPIC[1] + ", " + readInfo.EPIC[2] + ", " + readInfo.EPIC[3] + " ");

            // A nonzero result code takes this branch. For RS codes 2 and 5, EPIC[2] holds decoded
            // bytes. For other codes, EPIC[2] holds the raw PC and EPC hex from DataBuff.
            if (readInfo.EPIC[0] != "0")
            {
                string epcOut;

                if (type == EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128)
                {
                    if (EPICFormat == 2)
                        epcOut = readInfo.EPIC[3];
                    else
                        epcOut = readInfo.EPIC[2];
                }
                else
                {
                    epcOut = readInfo.EPIC[2];
                }

                // The first four hex characters are treated as the PC. They are logged and then
                // cut off, so that only the EPC is shown when the PC display is off.
                if (!chkDispPC.Checked)
                {
                    Console.WriteLine("Decoded PC (1): " + epcOut.Substring(0, 4));
                    epcOut = epcOut.Remove(0, 4);
                }

                // The length is read again on every pass, so each inserted hyphen shifts the next
                // slot by three. For example, "3000ABCD" becomes "30-00-AB-CD" with no trailing
                // hyphen.
                for (int i = 2; i < epcOut.Length; i += 3)
                {
                    epcOut = epcOut.Insert(i, "-");
                }
                readInfo.EPC = epcOut;
            }
            else
            {
                // On a clean decode, the data field holds no PC. It is put back from EPIC[1] only
                // when the PC display is on, and the read's PC is replaced by the decoded one
                // parsed from that hex.
                string epcOut;
                if (type == EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128 && EPICFormat == 2)
                    epcOut = readInfo.EPIC[3];
                else
                    epcOut = readInfo.EPIC[2];

                if (chkDispPC.Checked)
                {
                    epcOut = epcOut.Insert(0, readInfo.EPIC[1]);
                }

                for (int i = 2; i < epcOut.Length; i += 3)
                {
                    epcOut = epcOut.Insert(i, "-");
                }
                readInfo.EPC = epcOut;
                Console.WriteLine("Decoded PC (2): " + readInfo.EPIC[1]);
                readInfo.PC = Convert.ToUInt16(readInfo.EPIC[1], 16);
            }
        }

        /// <summary>
        /// NONE marks a PC word that is not EPIC-formatted. The two codec values match the cases in
        /// EPICPower, and MAX follows them, so it equals 2.
        /// </summary>
        enum EPIC_CODEC_TYPE
        {
            EPIC_CODEC_NONE = -1,
            EPIC_CODEC_BCH_128 = 0,
            EPIC_CODEC_RS_128 = 1,
            EPIC_CODEC_MAX
        };

        /// <summary>
        /// Classifies a PC word by majority votes over its bits, returning NONE when the word does
        /// not pass the format check.
        /// </summary>
        private static EPIC_CODEC_TYPE DetermineCodec(ushort PCword)
        {
            EPIC_CODEC_TYPE retval = EPIC_CODEC_TYPE.EPIC_CODEC_NONE;
            int crit1 = 0;
            byte[] workBits = new byte[16];
            bool epicFormatted = false;

            Array.Clear(workBits, 0, 16);

            int i, index;
            // The bits are stored with the most significant first: workBits[0] is bit 15 and
            // workBits[15] is bit 0. The index math below relies on this order.
            for (i = 0, index = 15; i < 16; i++, index--)
            {
                workBits[index] = (byte)((PCword >> i) & 1);
            }

            // crit1 counts bit 8 set, bit 7 clear and each set bit among bits 6 to 0. A total of
            // at least 3 marks the word as EPIC-formatted. For PC 0x3000 the total is 0 + 1 + 0 =
            // 1, so the result is NONE.
            crit1 = workBits[7] + (1 - workBits[8]);

            for (i = 9; i < 16; i++)
                crit1 += workBits[i];

            if (crit1 < 3)
                epicFormatted = false;
            else
                epicFormatted = true;

            int orthA;
            int orthB;
            int orthS;
            int critThres = 0;

            if (!epicFormatted)
                return retval;

            // orthA votes over bits 15, 5 and 3, and orthB votes over bits 14, 6 and 4. Only the
            // case where both have one or fewer set bits is rejected as not EPIC.
            orthA = workBits[0] + workBits[10] + workBits[12];
            orthB = workBits[1] + workBits[9] + workBits[11];

            if ((orthA <= 1) && (orthB >= 2))
                critThres = 128;
            else if ((orthA >= 2) && (orthB <= 1))
                critThres = 256;
            else if ((orthA >= 2) && (orthB >= 2))
                critThres = 496;
            else
            {
                critThres = 0;
                return retval;
            }

            // orthS counts bit 2 clear, bit 1 set and bit 0 clear, and ranges from 0 to 3. Two or
            // more picks RS, fewer picks BCH. Worked example, PC 0x817A: crit1 = 1 + 1 + 5 = 7,
            // orthA = 3, orthB = 2, and orthS = 1 + 1 + 1 = 3, so the result is RS.
            orthS = 1 - workBits[13] + workBits[14] + (1 - workBits[15]);

            switch (orthS)
            {
                case 0:
                case 1:
                    retval = EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128;
                    break;
                case 2:
                case 3:
                    retval = EPIC_CODEC_TYPE.EPIC_CODEC_RS_128;
                    break;
                default:
                    retval = EPIC_CODEC_TYPE.EPIC_CODEC_BCH_128;
                    break;
            }

            return retval;
        }
        /// <summary>
        /// Turns a tag's BitError into display text and a highlight colour. Later assignments
        /// override earlier ones, so the precedence is orange (PC fixed), then deep pink (flag
        /// 0x40), then red (CORRUPT), then green. Black remains only for status codes with 0x80 set
        /// and no flags.
        /// </summary>
        private static void GetEpicAnnotations( TagObject item, out string bitERR, out int EPCLength, out Color HighlightColor)
        {
            bitERR = item.BitError.ToString();
            int iBitError = item.BitError;
            bool isOTAError = false, isEPICpcFixed = false;

            // The flag bits are stripped from iBitError here. The 0x80 test below therefore sees
            // only the status part. For example, 0xC5 becomes 0x85, which gives "CORRUPT", first
            // red and then deep pink.
            bitERR = DecodeEpicErrorInfo(ref iBitError, ref isOTAError, ref isEPICpcFixed);

            HighlightColor = Color.Black;
            if ((iBitError & 0x80) == 0)
            {
                if (isOTAError)
                {
                    HighlightColor = Color.DeepPink;
                }
                else
                {
                    HighlightColor = Color.Green;
                }
            }
            if (bitERR == "CORRUPT")
                HighlightColor = Color.Red;
            if (isOTAError)
            {
                HighlightColor = Color.DeepPink;
            }
            if (isEPICpcFixed)
            {
                HighlightColor = Color.Orange;
            }
            EPCLength = item.EPC.Length;
            if (EPCLength < 0)
                EPCLength = 0;
        }

        /// <summary>
        /// Clears the 0x40 and 0x20 flag bits and reports them through the ref parameters. With
        /// 0x80 clear, the remaining value is shown as a decimal count, so 0x03 gives "3". With
        /// 0x80 set, it is shown as a status name.
        /// </summary>
        private static string DecodeEpicErrorInfo(ref int iBitError, ref bool isOTAError, ref bool isEPICpcFixed)
        {
            if ((iBitError & 0x40) == 0x40)
            {
                isOTAError = true;
                iBitError = iBitError & ~0x40;
            }
            if ((iBitError & 0x20) == 0x20)
            {
                isEPICpcFixed = true;
                iBitError = iBitError & ~0x20;
            }
            string bitERR;
            if ((iBitError & 0x80) == 0)
            {
                bitERR = iBitError.ToString();
            }
            else
            {
                bitERR = GetBitErrorIndicator(iBitError);
            }
            return bitERR;
        }

        /// <summary>
        /// Only 0x81 to 0x85 have names. Plain 0x80 and any other value give an empty string.
        /// </summary>
        private static string GetBitErrorIndicator(int iBitError)
        {
            string bitERR;
            switch (iBitError)
            {
                case 0x80:
                    bitERR = "";
                    break;
                case 0x81:
                    bitERR = "NO KEY";
                    break;
                case 0x82:
                    bitERR = "LEGACY";
                    break;
                case 0x83:
                    bitERR = "UNSUPPORTED_TAGSIZE";
                    break;
                case 0x84:
                    bitERR = "UNKNOWN_ERROR";
                    break;
                case 0x85: //133
                    bitERR = "CORRUPT";
                    break;
                default:
                    bitERR = "";
                    break;
            }
            return bitERR;
        }

        /// <summary>
        /// Two characters make one byte, with the first as the high nibble. For example, "3A" gives
        /// 3 &lt;&lt; 4 + 10 = 58. An odd length throws before any byte is written.
        /// </summary>
        private static byte[] StringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; i++)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        private static int GetHexVal(char hex)
        {
            int val = (int)hex;
            // Digits '0' to '9' (48 to 57) subtract 48, 'A' to 'F' subtract 55 and 'a' to 'f'
            // subtract 87. For example, 'b' (98) gives 11.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        /// <summary>
        /// The button text decides whether this starts or stops a cycle. When both arguments are
        /// null, the tag list clearing and the extra-selects check are skipped.
        /// </summary>
        public void btnReadConcurrently_Click(object sender, EventArgs e)
        {
            if (sender != null && e != null)
            {
                // we're starting a new cycle, so clear all the tags
                if (btnReadConcurrently.Text == "Start Concurrent Read")
                {
                    txtNotifications.Clear();
                    if (chkAutoClearTagList.Checked)
                        btnClearTagList_Click(null, null);
                }
                // Sanity check: verify that extra selects mode is set to standard
                if (!radStdMode.Checked)
                {
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText(
                        "  Extra selects not supported in concurrent read" + Environment.NewLine +
                        "  mode. Setting extra selects to standard mode." + Environment.NewLine);
                    txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                    txtNotifications.AppendText(Environment.NewLine);
                    radStdMode.Checked = true;
                }
            }
            //Start Concurrent Read
            if (btnReadConcurrently.Text == "Start Concurrent Read")
            {
                bool cancelRead = false;
                // Answering No sets cancelRead, which skips the whole start.
                if (badAntennaSelection && btnReadContinuous.Text == "Read")
                {
                    DialogResult result = MessageBox.Show("The current antenna sequence includes a port without an antenna connected. " +
                                                            "Do you wish to continue reading?", "Antenna Selection Issue", MessageBoxButtons.YesNo);
                    if (result == System.Windows.Forms.DialogResult.No)
                    {
                        messageResult.Clear();
                        cancelRead = true;
                    }
                }

                if (!cancelRead)
                {
                    // Validation fills readStopTime, readerDwellTime and readerSequence, which the
                    // start steps below depend on. Failure returns before any state changes.
                    if (!DoConcurrentReadValidation())
                        return;

                    Console.WriteLine("Concurrent read starting @{0}", DateTime.Now.ToString("mm:ss.ffffff"));

                    // The state must be RUNNING before the readers start. Otherwise a dwell tick
                    // or an InventoryComplete arriving early would take the wrong branch.
                    continuousReadState = ContinuousReadState.RUNNING;

                    OnConcurrentReadStateChanged(ConcurrentReadState.Started);

                    lock (clockLock)
                    {
                        // In the case the user clicked Stop while the startup timer was running, this will
                        // stop tick events and allow the next trigger to Start the clocks..
                        readClocksStarted = false;
                        // This one-shot startup timer fires after 200 ms with CONCURRENT_READING.
                        // StartConcurrentReadClocks later replaces it with the dwell timer.
                        readerDwellTimer = new System.Threading.Timer(StartupClockTimer_Tick, WhichInventoryActive.CONCURRENT_READING, 200, Timeout.Infinite);
                    }
                    if (!InitiateConcurrentRead()) //Start readers inventory loops
                        return;
                }
            }
            else //Stop Concurrent Read
            {
                // User has chosen to stop manually. We just have to wait the remaining dwellTime
                lock (contStopLock)
                {
                    OnConcurrentReadStateChanged(ConcurrentReadState.Stopping);

                    // readerSequence lists reader indexes and ends at the first -1 or at the end
                    // of the array. The same bound is used wherever the readers are walked.
                    for (int ix = 0; ix < readerSequence.Length && readerSequence[ix] != -1; ix++)
                    {
                        readerCollection[readerSequence[ix]].StopContinuousRead();
                    }
                    continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
                }
            }
        }

        /// <summary>
        /// Called on every Success read. readClocksStarted makes only the first call in a cycle
        /// start the timers, and the start path resets it to false.
        /// </summary>
        private void StartConcurrentReadClocks()
        {
            lock (clockLock)
            {
                if (!readClocksStarted)
                {
                    // A period of -1 makes this a one-shot timer. The callback rearms it after
                    // each restart. A dwell of 0 never fires, so the readers read on.
                    readerDwellTimer = new System.Threading.Timer(ConcurrentReadDwellTimer_Tick, null, readerDwellTime == 0 ? Timeout.Infinite : readerDwellTime, Timeout.Infinite);
                    // The seconds timer fires at 1000 ms and then every 1000 ms.
                    // ConcurrentReadStopped stops it by setting the due time to infinite.
                    readTimeTimer.Change(1000, 1000);       //Start up seconds timer - the one that updates the label
                    readClocksStarted = true;
                }
            }
        }

        /// <summary>
        /// Returns false after writing a notification at the first failing check. Later checks and
        /// the file and database opening are skipped.
        /// </summary>
        private bool DoConcurrentReadValidation()
        {

            // First, try to parse the read stop time into an integer. If that fails, tell the user, and return
            // false. Otherwise, unpack it into a member variable (we need it in the other functions) 
            try
            {
                if (txtStopAfter.Text == "")
                    readStopTime = 0;
                else
                {
                    // Blank means 0. A negative or non-numeric value fails the unsigned parse and
                    // is reported.
                    readStopTime = (int)UInt32.Parse(txtStopAfter.Text);
                }
            }

            catch
            {
                txtNotifications.AppendText("Read Stop Time is invalid." + Environment.NewLine);
                txtNotifications.AppendText(" The Read Stop Time must be 0 (or blank) or a positive number." + Environment.NewLine);
                return false;
            }

            // As above, but for dwell time.
            try
            {
                if (txtReaderDwellTime.Text == "")
                    readerDwellTime = 0;
                else
                    readerDwellTime = Int32.Parse(txtReaderDwellTime.Text);

                // Zero is allowed. Negative values and values from 1 to 99 are rejected, and 100
                // and above pass.
                if (readerDwellTime != 0 && readerDwellTime < 100)
                {
                    txtNotifications.AppendText(Environment.NewLine);
                    txtNotifications.AppendText("Reader Dwell Time must be greater than 100 ms." + Environment.NewLine);
                    txtNotifications.AppendText(
                        "    A Reader Dwell Time of 0 can be used to continuously " + Environment.NewLine +
                        "    read just the first checked reader." + Environment.NewLine
                        );
                    return false;
                }
            }
            catch
            {
                txtNotifications.AppendText(Environment.NewLine);
                txtNotifications.AppendText("Reader Dwell Time is invalid. " + Environment.NewLine);
                txtNotifications.AppendText("    Please enter a valid time in milliseconds." + Environment.NewLine);
                return false;
            }

            // Get the array of checked channels for eventual use, if there are any.
            if (!GetReaderSequence())
            {
                txtNotifications.AppendText(Environment.NewLine);
                txtNotifications.AppendText("No readers have been selected. " + Environment.NewLine);
                txtNotifications.AppendText("    Go back to the Configure Readers tab and" + Environment.NewLine);
                txtNotifications.AppendText("    select one or more readers by checking the" + Environment.NewLine);
                txtNotifications.AppendText("    check boxes by the ones you want to use." + Environment.NewLine);
                return false;
            }

            // Raise the minimum number of worker threads. Get a quick baseline count first.
            int workerMin, ioMin;
            ThreadPool.GetMinThreads(out workerMin, out ioMin);
            Console.WriteLine("Minimum: # Worker Threads {0}", workerMin);
            // The pool minimum is raised to 32 worker and 8 I/O threads. The baseline is only
            // logged and is not restored.
            ThreadPool.SetMinThreads(32, 8);

            // Now try to open a file for writing, if the user hit "Save Info" checkbox
            if (!VerifyAndOpenTagInfoSaveFile())
                return false;
            // The final result is whatever opening the database returns, after the save file step
            // has passed.
            return OpenDatabaseForRead();
        }

        /// <summary>
        /// Runs on a timer thread. It changes state only from RUNNING, so a tick after a user stop
        /// does nothing.
        /// </summary>
        private void ConcurrentReadDwellTimer_Tick(object obj)
        {
            Console.WriteLine("We should stop now!");
            lock (contStopLock)
            {
                // At this point, all the readers should be running. Or at least one. What they will do is move on to the next channel (or the 
                // next readerDwellTime in the case where we have just 1 channel),
                // on their next timeout. We use timeouts to check for this shift condition because since there's no tag activity,
                // this is the only way a reader can break out of its inventory loop.
                if (continuousReadState == ContinuousReadState.RUNNING)
                {
                    // The state is set before the readers are told to stop. Each reader's
                    // InventoryComplete then takes the DWELL_TIME_STOP branch, and the last one
                    // restarts the cycle.
                    continuousReadState = ContinuousReadState.DWELL_TIME_STOP;
                    for (int ix = 0; ix < readerSequence.Length && readerSequence[ix] != -1; ix++)
                        readerCollection[readerSequence[ix]].StopContinuousRead();
                }
            }
        }

        #region Concurrent Read Mode callbacks and methods
        /// <summary>
        /// Starts every reader in readerSequence with the shared callback. It is called both from
        /// the Start click and from the last reader's InventoryComplete during a dwell restart. Any
        /// exception is logged and returns false.
        /// </summary>
        public bool InitiateConcurrentRead()
        {
            try
            {
                lock (activeReaderLock)
                {
                    // The count is reset and then raised once per reader started. Each of those
                    // readers later decrements it once on InventoryComplete, and reaching zero
                    // marks the last one.
                    activeReaderCount = 0;
                }

                for (int ix = 0; ix < readerSequence.Length && readerSequence[ix] != -1; ix++)
                {
                    lock (activeReaderLock)
                    {
                        activeReaderCount++;
                    }
                    // The reader's own index is stored in its Tag. The callback copies it into
                    // each SensorInfo so that queued reads identify their reader.
                    readerCollection[readerSequence[ix]].Tag = (ushort)readerSequence[ix];

                    readerCollection[readerSequence[ix]].ChangeSensorReadCallback(ConcurrentReadCallbackWithReaderParam);

                    readerCollection[readerSequence[ix]].StartContinuousRead(chkFastTidActive.Checked, chkIncludeReaderTimestamp.Checked);
                }
                // BeginInvoke does not wait for the UI thread. The method is also called from a
                // reader callback thread that holds contStopLock during a dwell restart, while a
                // Stop click on the UI thread may be waiting for that lock.
                this.BeginInvoke(new MethodInvoker(() => 
                {
                    txtNotifications.AppendText("Concurrent Read Started: " + DateTime.Now.ToString() + Environment.NewLine);
                    lblContReadIP.Text = "Multi-Reader";
                }));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues the final SensorInfo, then on the UI thread disables the seconds and dwell timers
        /// by setting infinite due times and raises Stopped.
        /// </summary>
        private void ConcurrentReadStopped(SensorInfo sensorInfo)
        {
            sensorInfoQueue.Enqueue(sensorInfo);
            // BeginInvoke, as the caller holds contStopLock, which a Stop click on the UI thread
            // may be waiting for.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                readTimeTimer.Change(Timeout.Infinite, 1000);
                readerDwellTimer.Change(Timeout.Infinite, 5000);
                OnConcurrentReadStateChanged(ConcurrentReadState.Stopped);
            })
                );
        }

        /// <summary>
        /// Runs on reader threads. Reads go to sensorInfoQueue for later processing, and only
        /// InventoryComplete touches the shared cycle state. Other statuses are ignored.
        /// </summary>
        public void ConcurrentReadCallbackWithReaderParam(SensorInfo sensorInfo, RFIDReader tagReader, Object obj)
        {
            sensorInfo.Tag = tagReader.Tag;
            switch (sensorInfo.status)
            {
                case RFIDStatus.FirstValidRead:    //Add it to the queue.
                    sensorInfoQueue.Enqueue(sensorInfo);
                    break;

                case RFIDStatus.Success: // Add it to the queue and start the UI clocks
                    sensorInfoQueue.Enqueue(sensorInfo);
                    StartConcurrentReadClocks();
                    break;
                case RFIDStatus.InventoryComplete:  //We're at the end of the Continuous Read Loop. tag should indicate which reader we are. Handle this property that that reader stops, or starts it up again.
                    // The receive timeout is reset before waiting for contStopLock, which a Stop
                    // click or a dwell tick may be holding.
                    tagReader.ResetReceiveTimeout();
                    lock (contStopLock)
                    {
                        Console.WriteLine("RFIDStatus {0}", sensorInfo.status);
                        switch (continuousReadState)
                        {
                            case ContinuousReadState.DWELL_TIME_STOP:
                                // A break inside the lock leaves the whole switch and releases the
                                // lock. Every reader but the last therefore just returns. With
                                // three readers, the third InventoryComplete brings the count to 0
                                // and runs the restart.
                                lock (activeReaderLock)
                                {
                                    activeReaderCount--;
                                    if (activeReaderCount > 0)
                                        break;
                                }
                                // We've hit a readerDwellTime stop in the clock timer. Need to let all the readers
                                // finish up before we start again. The last reader to come by here
                                // starts them all again.
                                InitiateConcurrentRead();
                                // The state goes back to RUNNING and the one-shot dwell timer is
                                // rearmed for another readerDwellTime.
                                continuousReadState = ContinuousReadState.RUNNING;
                                readerDwellTimer.Change(readerDwellTime, Timeout.Infinite);
                                break;
                            case ContinuousReadState.USER_ISSUED_STOP:
                                // We've been issued a user stop while the inventory loop was spinning
                                // run down. We need to wait for the last thread to come through here and then
                                // have the main thread re-enable the Start button (well, we need to make the main thread to that
                                // but we'll accomodate it here)
                                lock (activeReaderLock)
                                {
                                    activeReaderCount--;
                                    if (activeReaderCount > 0)
                                        break;
                                }
                                ConcurrentReadStopped(sensorInfo);
                                continuousReadState = ContinuousReadState.IDLE;
                                break;
                            // Reached in RUNNING or IDLE, when a reader ends its inventory without
                            // a dwell or user stop. The cycle ends here without counting down the
                            // other readers.
                            default:
                                //We reached to the end of the reader dwellTime.
                                Console.WriteLine("Reader completed timed inventory.");
                                ConcurrentReadStopped(sensorInfo);
                                continuousReadState = ContinuousReadState.IDLE;
                                break;
                        }
                    }
                    break;
            }

        }

        #endregion

        #region Engineering Tab

        /// <summary>
        /// Subscribes the engineering reply handlers to a reader's events. The contWave reply is
        /// handled inline and only reports whether CW is on or off.
        /// </summary>
        private void RegisterEngineerFormCallbacks(AsyncReader reader)
        {
            reader.SetEngineeringValueReply += DisplayEngineeringCommandStatus;
            reader.EngineeringValueReplyException += DisplayEngineeringCommandException;
            reader.GetHoppingTableReply += DisplayHoppingTable;
            reader.Get5980RegisterValueReply += Display5980RegisterContents;
            reader.GetEthernetRegisterValueReply += DisplayEthernetRegisterValue;
            reader.GetPortReturnLossReply += DisplayPortReturnLoss;
            reader.GetMtiRegisterContentsReply += DisplayMtiRegisterContents;
            reader.GetFirmwareStateInfoReply += DisplayFirmwareStateInfo;
            reader.GetReaderDateAndTimeReply += DisplayReaderDateTime;
            reader.GetRegionSettingReply += DisplayRegionSetting;
            reader.GetRegionSettingStringReply += DisplayRegionSettingString;
            reader.GetDrmStateReply += UpdateDrmToggleButton;
            reader.GetFreqHopTimeReply += UpdateFreqHopTime;
            reader.SetFreqHopTimeReply += DisplayFreqHopTimeSettingStatus;
            reader.GetSjcSetupReply += DisplaySjcSettings;
            reader.GetSelectParametersReply += DisplaySelectParameters;
            reader.GetAfecModeReply += DisplayAfecMode;
            reader.HandleHttpResponse += DisplayHttpResponse;
            reader.GetMemoryContentsReply += DisplayMemoryContents;
            reader.GetContWaveSettingReply += (status, cwOn, caller) => DisplayEngineeringMessage("CW Setting is " + (cwOn ? "On" : "Off"));
        }

        /// <summary>
        /// When no caller is passed, the compiler supplies the calling member's name. Reply
        /// handlers forward the caller they received instead.
        /// </summary>
        public void DisplayEngineeringCommandStatus(RFIDStatus status, [CallerMemberName]string caller = null) =>
            DisplayEngineeringMessage(CC2Str(caller)+" "+ (status == RFIDStatus.Success ? "succeeded" : "failed"));

        public void DisplayEngineeringCommandException(Exception ex, [CallerMemberName] string caller = null) =>
            DisplayEngineeringMessage(CC2Str(caller) + " exception: " + ex.Message);

        /// <summary>
        /// Replaces the region list with the names available for the given module type.
        /// </summary>
        public void SetupRegionComboBox(MODULE_TYPE modType)
        {
            
            cbxRegionCode.Items.Clear();
            cbxRegionCode.Items.AddRange(RFIDReader.GetRegionNameList(modType));
        }

        private void btnSetRegionCode_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            string regionName = (string)cbxRegionCode.SelectedItem;

            // The format arguments are out of order on purpose: {0} is the address, {2} the
            // numeric code and {1} the name. This prints "... for <address> to (<code>) <name>".
            DisplayEngineeringMessage(string.Format("Setting Region Code for {0} to ({2}) {1}", gIPAddress, regionName, RFIDReader.GetRegionCode(regionName)));
            // For a reader with a module type other than NONE, a region name containing one of
            // these six countries, checked in uppercase, is first programmed as a custom region
            // and then selected as "Custom". Other names are set directly.
            if (readerCollection[activeReaderIndex].modType != MODULE_TYPE.NONE &&
                new string[] {"INDONESIA", "MALAYSIA", "PHILIPPINES", "SINGAPORE", "THAILAND", "VIETNAM"}.Any(s=>regionName.ToUpper().Contains(s)))
            {
                ActiveReader.ProgramCustomRegion(regionName);
                ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode("Custom"));
            }
            else
            {
                ActiveReader.SetRegionSetting(RFIDReader.GetRegionCode(regionName));
            }
            // Both region queries are sent after setting, so that the reply handlers refresh the
            // combo box and the region text.
            readerCollection[activeReaderIndex].GetRegionSetting();
            readerCollection[activeReaderIndex].GetRegionSettingString();
        }

        private void btnClearEngineeringMessageList_Click(object sender, EventArgs e)
        {
            txtEngineeringMessages.Clear();
        }

        private void btnGetRegionCode_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            DisplayEngineeringMessage(string.Format("Getting Region Code for {0}", gIPAddress));
            readerCollection[activeReaderIndex].GetRegionSetting();
            readerCollection[activeReaderIndex].GetRegionSettingString();
        }

        /// <summary>
        /// On success, selects the combo entry whose text exactly matches the returned region name.
        /// FindStringExact gives -1 when none matches, which clears the selection. The status line
        /// is written after the UI update.
        /// </summary>
        private void DisplayRegionSetting(RFIDStatus status, byte regionCode, string caller) {
            this.Invoke(new MethodInvoker(() =>
           {
               if( status== RFIDStatus.Success )
               {
                    try
                    {
                        string regionName = RFIDReader.GetRegionName(regionCode);
                        cbxRegionCode.SelectedIndex = cbxRegionCode.FindStringExact(regionName);
                    }catch(Exception ex)
                    {
                        DisplayEngineeringMessage(ex.Message);
                    }
               }
           }));
           DisplayEngineeringCommandStatus(status, caller);
        }

        [Helper]
        private void DisplayRegionSettingString(RFIDStatus status, string regionSettingString, string caller)
        {
            DisplayEngineeringMessage("Region: " + regionSettingString);
            DisplayEngineeringCommandStatus(status, caller);
        }

        private void btnUpdateFrequencyTable_Click(object sender, EventArgs e)
        {
            if (!SetupCommunications(false)) return;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Txt file (*.txt)|*.txt|All files (*.*)|*.*";
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.Title = "Read Hopping Frequency Table";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string Line = "";
                    HoppingTable hoppingTable = new HoppingTable();
                    hoppingTable.numberOfFreqs = 0;
                    // Each line must be one unsigned decimal frequency. A blank or non-numeric
                    // line, or more lines than frequencies can hold, throws before anything is
                    // sent to the reader, and the file is closed.
                    using (StreamReader sr = new StreamReader(ofd.FileName))
                        while ((Line = sr.ReadLine()) != null)
                            hoppingTable.frequencies[hoppingTable.numberOfFreqs++] = Convert.ToUInt32(Line);
                    // The table is sent and then read back. DisplayHoppingTable shows what the
                    // reader reports rather than what the file held.
                    messageResult.Clear();
                    readerCollection[activeReaderIndex].SetTestFrequency(hoppingTable);
                    readerCollection[activeReaderIndex].GetHoppingTable();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists each returned frequency on the UI thread. A table with zero entries shows a note
        /// in place of an empty list.
        /// </summary>
        [Helper]
        private void DisplayHoppingTable(RFIDStatus status, HoppingTable hoppingTable, string caller)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                this.txtNumFreqs.Text = hoppingTable.numberOfFreqs.ToString();
                this.lstHoppingFrequencies.Items.Clear();
                if (hoppingTable.numberOfFreqs > 0)
                {
                    for (int i = 0; i < hoppingTable.numberOfFreqs; i++)
                    {
                        this.lstHoppingFrequencies.Items.Add(hoppingTable.frequencies[i].ToString());
                    }
                }
                else
                {
                    this.lstHoppingFrequencies.Items.Add("Using MTI Region Hopping Table");
                }
            })
                );
        }

        private void btnRead5980Register_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;
            messageResult.Clear();
            uint regToRead;
            // The register id is read as hex, and the cast below keeps only its low byte, so "1FF"
            // selects register 0xFF.
            bool success = uint.TryParse(txt5980Register.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out regToRead);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }
            readerCollection[activeReaderIndex].Get5980RegisterContents((byte)regToRead);
        }

        /// <summary>
        /// Shows the returned register byte in uppercase hex without padding, so 10 appears as "A".
        /// </summary>
        [Helper]
        private void Display5980RegisterContents(RFIDStatus status, byte registerValue, string caller) => DoInvokedUpdate<byte>(x=>lbl5980ValueRead.Text = x.ToString("X"), registerValue);
        private void btnWrite5980Register_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            uint regToWrite;
            // Both the register and the value are parsed as hex and cut to their low byte. The
            // first parse failure is reported and nothing is written.
            bool success = uint.TryParse(txt5980Register.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out regToWrite);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            uint valToWrite;
            success = uint.TryParse(txt5980ValueToWrite.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out valToWrite);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted value. Please enter a hex value");
                return;
            }
            readerCollection[activeReaderIndex].Write5980Register((byte)regToWrite, (byte)valToWrite);
        }

        /// <summary>
        /// Sends the SRAM reprogram command once the connection check passes. The command takes no
        /// input.
        /// </summary>
        private void btnReprogram23880_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            readerCollection[activeReaderIndex].Reprogram23880SRAM();
        }

        private void btnReadEthChipRegister_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            uint regToRead;
            // The register id is parsed as hex and cut to one byte, just as for the 5980 register
            // read.
            bool success = uint.TryParse(txtEthChipRegister.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out regToRead);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }
            readerCollection[activeReaderIndex].ReadEthernetChipRegister((byte)regToRead);
        }

        /// <summary>
        /// Shows the returned Ethernet register byte in uppercase hex without padding.
        /// </summary>
        [Helper]
        private void DisplayEthernetRegisterValue(RFIDStatus status, byte registerValue, string caller) => DoInvokedUpdate<byte>(x => lblEthRegReadValue.Text = x.ToString("X"), registerValue);
        /// <summary>
        /// Register, value and mask are each parsed as hex and cut to one byte. The first failure
        /// reports and returns before anything is sent.
        /// </summary>
        private void btnWriteEthChipRegister_Click(object sender, EventArgs e)
        {
            // Make sure we are connected to the reader.
            if (!SetupCommunications(false))
                return;

            messageResult.Clear();
            uint regtoWrite;
            bool success = uint.TryParse(txtEthChipRegister.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out regtoWrite);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted register id. Please enter a hex value");
                return;
            }

            uint valueToWrite;
            success = uint.TryParse(this.txtEthChipWriteValue.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out valueToWrite);
            if (!success)
            {
                DisplayEngineeringMessage("Improperly formatted register value. Please enter a hex value");
                return;
            }

            uint dataMask;
            success = uint.TryParse(this.txtEthChipWriteMask.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out dataMask);
            if (!success)
            {
                txtEngineeringMessages.AppendText("Improperly formatted data mask. Please enter a hex value");
                return;
            }

            // The call takes the mask before the value, which is the reverse of the order the
            // fields are read in above.
            readerCollection[activeReaderIndex].WriteEthernetRegister((byte)regtoWrite, (byte)dataMask, (byte)valueToWrite);
        }

        #endregion
    }
}
