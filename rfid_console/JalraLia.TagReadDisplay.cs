/*
 * Turns asynchronous reader callbacks and queued sensor data into updates of the tag list view,
 * the tag-read log file and the database. The settings callbacks form a chain for commissioning.
 * GetReaderSettingsHandler builds newSettings on the UI thread and sends them to the reader.
 * SetReaderSettingsHandler starts a continuous read on that same reader, and
 * RestoreContinuousReadSetup later sends the saved oldSettings back. TagListUpdateTimer_Tick
 * drains sensorInfoQueue on the UI thread under lockObject and dispatches each item by exact type
 * to the tag, GPS or IMU display routines. Those routines share the list rows, the antUniqueEPCs
 * and uniqueEPCs records and the running totals. Button text containing "Stop" is the shared
 * signal that a read is active: the state handlers set it, and the tick reads it to report buffer
 * draining and read completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using RFID.Reader;

using AsyncRFIDReader;
using RFID.RFIDEngineeringReader;
using System.Net.Sockets;
using System.Security.Cryptography;

using rfid_console.Properties;

namespace rfid_console
{
    public partial class JalraLia : System.Windows.Forms.Form
    {
        // this is the callback routine for the asynchronous reading of the current reader settings
        // basically, it sets the new reader settings and calls the 'Set...' function
        [Helper]
        void GetReaderSettingsHandler(RFIDStatus status, CommissioningReaderSettings oldSettings, string caller)
        {
            // The parameter shadows the field, so this stores a CommissioningReaderSettings built
            // from the settings just read into the form's oldSettings field.
            // RestoreContinuousReadSetup later hands that object to ResetReaderSettings. It
            // happens before any thread check, so every call stores it.
            this.oldSettings = new CommissioningReaderSettings(oldSettings);

            // Everything past this point runs only when the callback arrives off the UI thread. A
            // call made on the UI thread stores oldSettings and nothing else, so no settings are
            // sent and no read starts.
            if (InvokeRequired)
            {
                // newSettings is created before the Invoke because the UI delegate fills it and
                // the write below sends it after Invoke has returned.
                newSettings = new CommissioningReaderSettings();

                // Invoke blocks until the delegate has finished on the UI thread, so the combo box
                // values are in newSettings before SetReaderSettings is called.
                Invoke(new MethodInvoker(() =>
                                {
                                    // On failure the problem report comes from the oldSettings
                                    // parameter, not the field, and newSettings stays as
                                    // constructed. The status check after the Invoke then skips
                                    // the write.
                                    if (status != RFIDStatus.OPERATION_COMPLETE)
                                    {
                                        txtWriteTagsMessages.AppendText(oldSettings.problemReport + System.Environment.NewLine);
                                    }
                                    else
                                    {
                                        // readTime 1000 and gapTime 10 are fixed values set on
                                        // every successful pass, whatever the form shows.
                                        newSettings.readTime = 1000;
                                        newSettings.gapTime = 10;

                                        // set power option
                                        string inputReadPowerLevelText = cbxCommissioningPowerLevel.Items[cbxCommissioningPowerLevel.SelectedIndex].ToString();
                                        // Both power boxes need a selection: with SelectedIndex at
                                        // -1, Items[SelectedIndex] throws
                                        // ArgumentOutOfRangeException inside the Invoke.
                                        string inputWritePowerLevelText = cbxCommissioningWritePowerLevel.Items[cbxCommissioningWritePowerLevel.SelectedIndex].ToString();

                                        // Double.Parse uses the current culture and throws
                                        // FormatException on text that is not a number, so the
                                        // item text must use the culture's decimal separator.
                                        double inputReadPowerLevel = System.Double.Parse(inputReadPowerLevelText);
                                        double inputWritePowerLevel = System.Double.Parse(inputWritePowerLevelText);

                                        // The same read power and the same write power go into
                                        // indices 0 to 3, so both arrays must hold at least four
                                        // entries.
                                        for (int powerIndex = 0; powerIndex < 4; powerIndex++)
                                        {
                                            newSettings.readPowers[powerIndex] = inputReadPowerLevel;
                                            newSettings.writePowers[powerIndex] = inputWritePowerLevel;
                                        }

                                        // antenna cycle option
                                        byte[] antennaList = new byte[1] { (byte)cbxWriteStationAntenna.SelectedIndex };

                                        // The sequence holds one antenna, whose number is the
                                        // combo box index cast to a byte: the third item (index 2)
                                        // gives antenna 2. The first argument is 1, the length of
                                        // antennaList.
                                        newSettings.SetAntennaSequence((byte)1, antennaList);
                                    }
                                }));


                // Only a complete settings read leads to the write, made here on the callback's
                // thread after the Invoke. A failed read ends the chain at this point.
                if (status == RFIDStatus.OPERATION_COMPLETE)
                    readerCollection[readerSequence[readerSequenceIndex]].SetReaderSettings(newSettings);
            }
        }

        // this is the callback routine for the asynchronous writing of the current reader settings; on success continuous read is started
        [Helper]
        void SetReaderSettingsHandler(RFIDStatus status, string problemReport, string caller)
        {
            // Only the error report is marshalled to the UI thread, and an empty problemReport is
            // not shown even on failure.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() =>
                                {
                                    if (status != RFIDStatus.OPERATION_COMPLETE && problemReport != "")
                                    {
                                        txtWriteTagsMessages.AppendText(problemReport + System.Environment.NewLine);
                                    }
                                }));
            }

            // This runs on whatever thread called, so on success the continuous read starts on the
            // reader now at readerSequence[readerSequenceIndex]. The fast-TID and reader-timestamp
            // options are taken from the check boxes at this moment.
            if (status == RFIDStatus.OPERATION_COMPLETE)
                readerCollection[readerSequence[readerSequenceIndex]].StartContinuousRead(chkFastTidActive.Checked,
                                                                                          chkIncludeReaderTimestamp.Checked);
        }

        /// <summary>
        /// Subscribers are reached through OnReadTagTimerTick, which does nothing when none are
        /// attached.
        /// </summary>
        public event EventHandler<int>           ReadTagTimerTick;
        protected virtual void OnReadTagTimerTick(int e) => ReadTagTimerTick?.Invoke(this, e);

        /// <summary>
        /// Raised by DisplayTagData after each complete tag read, carrying the running total and
        /// unique counts together.
        /// </summary>
        public event EventHandler<TagInfoData>   TagCountInfo;
        protected virtual void OnTagCountInfo(TagInfoData tagData) => TagCountInfo?.Invoke(this, tagData);

        /// <summary>
        /// Dispatches sensor data received during a continuous read to the matching display routine.
        /// * A cancelled read closes the tag read log file and the database connection.
        /// </summary>
        /// <param name="sensorInfo"></param>
        void DisplayContTagData(SensorInfo sensorInfo)
        {
            // A cancelled status closes the read's outputs on the UI thread. The log file is
            // closed and set to null, and the database connection is closed only when writes were
            // enabled. Nothing is displayed for this item.
            if (sensorInfo.status == RFIDStatus.OPERATION_CANCELLED)
            {
                Invoke(new MethodInvoker(() =>
                                            {
                                                if (tagReadLogFile != null)
                                                {
                                                    tagReadLogFile.Close();
                                                    tagReadLogFile = null;
                                                }
                                                if (dbConnection.dbWritesEnabled)
                                                {
                                                    dbConnection.CloseConnection();
                                                }
                                            }));
                return;
            }

            // Dispatch compares exact runtime types. A subclass of TagReadInfo, GPSInfo, IMUInfo
            // or ErrorInfo matches no branch and is dropped without notice, as is any other
            // SensorInfo type.
            Type type = sensorInfo.GetType();

            if (type.Equals(typeof(TagReadInfo)))
            {
                DisplayTagData(sensorInfo as TagReadInfo);
            }
            else if (type.Equals(typeof(GPSInfo)))
            {
                DisplayGPSData(sensorInfo as GPSInfo);
            }
            else if (type.Equals(typeof(IMUInfo)))
            {
                DisplayIMUData(sensorInfo as IMUInfo);
            }
            else if (type.Equals(typeof(ErrorInfo)))
            {
                // Error items go to the console only, never to the list view.
                Console.WriteLine(((ErrorInfo)sensorInfo).errorText);
            }
        }

        /// <summary>
        /// Updates the display for one tag read. That covers a total row per reader and antenna, a
        /// per-EPC row in detailed view, the antUniqueEPCs and uniqueEPCs records, the overall
        /// totals row, the log file and the database. Total-row and overall counters change only on
        /// complete reads.
        /// </summary>
        void DisplayTagData(TagReadInfo readInfo)
        {
            // reconstruct the actual PC value from the PC high & low bytes
            if (chkDispPC.Checked)
            {
                // With PC 0x3000 the high byte gives "30" and the low byte "00", so an EPC X
                // becomes "30-00-X". The EPC is replaced in readInfo itself, so list keys,
                // records, log lines and database rows all carry the prefix.
                string msbPC = (readInfo.PC >> 8).ToString("X2");
                string lsbPC = (readInfo.PC & 0xFF).ToString("X2");
                string pcValString = msbPC + "-" + lsbPC + "-" + readInfo.EPC;

                readInfo.EPC = pcValString;
            }

            // EPICPower runs only when _gValidCustomerKey is set and console decoding is checked,
            // and it receives readInfo after any PC prefix was added.
            if (_gValidCustomerKey && chkDecodeOnConsole.Checked)
            {
                EPICPower(readInfo);
            }

            if (chkOnlyWriteToFile.Checked)
            {
                // File-only mode skips list updates, counters and database writes.
                WriteContTagData(readInfo);
                return;
            }

            // All list, record, counter and log work below happens inside one Invoke. Reached from
            // TagListUpdateTimer_Tick, this is already on the UI thread, where Control.Invoke runs
            // the delegate directly.
            Invoke(new MethodInvoker(() =>
            {
                // readInfo.Tag holds the reader number as a boxed ushort. A null Tag means reader
                // 0, and a boxed value of another type would fail the unboxing cast.
                ushort readerNum = 0;

                if (readInfo.Tag != null)
                    readerNum = (ushort)readInfo.Tag;

                // displayOffset shifts every column after the EPC by one when the XPC1 column is
                // shown. RSSI is in column 3+offset and the read count in 4+offset. The unique
                // count is in 5+offset, first and last read in 6+offset and 7+offset, and the
                // status in 8+offset.
                int displayOffset = chkDispXpc1.Checked ? 1 : 0;

                // The default module type is used for the antenna label when readerCollection
                // gives no usable entry for readerNum. The empty catch swallows any lookup
                // exception.
                MODULE_TYPE modType = MODULE_TYPE.MODULE_THINGMAGIC_MICRO;
                try
                {
                    modType = readerCollection[readerNum].modType;
                }
                catch { }

                // Row keys start with the reader and antenna as two-digit hex: reader 1, antenna
                // 10 gives "01-0A-".
                string key = String.Format("{0:X2}-{1:X2}-", readerNum, readInfo.antennaNumber);
                string keyValueString = "";
                ListViewItem item = null;
                bool creatingNewItem = false;
                int msgCount = 0;
                string timeStampString = readInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT);
                // The time columns show timeStampString from its twelfth character on, while the
                // database gets the whole string.
                string timeStamp = timeStampString.Substring(11);

                // try to find list item for main 'total' row for reader/antenna;
                // if not found then create the item
                keyValueString = key + " Antenna Total";
                // Find with searchAllSubItems false matches on item Name, which AddNewTagListItem
                // sets to the key. Only the first match is used.
                var sameAntenna = lstTagDisplay.Items.Find(keyValueString, false);

                // if item exists in list, get reference; otherwise, add new item to list
                if (sameAntenna.Length != 0)
                {
                    item = sameAntenna[0];
                }
                else
                {
                    // A new total row gets, after the reader number, the antenna label and
                    // "Antenna Total". Then come an optional blank XPC cell, a blank RSSI cell,
                    // and read and unique counts of "0" that the complete-read code below
                    // increments.
                    item = AddNewTagListItem(readerNum, keyValueString);

                    // add extra columns to new listview item
                    item.SubItems.Add(GetAntennaStringFromNumber(modType, readInfo.antennaNumber));
                    item.SubItems.Add("Antenna Total");

                    // for m5e type readers if two columns for PC 1 then add extra row 
                    if (displayOffset == 1)
                        item.SubItems.Add("");

                    item.SubItems.Add("");
                    item.SubItems.Add("0");
                    item.SubItems.Add("0");
                }

                // Empty EPCs and EPCs beginning "Bad" stop here, after the total row exists but
                // before any count changes.
                if (readInfo.EPC.Length == 0 || readInfo.EPC.Substring(0,3) == "Bad")
                {
                    return;
                }

                // look for matching EPC row
                keyValueString = key + readInfo.EPC;
                // The per-tag key is the reader/antenna prefix plus the EPC. The same string keys
                // antUniqueEPCs, so a row and its record share one key.
                sameAntenna = lstTagDisplay.Items.Find(keyValueString, false);

                // An existing row is refreshed only in detailed view. Without detailed view, no
                // per-tag rows are kept during the read, and the record in antUniqueEPCs is
                // updated in the next branch instead.
                if (sameAntenna.Length != 0 && chkDetailedView.Checked)
                {
                    ListViewItem sameEPCItem = sameAntenna[0];
                    // Each per-tag row carries its TagDataCache in Tag, placed there when the row
                    // was made.
                    var cache = (TagDataCache)sameEPCItem.Tag;

                    // For an incomplete read, the cached RSSI replaces the read's value before
                    // Update, so the cache is updated with its own current value.
                    if (readInfo.status != RFIDStatus.OPERATION_COMPLETE)
                        readInfo.RSSI = cache.rssi;

                    cache.Update(readInfo.RSSI);

                    // reconstruct the PC/XPC byte value 
                    byte[] XPC1Bytes = BitConverter.GetBytes(readInfo.XPC1);

                    // GetBytes gives the host's byte order. Reversing on little-endian hosts puts
                    // the most significant byte first, so a 16-bit 0x1234 prints as "12-34" on any
                    // host.
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(XPC1Bytes);

                    if (displayOffset == 1)
                        sameEPCItem.SubItems[3].Text = BitConverter.ToString(XPC1Bytes);

                    // RSSI (one decimal) and count come from the cache, not from this read, and
                    // only the last-read time changes. The first-read column keeps its value.
                    sameEPCItem.SubItems[displayOffset + 3].Text = cache.rssi.ToString("0.0");
                    sameEPCItem.SubItems[displayOffset + 4].Text = cache.count.ToString();
                    sameEPCItem.SubItems[displayOffset + 7].Text = timeStamp;

                    // A tag not yet read completely has no record to annotate from.
                    if (antUniqueEPCs.ContainsKey(keyValueString))
                    {
                        // GetEpicAnnotations works from the stored TagObject and gives the status
                        // text and row colour, refreshed on every read of a key that has a record.
                        GetEpicAnnotations(antUniqueEPCs[keyValueString], out String epicSensorStatus,
                                                                          out int EPCDataLengthInChars,
                                                                          out Color annotationColor);

                        sameEPCItem.ForeColor = annotationColor;
                        sameEPCItem.SubItems[displayOffset + 8].Text = epicSensorStatus;
                    }
                }
                else if (antUniqueEPCs.ContainsKey(keyValueString))
                {
                    // Taken when the key has a record and no detailed row was refreshed. Count,
                    // last-read time and RSSI go into the record, which UpdateListOnReadDone later
                    // turns into a row. This also runs for incomplete reads, so they are counted
                    // in the record.
                    antUniqueEPCs[keyValueString].count++;
                    antUniqueEPCs[keyValueString].lastRead = timeStamp;
                    antUniqueEPCs[keyValueString].RSSI = readInfo.RSSI;
                }
                else
                {
                    // First sighting of this reader/antenna/EPC key, meaning it has no record yet.
                    // In detailed view a row is inserted at once, in key order.
                    if (chkDetailedView.Checked)
                    {
                        // new tag item with same reader/antenna but differing EPC - add listing
                        ListViewItem newItem = AddNewTagListItem(readerNum, keyValueString);

                        // reconstruct the PC/XPC byte value 
                        byte[] XPC1Bytes = BitConverter.GetBytes(readInfo.XPC1);

                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(XPC1Bytes);

                        // name the items after the epc key value for later retrieval
                        newItem.Name = keyValueString;

                        // save record in listview item Tag property
                        newItem.Tag = new TagDataCache(readInfo.RSSI);

                        // DecodeEpicErrorInfo takes the sensor status and the two flags by ref and
                        // returns the text placed in the new row's last column.
                        int sensorStatus = readInfo.sensorStatus;
                        bool hadTempInfo = false;
                        bool hadECCInfo = false;

                        string epicErrorString = DecodeEpicErrorInfo(ref sensorStatus,
                                                                     ref hadTempInfo, ref hadECCInfo);

                        // The two layouts differ only by the XPC1 text after the EPC. The count
                        // starts at "1", the unique cell is blank, and first and last read both
                        // hold this read's time.
                        if (displayOffset == 1)
                            newItem.SubItems.AddRange(new string[]
                            {
                                GetAntennaStringFromNumber(modType, readInfo.antennaNumber),
                                readInfo.EPC, BitConverter.ToString(XPC1Bytes),
                                readInfo.RSSI.ToString(), "1", "", timeStamp, timeStamp,
                                epicErrorString
                            });
                        else
                            newItem.SubItems.AddRange(new string[]
                            {
                                GetAntennaStringFromNumber(modType, readInfo.antennaNumber),
                                readInfo.EPC,
                                readInfo.RSSI.ToString(), "1", "", timeStamp, timeStamp,
                                epicErrorString
                            });
                    }

                    // if unique options are enabled, need to note this also: this branch is the
                    // first read of the reader/antenna/EPC key, so each antenna counts the EPCs
                    // new to it.
                    creatingNewItem = true;

                    // record by unique ants and EPC

                    if(radFirstReads.Checked)
                    {
                        // With first-reads recording, setting 1 is saved on each first sighting
                        // and a log line is written whatever the read status.
                        Settings.Default.TagRecordSetting = 1;
                        Settings.Default.Save();

                        // Every log write in this file locks on the tagReadLogFile object itself.
                        lock (tagReadLogFile)
                        {
                            // Elapsed time is the read timestamp's ticks minus startTickCount, so
                            // startTickCount must be in DateTime ticks. hh shows only the hours
                            // component, so whole days are not printed. For example, 1 h 2 min
                            // 3.456 s for reader 1, antenna 2, RSSI -55.3 gives "01:02:03.456, 1,
                            // 2, <EPC>, -55.3".
                            TimeSpan relativeTimeSpan = new TimeSpan(readInfo.timeStamp.Ticks - startTickCount);

                            tagReadLogFile.WriteLine(String.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                                                                    relativeTimeSpan, readerNum, readInfo.antennaNumber, readInfo.EPC,
                                                                    readInfo.RSSI));
                        }
                    }
                }

                // check if this is a completed read and if we need to save it
                if (readInfo.status == RFIDStatus.OPERATION_COMPLETE)
                {
                    // record all reads, including multiple reads
                    if (radRecordAll.Checked)
                    {
                        // Record-all writes a line for every complete read, repeats included, and
                        // saves setting 2 each time.
                        Settings.Default.TagRecordSetting = 2;
                        Settings.Default.Save();

                        lock (tagReadLogFile)
                        {
                            TimeSpan relativeTimeSpan = new TimeSpan(readInfo.timeStamp.Ticks - startTickCount);

                            tagReadLogFile.WriteLine(String.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                                                                    relativeTimeSpan, readerNum, readInfo.antennaNumber, readInfo.EPC,
                                                                    readInfo.RSSI));
                        }
                    }

                    // The database gets the full timestamp string, not the shortened time shown in
                    // the list.
                    if (dbConnection.dbWritesEnabled)
                    {
                        dbConnection.WriteDbRecord(readerNum,
                                                   readInfo.antennaNumber,
                                                   readInfo.EPC,
                                                   timeStampString);
                    }

                    // update the overall totals in the first row
                    ListViewItem totalsRow = lstTagDisplay.Items[0];

                    // Row 0 of lstTagDisplay is the overall totals row, and AddNewTagListItem
                    // never inserts before it. Every complete read counts here, repeats included.
                    totalReadCount++;
                    totalsRow.SubItems[displayOffset + 4].Text = totalReadCount.ToString();

                    // A reader/antenna/EPC record is created only by a complete read. Until one
                    // arrives, each read of that key takes the first-sighting branch again.
                    if (!antUniqueEPCs.ContainsKey(keyValueString))
                    {
                        TagObject newUnqITag = new TagObject();

                        // save record of unique EPC                          
                        newUnqITag.readerNumber = readerNum;
                        newUnqITag.antennaNumber = readInfo.antennaNumber;
                        newUnqITag.EPC = readInfo.EPC;

                        // reconstruct the PC/XPC byte value 
                        byte[] XPC1Bytes = BitConverter.GetBytes(readInfo.XPC1);

                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(XPC1Bytes);

                        // Stored as the same most-significant-first text that detailed rows show.
                        newUnqITag.XPC1 = BitConverter.ToString(XPC1Bytes);
                        newUnqITag.RSSI = readInfo.RSSI;
                        newUnqITag.firstRead = timeStamp;
                        newUnqITag.lastRead = timeStamp;
                        // BitError keeps the raw sensorStatus of the first complete read, and
                        // later reads of the key do not change it.
                        newUnqITag.BitError = readInfo.sensorStatus;
                        newUnqITag.count = 1;
                        antUniqueEPCs.Add(keyValueString, newUnqITag);
                    }

                    // uniqueEPCs is keyed by EPC alone. A tag seen on two antennas counts once in
                    // the overall unique total but once per antenna in antUniqueEPCs.
                    if (!uniqueEPCs.ContainsKey(readInfo.EPC))
                    {
                        TagObject newUnqITag = new TagObject();

                        // save record of unique EPC                          
                        newUnqITag.readerNumber = readerNum;
                        newUnqITag.antennaNumber = readInfo.antennaNumber;
                        newUnqITag.EPC = readInfo.EPC;

                        // reconstruct the PC/XPC byte value 
                        byte[] XPC1Bytes = BitConverter.GetBytes(readInfo.XPC1);

                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(XPC1Bytes);

                        newUnqITag.XPC1 = BitConverter.ToString(XPC1Bytes);
                        newUnqITag.RSSI = readInfo.RSSI;
                        newUnqITag.firstRead = timeStamp;
                        newUnqITag.lastRead = timeStamp;
                        newUnqITag.count = 1;

                        newUnqITag.BitError = readInfo.sensorStatus;

                        uniqueEPCs.Add(readInfo.EPC, newUnqITag);
                        // The overall unique count goes into the unique column of row 0.
                        totalUniqueCount++;
                        totalsRow.SubItems[displayOffset + 5].Text = totalUniqueCount.ToString();
                    }

                    // Raised on every complete read, after both totals are updated.
                    OnTagCountInfo(new TagInfoData(totalReadCount, totalUniqueCount));

                    // update the item count & unique item counts
                    string oldstr = item.SubItems[displayOffset + 4].Text;
                    // Per-antenna counts live only as cell text: each complete read parses the
                    // count cell, adds one and writes it back, so "41" becomes "42".
                    msgCount = System.Convert.ToInt32(oldstr);
                    msgCount++;
                    item.SubItems[displayOffset + 4].Text = msgCount.ToString();

                    // The unique cell grows only when this read went through the first-sighting
                    // branch. An incomplete first sighting never reaches this block.
                    if (creatingNewItem)
                    {
                        oldstr = item.SubItems[displayOffset + 5].Text;
                        msgCount = System.Convert.ToInt32(oldstr);
                        msgCount++;
                        item.SubItems[displayOffset + 5].Text = msgCount.ToString();
                    }
                }
            }));
        }

        /// <summary>
        /// Shows GPS data received during a continuous read in the tag display list.
        /// * Nothing is shown when only writing to file.
        /// </summary>
        /// <param name="gpsInfo"></param>
        void DisplayGPSData(GPSInfo gpsInfo)
        {
            // don't display when only writing to file
            if (chkOnlyWriteToFile.Checked)
            {
                return;
            }

            else if (gpsInfo == null)
            {
                // The null check comes after the file-only check, so a null item in file-only mode
                // returns without this message.
                Console.WriteLine("Call to DisplayGPSData received null gpsInfo object.");
                return;
            }

            Invoke(new MethodInvoker(() =>
            {
                // The GPS item's Tag overwrites the shared activeReaderNumber field, and a null
                // Tag leaves the previous value.
                if (gpsInfo.Tag != null)
                    activeReaderNumber = (ushort)gpsInfo.Tag;

                int displayOffset = chkDispXpc1.Checked ? 1 : 0;

                MODULE_TYPE modType = MODULE_TYPE.MODULE_THINGMAGIC_MICRO;
                try
                {
                    modType = readerCollection[activeReaderNumber].modType;
                }
                catch { }

                // GPS and IMU keys put "+" after the reader number, as in "01+02-GPS". They
                // therefore never match a tag key, which uses "-".
                string key = String.Format("{0:X2}+{1:X2}-", activeReaderNumber, gpsInfo.antennaNumber);
                string keyValueString = "";
                ListViewItem item = null;
                int msgCount = 0;
                string timeStampString = gpsInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT);
                string timeStamp = timeStampString.Substring(11);

                // try to find list item for main 'total' row for reader/antenna;
                // if not found then create the item
                keyValueString = key + "GPS";
                var sameAntenna = lstTagDisplay.Items.Find(keyValueString, false);

                // if item exists in list, get reference; otherwise, add new item to list
                if (sameAntenna.Length != 0)
                {
                    item = sameAntenna[0];
                }
                else
                {
                    // A GPS row holds the antenna label and "GPS Info" in column 2, which is later
                    // replaced by the position. Then come blank RSSI and optional XPC cells, a
                    // count of "0" at 4+offset, and three blanks so that column 7+offset exists
                    // for the last time.
                    item = AddNewTagListItem(activeReaderNumber, keyValueString);

                    // add extra columns to new listview item
                    item.SubItems.Add(GetAntennaStringFromNumber(modType, gpsInfo.antennaNumber));
                    item.SubItems.Add("GPS Info");
                    item.SubItems.Add("");
                    // for m5e type readers if two columns for PC 1 then add extra row 
                    if (displayOffset == 1)
                        item.SubItems.Add("");

                    item.SubItems.Add("0");
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                }

                // don't process empty messages

                if (gpsInfo.unparsedGpsData.Length == 0)
                {
                    return;
                }

                //  check if this is a completed read and if we need to save it
                if (gpsInfo.status == RFIDStatus.OPERATION_COMPLETE)
                {
                    // Only complete messages count. The count cell is incremented as text, column
                    // 2 shows latitude, longitude and elevation in their default formatting, and
                    // the last-seen time updates.
                    string oldstr = item.SubItems[displayOffset + 4].Text;
                    msgCount = System.Convert.ToInt32(oldstr);
                    msgCount++;

                    item.SubItems[2].Text = String.Format("Lat/Long: {0}/{1}, Elev: {2}",
                                                          gpsInfo.latitude, gpsInfo.longitude, gpsInfo.elevation);
                    item.SubItems[displayOffset + 4].Text = msgCount.ToString();
                    item.SubItems[displayOffset + 7].Text = timeStamp;
                }
            }));
        }

        /// <summary>
        /// Shows one IMU message as four rows per reader and antenna, for accelerometer, gyroscope,
        /// magnetometer and temperature, laid out like the GPS row.
        /// </summary>
        void DisplayIMUData(IMUInfo imuInfo)
        {
            // don't display when only writing to file
            if (chkOnlyWriteToFile.Checked)
            {
                return;
            }

            else if (imuInfo == null)
            {
                Console.WriteLine("Call to DisplayIMUData received null imuInfo object.");
                return;
            }

            Invoke(new MethodInvoker(() =>
            {
                // As in DisplayGPSData, the item's Tag replaces the shared activeReaderNumber.
                if (imuInfo.Tag != null)
                    activeReaderNumber = (ushort)imuInfo.Tag;

                int displayOffset = chkDispXpc1.Checked ? 1 : 0;

                MODULE_TYPE modType = MODULE_TYPE.MODULE_THINGMAGIC_MICRO;

                try
                {
                    modType = readerCollection[activeReaderNumber].modType;
                }
                catch { }

                string key = String.Format("{0:X2}+{1:X2}-", activeReaderNumber, imuInfo.antennaNumber);
                string keyValueString = "";
                ListViewItem item = null;
                int msgCount = 0;
                string timeStampString = imuInfo.timeStamp.ToString(DB_TIMESTAMP_FORMAT);
                string timeStamp = timeStampString.Substring(11); 

                // Rows are keyed "IMU-1" to "IMU-4" after the reader/antenna prefix, as in
                // "01+02-IMU-3" for the magnetometer row. Each is created the first time its index
                // is reached.
                for (int index = 1; index <= 4; index++)
                {
                    // try to find list item for main 'total' row for reader/antenna;
                    // if not found then create the item
                    keyValueString = key + String.Format("IMU-{0}", index);
                    var sameAntenna = lstTagDisplay.Items.Find(keyValueString, false);

                    // if item exists in list, get reference; otherwise, add new item to list
                    if (sameAntenna.Length != 0)
                    {
                        item = sameAntenna[0];
                    }
                    else
                    {
                        item = AddNewTagListItem(activeReaderNumber, keyValueString);

                        // add extra columns to new listview item
                        item.SubItems.Add(GetAntennaStringFromNumber(modType, imuInfo.antennaNumber));
                        item.SubItems.Add("IMU Info");
                        item.SubItems.Add("");
                        // for m5e type readers if two columns for PC 1 then add extra row 
                        if (displayOffset == 1)
                            item.SubItems.Add("");

                        item.SubItems.Add("0");
                        item.SubItems.Add("");
                        item.SubItems.Add("");
                        item.SubItems.Add("");
                    }

                    // don't process empty messages

                    if (imuInfo.unparsedIMUData.Length == 0)
                    {
                        // An empty message returns from the whole delegate during the first pass,
                        // so for such a message only the IMU-1 row is created.
                        return;
                    }

                    //  check if this is a completed read and if we need to save it
                    if (imuInfo.status == RFIDStatus.OPERATION_COMPLETE)
                    {
                        // Only the accelerometer row counts messages and records the last time.
                        // The other three blank their count cell on every complete message.
                        switch (index)
                        {
                            case 1:
                                string oldstr = item.SubItems[displayOffset + 4].Text;
                                msgCount = System.Convert.ToInt32(oldstr);
                                msgCount++;

                                item.SubItems[2].Text = String.Format("Accelerometer (X/Y/Z) {0}/{1}/{2}",
                                                                        FormatNullableDecimal(imuInfo.accelerometerX, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.accelerometerY, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.accelerometerZ, "0.00000"));
                                item.SubItems[displayOffset + 4].Text = msgCount.ToString();
                                item.SubItems[displayOffset + 7].Text = timeStamp;
                                break;

                            case 2:
                                item.SubItems[2].Text = String.Format("Gyroscope (X/Y/Z) {0}/{1}/{2}",
                                                                        FormatNullableDecimal(imuInfo.gyroscopeX, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.gyroscopeY, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.gyroscopeZ, "0.00000"));
                                item.SubItems[displayOffset + 4].Text = "";
                                break;

                            case 3:
                                item.SubItems[2].Text = String.Format("Magnetometer (X/Y/Z): {0}/{1}/{2}",
                                                                        FormatNullableDecimal(imuInfo.magnetometerX, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.magnetometerY, "0.00000"),
                                                                        FormatNullableDecimal(imuInfo.magnetometerZ, "0.00000"));
                                item.SubItems[displayOffset + 4].Text = "";
                                break;

                            case 4:
                                // A missing temperature shows "NA", and a present one uses its
                                // default ToString.
                                item.SubItems[2].Text = String.Format("Temperature: {0}",
                                                                        imuInfo.thermometer.HasValue ? imuInfo.thermometer.Value.ToString() : "NA");
                                item.SubItems[displayOffset + 4].Text = "";
                                break;
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Write the data to a data file but don't show calls on console.
        /// </summary>
        /// <param name="readInfo"></param>
        void WriteContTagData(TagReadInfo readInfo)
        {
            // Writes only to the log file, on the UI thread: no list row, record, counter or
            // database row changes here.
            Invoke(new MethodInvoker(() =>
            {
                // Elapsed time comes from the read's timestamp and the reader number from its Tag,
                // as in DisplayTagData.
                ushort readerNum = readInfo.Tag != null ? (ushort)readInfo.Tag : (ushort)0;

                if (readInfo.EPC.Length == 0 || readInfo.EPC.Substring(0,3) == "Bad")
                {
                    return;
                }

                //  check if this is a completed read and if we need to save it
                if (readInfo.status == RFIDStatus.OPERATION_COMPLETE)
                {
                    // record all reads, or the first read of each reader/antenna/EPC in this run;
                    // no database record is written.
                    if (radRecordAll.Checked || (radFirstReads.Checked &&
                        fileFirstReads.Add(String.Format("{0:X2}-{1:X2}-{2}", readerNum, readInfo.antennaNumber, readInfo.EPC))))
                    {
                        // The condition above short-circuits. With record-all checked, or
                        // first-reads unchecked, fileFirstReads.Add is never called, so keys are
                        // gathered only while first-reads is active. Otherwise a line is written
                        // only when Add returns true for the "RR-AA-EPC" key.
                        lock (tagReadLogFile)
                        {
                            // Same elapsed-time line format as DisplayTagData, so file-only runs
                            // and display runs give logs of the same shape.
                            TimeSpan relativeTimeSpan = new TimeSpan(readInfo.timeStamp.Ticks - startTickCount);

                            tagReadLogFile.WriteLine(String.Format("{0:hh\\:mm\\:ss\\.fff}, {1}, {2}, {3}, {4:f1}",
                                                                    relativeTimeSpan, readerNum, 
                                                                    readInfo.antennaNumber, readInfo.EPC, readInfo.RSSI));
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Create and insert a list item for a list with 10 columns. 
        /// * Insert at proper location for item by list code.
        /// * Returns new list view item.
        /// * Only works for lists with ten columns.
        /// </summary>
        /// <param name="readerNum"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        ListViewItem AddNewTagListItem(ushort readerNum, string key)
        {
            // The scan starts at index 1, leaving row 0 in place, and inserts before the first row
            // whose Name sorts after key under culture-aware string.Compare. With names "01-01-A"
            // and "01-02-B", key "01-01-C" goes before "01-02-B". A key that sorts last is
            // appended. The scan is linear in the row count.
            ListViewItem newItem = null;

            for (int index = 1; index < lstTagDisplay.Items.Count; index++)
            {
                if (string.Compare(lstTagDisplay.Items[index].Name, key) > 0)
                {
                    // The row's first column shows the reader number in decimal, while keys use
                    // hex.
                    newItem = lstTagDisplay.Items.Insert(index, readerNum.ToString());
                    break;
                }
            }
            if (newItem == null)
                newItem = lstTagDisplay.Items.Add(readerNum.ToString());

            // Name is what Items.Find, ContainsKey and RemoveByKey match on.
            newItem.Name = key;

            return newItem;
        }

        /// <summary>
        /// Restore the continous read setup with the starting reader settings. 
        /// </summary>
        void RestoreContinuousReadSetup()
        {
            // restore the original display values

            Invoke(new MethodInvoker(() =>
            {
                // Restores the texts saved before commissioning; Invoke runs this synchronously,
                // or inline when already on the UI thread.
                txtStopAfter.Text = savedReadInterval;
                txtReaderDwellTime.Text = savedReaderDwellTime;
            }));

            // Clearing the flag and handing SensorDataReadCallback back to the reader at
            // activeReaderIndex return it to normal data handling. Then the oldSettings stored by
            // GetReaderSettingsHandler are sent back, so that handler must have run for this read.
            performingCommissioningInventory = false;

            readerCollection[activeReaderIndex].ChangeSensorReadCallback(SensorDataReadCallback);

            // restore the original reader settings
            readerCollection[activeReaderIndex].ResetReaderSettings(oldSettings);
        }

        // this is the callback routine for the asynchronous reset of the reader settings; nothing to do
        [Helper]
        void ResetReaderSettingsHandler(RFIDStatus status, string problemReport, string caller)
        {
            // The reset's outcome is ignored, failure included.
            return;
        }

        /// <summary>
        /// Adds tags read during a commissioning inventory to the inventory list and updates their RSSI values.
        /// </summary>
        /// <param name="readInfo"></param>
        void DisplayCommissionInventory(TagReadInfo readInfo)
        {
            Invoke(new MethodInvoker(() =>
            {
                // An empty read is skipped, as in DisplayTagData.
                if (readInfo.EPC.Length == 0 || readInfo.EPC.Substring(0, 3) == "Bad") return;
                
                // The top five bits of the PC word give the EPC length in 16-bit words, as in the
                // EPC Gen2 standard, and times 2 gives bytes. PC 0x3000 gives 6 words, so 12
                // bytes.
                int EPCLength = ((readInfo.PC >> 11) & 31) * 2;

            int itemIndex = 0;
            // The length 2n + n - 1 fits text of two characters per byte with one separator
            // between bytes, so 12 bytes keep the first 35 characters. Text past the PC length is
            // dropped from the key.
            string unique_epc = readInfo.EPC.Substring(0, EPCLength * 2 + EPCLength - 1);
            // FindStringExact returns -1 when no inventory entry's text matches.
            itemIndex = lstTagInventory.FindStringExact(unique_epc);

            if (itemIndex == -1)
            {
                // The trimmed EPC is written back into readInfo before the inventory item and its
                // RSSI cache are added, and tagRSSIList is keyed by this trimmed string.
                readInfo.EPC = unique_epc;

                CommissioningInventoryItem inventoryItem = new CommissioningInventoryItem(unique_epc);
                TagDataCache itemCache = new TagDataCache(readInfo.RSSI);
                Console.WriteLine("PC: 0x{0:X4}", readInfo.PC);

                lstTagInventory.Items.Add(inventoryItem);
                tagRSSIList.Add(unique_epc, itemCache);
            }
            else
            {
                // As in DisplayTagData, an incomplete read reuses the cached RSSI before Update.
                if (readInfo.status != RFIDStatus.OPERATION_COMPLETE)
                    readInfo.RSSI = tagRSSIList[unique_epc].rssi;

                tagRSSIList[unique_epc].Update(readInfo.RSSI);
            }
        }));          
        }

        /// <summary>
        /// Looks up the cached RSSI for an inventory EPC, which must already be a key in
        /// tagRSSIList.
        /// </summary>
        public static double GetDictionaryRSSI(string EPC) => tagRSSIList[EPC].rssi;

        public static void ReplaceRSSIDictionayEPCKey(string oldEPC, string newEPC)
        {
            // The same cache object moves to the new key, so its RSSI history carries over. The
            // old key must exist for the lookup.
            TagDataCache tempData = tagRSSIList[oldEPC];

            tagRSSIList.Remove(oldEPC);
            tagRSSIList.Add(newEPC, tempData);
        }

        /// <summary>
        /// Timer callback that drains sensorInfoQueue onto the display, then turns queue and read
        /// state into the buffer and completion notices.
        /// </summary>
        private void TagListUpdateTimer_Tick(object obj)
        {
            // TryEnter does not wait: if the previous tick still holds the lock, this tick does
            // nothing, so ticks never pile up behind a slow drain.
            if (Monitor.TryEnter(lockObject))
            {
                try
                {
                    try
                    {
                        // Draining happens in one Invoke, wrapped in BeginUpdate and EndUpdate, so
                        // the list repaints once per batch rather than once per item.
                        if (!sensorInfoQueue.IsEmpty)
                        {
                            Invoke(new MethodInvoker(() =>
                            {
                                lstTagDisplay.BeginUpdate();
                                int queueCount = 0;
                                SensorInfo getSensorInfo = null;

                                // Each non-null item is displayed and counted. Because the check
                                // follows the increment, the loop stops after the 121st item and
                                // leaves the rest for later ticks. Null items are logged and not
                                // counted.
                                while (sensorInfoQueue.TryDequeue(out getSensorInfo))
                                {
                                    if (getSensorInfo == null)
                                    {
                                        Console.WriteLine("Null sensorInfo");
                                    }
                                    else
                                    {
                                        DisplayContTagData(getSensorInfo);
                                        
                                        // limit queue visitation to max displayable in
                                        // in approximately 4 Hz refresh window
                                        if (++queueCount > 120)
                                        {
                                            break;
                                        }
                                    }
                                }

                                lstTagDisplay.EndUpdate();
                            }));
                        }

                        // Active reads are detected from button text. "Stop", "Stopping ..." and
                        // "Stop Concurrent Read" all contain "Stop", so a read being stopped
                        // counts as active until its ReadComplete handler renames the button.
                        // Continuous wins if both match.
                        bool bContinuousReadActive = btnReadContinuous.Text.Contains("Stop");
                        bool bConcurrentReadActive = btnReadConcurrently.Text.Contains("Stop");

                        // While items remain and continuousReadState is IDLE, the first tick to
                        // see this reports ClearingTagQueue once. emptyingBuffer then holds until
                        // a tick finds the queue empty or the state not IDLE, which reports
                        // TagQueueCleared once. The flag is set even when neither read is active.
                        if (sensorInfoQueue.Count() != 0 && 
                            continuousReadState == ContinuousReadState.IDLE)
                        {
                            if (!emptyingBuffer)
                            {
                                Invoke(new MethodInvoker(() =>
                                {
                                    if (bContinuousReadActive)
                                        OnContinuousReadStateChanged(ContinuousReadReportingState.ClearingTagQueue);

                                    else if (bConcurrentReadActive)
                                        OnConcurrentReadStateChanged(ConcurrentReadState.ClearingTagQueue);
                                }));

                                emptyingBuffer = true;
                            }
                        }
                        else
                        {
                            if (emptyingBuffer)
                            {
                                Invoke(new MethodInvoker(() =>
                                {
                                    if (bContinuousReadActive)
                                        OnContinuousReadStateChanged(ContinuousReadReportingState.TagQueueCleared);

                                    else if (bConcurrentReadActive)
                                        OnConcurrentReadStateChanged(ConcurrentReadState.TagQueueCleared);
                                }));

                                emptyingBuffer = false;
                            }
                        }

                        // Once the queue is empty in IDLE state, every tick reports ReadComplete
                        // for the active read until its handler renames the button. In summary
                        // view (detailed view off), the rows are rebuilt from antUniqueEPCs first,
                        // on each such tick.
                        if (sensorInfoQueue.Count() == 0 &&
                            continuousReadState == ContinuousReadState.IDLE)
                        {
                            if (bContinuousReadActive)
                            {
                                if (!chkDetailedView.Checked)
                                    UpdateListOnReadDone();

                                // The state handlers change controls, so they run on the UI thread.
                                Invoke(new MethodInvoker(() => OnContinuousReadStateChanged(ContinuousReadReportingState.ReadComplete)));
                            }

                            else if (bConcurrentReadActive)
                            {
                                if (!chkDetailedView.Checked)
                                    UpdateListOnReadDone();

                                Invoke(new MethodInvoker(() => OnConcurrentReadStateChanged(ConcurrentReadState.ReadComplete)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the tick after being printed, and the finally still
                        // releases lockObject so later ticks can run.
                        Console.WriteLine("TagListUpdateTimer_Tick: " + ex.Message);
                        Console.WriteLine(ex.ToString());
                    }
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Rebuilds one row per antUniqueEPCs record, so in summary view the per-tag rows appear at
        /// the end of a read with their accumulated count, first and last read times and
        /// annotations.
        /// </summary>
        void UpdateListOnReadDone()
        {
            Invoke(new MethodInvoker(() =>
            {
                foreach (var tagPair in antUniqueEPCs)
                {
                    // setup the unique reader/antenna/epc key
                    ushort readerNum = tagPair.Value.readerNumber;
                    MODULE_TYPE modType = MODULE_TYPE.MODULE_THINGMAGIC_MICRO;

                    try
                    {
                        modType = readerCollection[readerNum].modType;
                    }
                    catch { }

                    // The key is rebuilt from the record in the same "RR-AA-" plus EPC form that
                    // DisplayTagData used, so it finds the row made for that record.
                    string key = String.Format("{0:X2}-{1:X2}-", readerNum, tagPair.Value.antennaNumber);
                    string keyValueString = key + tagPair.Value.EPC;

                    // Removing the row before reinserting keeps one row per key and places it back
                    // in key order.
                    if (lstTagDisplay.Items.ContainsKey(keyValueString))
                    {
                        lstTagDisplay.Items.RemoveByKey(keyValueString);
                    }

                    // check for optional listview showing reader + control pc/xpc_W1 status
                    bool displayPCXPC = chkDispXpc1.Checked;

                    ListViewItem newItem = AddNewTagListItem(readerNum, keyValueString);

                    newItem.Name = keyValueString;

                    // save record in listview tag property
                    newItem.Tag = new TagDataCache(tagPair.Value.RSSI);

                    // set the row foreground color by the epic processing functions
                    GetEpicAnnotations(tagPair.Value, out string epicSensorStatus,
                                                      out int EPCDataLengthInChars,
                                                      out Color annotationColor);

                    newItem.ForeColor = annotationColor;

                    // The shown EPC is cut to the EPCDataLengthInChars reported by
                    // GetEpicAnnotations, so the stored EPC must be at least that long. The unique
                    // cell is left blank.
                    if (displayPCXPC)
                        newItem.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(modType, tagPair.Value.antennaNumber),
                                                                 tagPair.Value.EPC.Substring(0, EPCDataLengthInChars),
                                                                 tagPair.Value.XPC1,
                                                                 tagPair.Value.RSSI.ToString(),
                                                                 tagPair.Value.count.ToString(), "",
                                                                 tagPair.Value.firstRead, tagPair.Value.lastRead,
                                                                 epicSensorStatus
                                                               });
                    else
                        newItem.SubItems.AddRange(new string[] { GetAntennaStringFromNumber(modType, tagPair.Value.antennaNumber),
                                                                 tagPair.Value.EPC.Substring(0, EPCDataLengthInChars),
                                                                 tagPair.Value.RSSI.ToString(),
                                                                 tagPair.Value.count.ToString(), "",
                                                                 tagPair.Value.firstRead, tagPair.Value.lastRead,
                                                                 epicSensorStatus
                                                               });

                }
            }));

        }

        /// <summary>
        /// Updates the continuous-read button, notification box and timing fields for each
        /// reporting state. The tick raises ClearingTagQueue, TagQueueCleared and ReadComplete
        /// through Invoke.
        /// </summary>
        void ContinuousReadStateChangedHandler(object sender, ContinuousReadReportingState e)
        {
            switch (e)
            {
                case ContinuousReadReportingState.Started:
                    // "Stop" is the text TagListUpdateTimer_Tick tests to treat a continuous read
                    // as active, and the read-time display is reset to 0.
                    btnReadContinuous.Text = "Stop";
                    showHideControlsRunContinuous();
                    readTime = 0;
                    txtTagReadTime.Text = "0";
                    // readStartTime is the base for the ReadComplete time check.
                    readStartTime = DateTime.Now;
                    break;

                case ContinuousReadReportingState.Stopping:
                    // The button is disabled while stopping, but its text still contains "Stop",
                    // so ticks keep treating the read as active and go on to report buffer
                    // clearing and completion.
                    btnReadContinuous.Enabled = false;
                    btnReadContinuous.Text = "Stopping ...";
                    txtNotifications.AppendText("  Tag Read Stopping ..." + Environment.NewLine);
                    break;

                case ContinuousReadReportingState.Stopped:
                    txtNotifications.AppendText("Tag Read Stopped." + Environment.NewLine + Environment.NewLine);
                    break;

                case ContinuousReadReportingState.ClearingTagQueue:
                    // No newline here, so " Buffer Emptied" completes the same notification line.
                    txtNotifications.AppendText("Emptying Buffer ...");
                    break;

                case ContinuousReadReportingState.TagQueueCleared:
                    txtNotifications.AppendText(" Buffer Emptied" + Environment.NewLine);
                    break;

                case ContinuousReadReportingState.ReadComplete:
                    readCompleteTime = DateTime.Now;
                    // time span requirement must be a long enough time to let all pending events 
                    // excluding updates via event handlers to complete processing that may add
                    // event handling back onto the queue for processing.
                    TimeSpan time_span = readCompleteTime - readStartTime;
                    // The whole time since Started counts: a read complete 5.080 s after Started
                    // passes. Until the check passes the button stays disabled, and the timer
                    // keeps sending ReadComplete.
                    if (time_span.TotalMilliseconds > 100)
                    {
                        // Renaming the button to "Read" ends the tick's repeated ReadComplete
                        // reports, since the text no longer contains "Stop". The inventory time
                        // box gets savedCommInventoryTime back.
                        btnReadContinuous.Enabled = true;
                        btnReadContinuous.Text = "Read";
                        showHideControlsRunContinuous();
                        txtInventoryTime.Text = savedCommInventoryTime;
                    }
                    break;

                default:

                    break;
            }
        }

        void ConcurrentReadStateChangedHandler(object sender, ConcurrentReadState e)
        {
            switch (e)
            {
                case ConcurrentReadState.Started:
                    // This text contains "Stop", which the timer tick uses to see a concurrent
                    // read as active; "Start Concurrent Read" does not.
                    btnReadConcurrently.Text = "Stop Concurrent Read";
                    showHideControlsRunContinuous();
                    readTime = 0;
                    txtTagReadTime.Text = "0";
                    readStartTime = DateTime.Now;
                    break;

                case ConcurrentReadState.Stopping:
                    // As for continuous reads, "Stopping ..." keeps the read counted as active by
                    // the tick until ReadComplete passes.
                    btnReadConcurrently.Enabled = false;
                    btnReadConcurrently.Text = "Stopping ...";
                    txtNotifications.AppendText("  Concurrent Read Stopping ..." + Environment.NewLine);
                    break;

                case ConcurrentReadState.Stopped:
                    txtNotifications.AppendText("Concurrent Read Stopped." + Environment.NewLine + Environment.NewLine);
                    break;

                case ConcurrentReadState.ClearingTagQueue:
                    txtNotifications.AppendText("Emptying Buffer ...");
                    break;

                case ConcurrentReadState.TagQueueCleared:
                    txtNotifications.AppendText(" Buffer Emptied" + Environment.NewLine);
                    break;

                case ConcurrentReadState.ReadComplete:
                    readCompleteTime = DateTime.Now;
                    // time span requirement must be a long enough time to let all pending events 
                    // excluding updates via event handlers to complete processing that may add
                    // event handling back onto the queue for processing.
                    TimeSpan time_span = readCompleteTime - readStartTime;
                    // This is the same elapsed-time test as the continuous handler, with
                    // MAX_NUMBER_OF_MANAGED_READERS as the threshold.
                    if (time_span.TotalMilliseconds > MAX_NUMBER_OF_MANAGED_READERS)
                    {
                        // Re-enabling and renaming the button end the ticks' repeated ReadComplete
                        // reports for the concurrent read.
                        btnReadConcurrently.Enabled = true;
                        btnReadConcurrently.Text = "Start Concurrent Read";
                        showHideControlsRunContinuous();
                        txtInventoryTime.Text = savedCommInventoryTime;
                    }
                    break;

                default:

                    break;
            }
        }
    }
}
