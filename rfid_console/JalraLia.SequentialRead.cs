using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RFID.RFIDEngineeringReader;
using AsyncRFIDReader;
using System.Threading;
using RFID.Reader;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.CompilerServices;

namespace rfid_console
{
  public partial class JalraLia : System.Windows.Forms.Form
  {
    /// <summary>
    /// Returns false with a notice at the first failing check. When all checks pass outside a
    /// commissioning inventory, it opens the tag log and, if writes are enabled, the database link.
    /// It may also force standard select mode.
    /// </summary>
    private bool DoInventorySetupValidation()
    { 
      // -1 marks an entry that could not be used. 0 means the run has no stop time.
      if (readStopTime == -1)
      {
        txtNotifications.AppendText("Read Stop Time is invalid." + System.Environment.NewLine);
        txtNotifications.AppendText(" The Read Stop Time must be 0 (or blank) or a positive number." + System.Environment.NewLine);
        return false;
      }
      else if (readerDwellTime == -1)
      {
        txtNotifications.AppendText(System.Environment.NewLine);
        txtNotifications.AppendText("Reader Dwell Time is invalid. " + System.Environment.NewLine);
        txtNotifications.AppendText("    Please enter a valid time in milliseconds." + System.Environment.NewLine);
        return false;
      }
      else if (readerDwellTime != 0 && readerDwellTime < 100)
      {
        txtNotifications.AppendText(System.Environment.NewLine);
        txtNotifications.AppendText("Reader Dwell Time must be greater than 100 ms." + System.Environment.NewLine);
        txtNotifications.AppendText("    A Reader Dwell Time of 0 can be used to continuously " + System.Environment.NewLine);
        txtNotifications.AppendText("    read just the first checked reader." + System.Environment.NewLine);
        return false;
      }
      else if (readerSequence[0] == -1)
      {
        txtNotifications.AppendText(System.Environment.NewLine);
        txtNotifications.AppendText("No readers have been selected. " + System.Environment.NewLine);
        txtNotifications.AppendText("    Go back to the Configure Readers tab and" + System.Environment.NewLine);
        txtNotifications.AppendText("    select one or more readers by checking the" + System.Environment.NewLine);
        txtNotifications.AppendText("    check boxes by the ones you want to use." + System.Environment.NewLine);
        return false;
      }
      else
      {
        // Commissioning inventories open neither the tag log nor the database.
        if (!performingCommissioningInventory)
        {
            if (!VerifyAndOpenTagInfoSaveFile()) return false;
            if (!OpenDatabaseForRead()) return false;
        }

        if (!radStdMode.Checked)
        {
            // Counts every selected entry across the whole array, not only the entries up to the
            // first -1.
            int numSelectRdrs = readerSequence.Where(x => x != -1).ToArray().Length;
            if (numSelectRdrs >= 2)
            {
              // clearMessages is set to false so that later start-up steps do not clear this
              // notice.
              txtNotifications.Clear();  clearMessages = false;
              txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
              txtNotifications.AppendText("  Extra selects are only supported for testing using" + Environment.NewLine);
              txtNotifications.AppendText("  a single reader. Setting extra selects to standard" + Environment.NewLine);
              txtNotifications.AppendText("  mode." + Environment.NewLine);
              txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
              txtNotifications.AppendText(Environment.NewLine);
              radStdMode.Checked = true;  
            }
        else
            {
            int numJalraLiaRdrs;
            // Modules whose type is the default MODULE_TYPE value are counted. This check and the
            // forced switch run only while clearMessages is still true.
            List<MODULE_TYPE> modTypeList = readerSequence.Where(rdrNum => rdrNum != -1).Select(x => readerCollection[x].modType).Where(mType => mType == default(MODULE_TYPE)).ToList();
            numJalraLiaRdrs = modTypeList.Count;
              if ((numJalraLiaRdrs >= 1) && clearMessages)
              {
                txtNotifications.Clear();  clearMessages = false;
                txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                txtNotifications.AppendText("  Extra selects are only supported for JalraLia Pro," + Environment.NewLine);
                txtNotifications.AppendText("  Enterprise and Extreme readers. Setting extra selects" + Environment.NewLine);
                txtNotifications.AppendText("  to standard mode." + Environment.NewLine);
                txtNotifications.AppendText("*******************************************************" + Environment.NewLine);
                txtNotifications.AppendText(Environment.NewLine);
                radStdMode.Checked = true;
              }
            }
        }
        return true;
      }
    }
    /// <summary>
    /// Opens the database link when writes are enabled, for a sequential or concurrent read; the
    /// cancelled read closes it. Returns false with a notice when it cannot be opened.
    /// </summary>
    private bool OpenDatabaseForRead()
    {
        try
        {
            if (dbConnection.dbWritesEnabled)
                dbConnection.OpenConnection();
        }
        catch (Exception dbEx)
        {
            MessageBox.Show(this, "Cannot start read due to database connection error:"
                + Environment.NewLine + dbEx.Message, "Database Error");
            // The tag log this start opened is closed again.
            if (tagReadLogFile != null)
            {
                tagReadLogFile.Close();
                tagReadLogFile = null;
            }

            return false;
        }
        return true;
    }

    /// <summary>
    /// 	This method checks to verify that enough information is provided(folder and filename)
    ///     so that the system can begin saving tag data to the specified file.
    /// </summary>
    private bool VerifyAndOpenTagInfoSaveFile()
    {
      // With recording off, no file is opened and the check passes.
      if (!radRecordingOff.Checked)
      {
        try
        {
          if (this.txtTagSaveFolder.Text == "")
          {
            System.Windows.Forms.MessageBox.Show("Please be sure to enter the folder name for saving tag data.", "Missing Folder Info");
            return false;
          }
          if (this.txtTagDataFilename.Text == "")
          {
            System.Windows.Forms.MessageBox.Show("Please be sure to enter the filename for saving tag data.", "Missing File Info");
            return false;
          }
          DateTime now = System.DateTime.Now;
          // For example, a filename of "tags" started at 14:30:05 gives "tags_", the six-digit
          // date, then "_143005.csv". Names resolve only to the second, and this StreamWriter
          // constructor overwrites an existing file, so two starts within one second write to the
          // same file.
          string timeStampedFileName = this.txtTagDataFilename.Text + now.ToString("_yyMMdd_HHmmss") + ".csv";
          tagReadLogFile = new System.IO.StreamWriter(this.txtTagSaveFolder.Text + "\\" + timeStampedFileName);
          // Each line is written through to the file as it is written, so the log holds every read
          // even if the writer is never closed.
          tagReadLogFile.AutoFlush = true;
          // Taken from the same DateTime as the header time stamp, so both describe one instant.
          startTickCount = now.Ticks;
          fileFirstReads.Clear();
          tagReadLogFile.WriteLine(String.Format("{0}, Start Time Stamp:, {1}.{2:000}", timeStampedFileName, now.ToString("s"), now.Millisecond));
          tagReadLogFile.WriteLine("Elapsed Time (sec), Reader #, Antenna #, EPC, RSSI (dBm)");
        }
        catch (UnauthorizedAccessException)
        {
          System.Windows.Forms.MessageBox.Show("You don't have permission to write tag data to the specified folder.", "Unauthorized Access");
          return false;
        }
        catch (DirectoryNotFoundException)
        {
          System.Windows.Forms.MessageBox.Show("Could not find the specified folder for writing tag data.", "Directory Not Found");
          return false;
        }
        catch (Exception resultException)
        {
          System.Windows.Forms.MessageBox.Show(resultException.ToString(), "Tag File Error");
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Starts only the reader at readerSequenceIndex. If the start throws, it shows the message and
    /// returns false.
    /// </summary>
    public bool InitiateContinuousRead()
    {
        short currentReader = readerSequence[readerSequenceIndex];
        try
        {
            if (performingCommissioningInventory)
            {
                this.activeReaderNumber = readerCollection[currentReader].ReaderNumber;
                this.StartCommissioningInventoryRead(readerCollection[currentReader]);
            }
            else
            {
                this.activeReaderNumber = readerCollection[currentReader].ReaderNumber;
                // If no temperature exists because the module is older firmware, don't display.
                if (((readerCollection[currentReader]).CurrentTemperature > -100)) DoModuleTemperatureDisplay((readerCollection[currentReader]).CurrentTemperature);

                // Every selected reader gets the callback and its number, not only the one
                // started, so later reader switches need no setup. The loop stops at the first -1.
                for (int i = 0; (i < readerSequence.Length) && (readerSequence[i] != -1); i++)
                {
                    readerCollection[readerSequence[i]].Tag = (object)(ushort)readerSequence[i];
                    readerCollection[readerSequence[i]].ChangeSensorReadCallback(this.SensorDataReadCallback);
                }
                readerCollection[currentReader].StartContinuousRead(this.chkFastTidActive.Checked, this.chkIncludeReaderTimestamp.Checked);
                if (!radSelectB4Read.Checked && clearMessages) txtNotifications.Clear();
                txtNotifications.AppendText("Tag Read Started" + Environment.NewLine);
                this.lblContReadIP.Text = readerCollection[currentReader].ipAddress;
            }
        }
        catch (Exception ex)
        {
            this.txtNotifications.AppendText(ex.Message + Environment.NewLine);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The stop is sent and the state is set while stopLock is held. The timeout handler in
    /// SensorDataReadCallback takes the same lock, so it sees USER_ISSUED_STOP and never a stale
    /// RUNNING or DWELL_TIME_STOP.
    /// </summary>
    private void StopContinuousRead()
    {
        lock (stopLock)
        {
            Invoke(new MethodInvoker(delegate { OnContinuousReadStateChanged(ContinuousReadReportingState.Stopping); }));
            readerCollection[readerSequence[readerSequenceIndex]].StopContinuousRead();
            continuousReadState = ContinuousReadState.USER_ISSUED_STOP;
        }
    }

    private void ContinuousReadStopped()
    {
        // BeginInvoke, as a reader callback calls this holding stopLock, which a Stop click on
        // the UI thread may be waiting for.
        BeginInvoke(new MethodInvoker(delegate {
            TagReadInfo tagInfo = new TagReadInfo();
            tagInfo.status = RFIDStatus.SENSOR_TIMEOUT;
            sensorInfoQueue.Enqueue(tagInfo);   // This is done to signal tag info to outapps that inventory is done
            // A due time of Timeout.Infinite disables the timer; the period argument has no
            // effect then.
            this.readTimeTimer.Change(Timeout.Infinite, 1000);     // Stop inventory time count
            this.readerDwellTimer.Change(Timeout.Infinite, 5000);  // Stop inventory dwell timer
            OnContinuousReadStateChanged(ContinuousReadReportingState.Stopped);
            // In read-before-select mode, the start button handler is called again instead of
            // going idle.
            if (radReadB4Select.Checked)
                btnReadContinous_Click(null, null);
            else
                continuousReadState = ContinuousReadState.IDLE;
        }));
    }

    /// <summary>
    /// During select cycles all selected readers run at once, so the dwell tick stops every one of
    /// them, not only the current reader.
    /// </summary>
    private void ExtraSelectDwellTimer_Tick(object obj)
    {
        lock (selectStopLock)
        {
            if (continuousReadState == ContinuousReadState.RUNNING)
            {
                continuousReadState = ContinuousReadState.DWELL_TIME_STOP;
                for (int i = 0; (i < readerSequence.Length) && (readerSequence[i] != -1); i++)
           readerCollection[readerSequence[i]].StopContinuousRead();
            }
        }
    }

    public bool SendInventorySelectOption(int selPhase)
    {
      try
      {
          // activeReaderCount ends equal to the number of selected readers. Each set-select reply
          // decrements it in CheckSetSelectParamComplete.
          lock (activeReaderLock)
          {
              this.activeReaderCount = 0;
          }
          this.selectPhase = selPhase;
          byte inventoryMode = 0;
          byte selectsPerCycle = 0;
          this.Invoke(new MethodInvoker(delegate
          {
              // The combo and spinner values are read on the UI thread through Invoke, because
              // this method is also reached from reader callbacks. The select-only phase always
              // uses mode 4 with the post-select count; other phases use the selected combo
              // indexes. A spinner value above 255 makes the byte cast throw, and the catch turns
              // that into a false return.
              inventoryMode = (selPhase == SELECT_ONLY_PHASE) ? (byte)4 : (byte)this.cbxInventoryMode.SelectedIndex;
              selectsPerCycle = (selPhase == SELECT_ONLY_PHASE) ? (byte)this.nudPostSelectsPerCycle.Value : (byte)this.cbxNumberOfPreselects.SelectedIndex;
          }));
          for (int i = 0; (i < readerSequence.Length) && (readerSequence[i] != -1); i++)
          {
              lock (activeReaderLock)
              {
                  this.activeReaderCount++;

                  // The reply handler is swapped so that each reader's set-select reply is counted
                  // by CheckSetSelectParamComplete and not only displayed. The swap is undone
                  // there once the count reaches zero.
                  readerCollection[readerSequence[i]].SetEngineeringValueReply -= this.DisplayEngineeringCommandStatus;
                  this.readerCollection[readerSequence[i]].SetEngineeringValueReply += this.CheckSetSelectParamComplete;
                  readerCollection[readerSequence[i]].Tag = (object)(ushort)readerSequence[i];
                  if (radReadB4Select.Checked)
                      System.Console.WriteLine("Post-Select Mode={0}, Selects={1}", inventoryMode, selectsPerCycle);
                  else
                      System.Console.WriteLine("Pre-Select Mode={0}, Selects={1}", inventoryMode, selectsPerCycle);
                  readerCollection[readerSequence[i]].SetSelectParameters(inventoryMode, selectsPerCycle);
              }
          }
          this.Invoke(new MethodInvoker(delegate
          {
              if (selPhase == STANDARD_INVENTORY_SELECTS_PHASE)
                  this.txtNotifications.AppendText("  Inventory Selects Setup Completed" + System.Environment.NewLine);
              else if (radReadB4Select.Checked) 
              {
                  this.txtNotifications.AppendText("Post-Selects Starting" + System.Environment.NewLine);
                  this.txtNotifications.AppendText("  Post-Selects Setup Completed" + System.Environment.NewLine);
              }
              else
              {
                  if (clearMessages) this.txtNotifications.Clear();
                this.txtNotifications.AppendText("Pre-Selects Starting" + System.Environment.NewLine);
                  this.txtNotifications.AppendText("  Pre-Selects Setup Completed" + System.Environment.NewLine);
              }
              this.lblContReadIP.Text = "Multi-Reader";
          }));
      }
      catch (Exception setupEx)
      {
          System.Console.WriteLine(setupEx.ToString());
        return false;
      }
      return true;
    }

    /// <summary>
    /// Runs once per reader reply. Only the reply that brings activeReaderCount to zero moves on.
    /// After the select-only phase it switches to the standard phase and starts the extra select
    /// reads; after the standard phase it finishes the selects. The status value is not checked.
    /// </summary>
    public void CheckSetSelectParamComplete(RFIDStatus status, [CallerMemberName] string caller = null)
    {
      lock (activeReaderLock)
      {   // Lock out setting the parameter until all readers have set complete
          activeReaderCount--;
          if (activeReaderCount == 0)
          {
              for (int i = 0; (i < readerSequence.Length) && (readerSequence[i] != -1); i++)
              {
                readerCollection[readerSequence[i]].SetEngineeringValueReply -= CheckSetSelectParamComplete;
                readerCollection[readerSequence[i]].SetEngineeringValueReply += this.DisplayEngineeringCommandStatus;
              }
              if (selectPhase == SELECT_ONLY_PHASE)
              {
                  selectPhase = STANDARD_INVENTORY_SELECTS_PHASE;
                  InitiateExtraSelects();
              }
              else
                  ExtraSelectsFinished();
          }
      }
   }

    public bool InitiateExtraSelects()
    {
        try
        {
            // One count per started reader; each reader's timeout in ExtraSelectsCallback takes
            // one away.
            lock (activeReaderLock)
            {
                this.activeReaderCount = 0;
            }
            for (int i = 0; (i < readerSequence.Length) && (readerSequence[i] != -1); i++)
            {
                lock (activeReaderLock)
                {
                    this.activeReaderCount++;
                    readerCollection[readerSequence[i]].Tag = (object)(ushort)readerSequence[i];
                    readerCollection[readerSequence[i]].ChangeSensorReadCallback(this.ExtraSelectsCallback);
                    readerCollection[readerSequence[i]].StartContinuousRead(this.chkFastTidActive.Checked, this.chkIncludeReaderTimestamp.Checked);
                }
            }
            this.Invoke(new MethodInvoker(delegate {
                // The cycle shown is the total minus the cycles left, plus one. With a total of 3,
                // selectCycleCount 3 prints 1 and selectCycleCount 1 prints 3. The pre-select
                // label uses the same post-select total.
                if (radReadB4Select.Checked)
                    this.txtNotifications.AppendText(string.Format("  Post-Select {0} Started", (int)nudPostSelectCycleCount.Value - selectCycleCount + 1) + System.Environment.NewLine);
                else
                {
                    this.txtNotifications.AppendText(string.Format("  Pre-Select {0} Started", (int)nudPostSelectCycleCount.Value - selectCycleCount + 1) + System.Environment.NewLine);
                }
                this.lblContReadIP.Text = "Multi-Reader";
            }));
        }
        catch (Exception setupEx)
        {
            System.Console.WriteLine(setupEx.ToString());
            return false;
        }
        return true;
    }

    private void ExtraSelectsFinished()
    {
        // Runs on the UI thread. Post-select mode ends the run here with the end-of-inventory
        // marker. Pre-select mode resets the read time and starts the sequential read.
        Invoke(new MethodInvoker(delegate {
            this.readTimeTimer.Change(Timeout.Infinite, 1000);     // Stop inventory time count
            this.readerDwellTimer.Change(Timeout.Infinite, 5000);  // Stop inventory dwell timer
            if (radReadB4Select.Checked)
            {
                this.txtNotifications.AppendText("Post-Selects Finished." + System.Environment.NewLine);


                txtNotifications.AppendText(System.Environment.NewLine);
                TagReadInfo tagInfo = new TagReadInfo();
                tagInfo.status = RFIDStatus.SENSOR_TIMEOUT;
                sensorInfoQueue.Enqueue(tagInfo);   // This is done to signal tag info to outapps that inventory is done

                continuousReadState = ContinuousReadState.IDLE;
            }
            else if (radSelectB4Read.Checked)
            {
                this.txtNotifications.AppendText("Pre-Selects Finished." + System.Environment.NewLine);
                txtNotifications.AppendText(System.Environment.NewLine);
                readTime = 0;
                txtTagReadTime.Text = "0";

                // Set to RUNNING before the read starts, so the first dwell tick can stop it.
                continuousReadState = ContinuousReadState.RUNNING;
                // Acquire the clocks lock here.
                // This allows the "starter" of this sequential continuous read to
                // wait for a tag read to start the test clocks.               
                lock (clockLock)
                {
                    readClocksStarted = false;
                    // One-shot fallback. If no tag is read within 200 ms, this timer starts the
                    // read and dwell clocks anyway.
                    readerDwellTimer = new System.Threading.Timer(StartupClockTimer_Tick, WhichInventoryActive.SEQUENTIAL_READING, 200, Timeout.Infinite);
                }
                InitiateContinuousRead();
            }
        }));
    }

    /// <summary>
    /// 	This callback method is called by the reader with sensor data. It queues
    ///         the tag data for output and switches readers when the dwell time has expired.
    /// </summary>
    /// <param name="sensorInfo">
    /// Sensor data reported by the reader.
    /// </param>
    /// <param name="tagReader">
    /// Reader that reported the data.
    /// </param>
    /// <param name="obj">
    /// Not Used.
    /// </param>
    public void SensorDataReadCallback(SensorInfo sensorInfo, RFIDReader tagReader, Object obj)
    {
        short currentReader = readerSequence[readerSequenceIndex];
        // Copies the reader number set on the reader's Tag, so each queued read carries the reader
        // it came from.
        sensorInfo.Tag = tagReader.Tag;                     // Add reader number to structure and covert to ...
        switch ((int)sensorInfo.status)
        {
            case (int)RFIDStatus.SENSOR_TAG_FOUND:
                this.sensorInfoQueue.Enqueue(sensorInfo);       // ... enqueue for output to application 
                StartContinuousReadClocks();                    // ... check if we need to start the read time and dwell time clocks
                break;
            case (int)RFIDStatus.SENSOR_TIMEOUT:
                ((RFIDReader)readerCollection[currentReader].reader).ResetReceiveTimeout();    // ... Reset RFID Reader's timeout parameter because timeout is intentional
                lock (stopLock)
                {
                    switch (continuousReadState)
                    {
                        //// ... the dwell time has expired; switch readers
                        case ContinuousReadState.DWELL_TIME_STOP:
                            // ... Increment Reader Sequence index
                            readerSequenceIndex++;
                            // Wraps at the -1 terminator or at the array end. With a sequence of
                            // {2, 5, -1} the index goes 0, 1, then back to 0, so reader 2 reads,
                            // then reader 5, then reader 2 again.
                            if (readerSequenceIndex >= readerSequence.Length || readerSequence[readerSequenceIndex] == -1)
                            {
                                readerSequenceIndex = 0;
                            }
                            currentReader = readerSequence[readerSequenceIndex];
                            this.activeReaderNumber = readerCollection[currentReader].ReaderNumber;
                            // BeginInvoke: a Stop click on the UI thread may be waiting for stopLock.
                            BeginInvoke(new MethodInvoker(delegate {
                               lblContReadIP.Text = readerCollection[currentReader].ipAddress;
                            DoModuleTemperatureDisplay((readerCollection[currentReader]).CurrentTemperature);
                        }));
                            readerCollection[currentReader].StartContinuousRead(this.chkFastTidActive.Checked, this.chkIncludeReaderTimestamp.Checked);
                            this.continuousReadState = ContinuousReadState.RUNNING;
                            // The dwell timer is one-shot (period Timeout.Infinite), so it must be
                            // rearmed for each reader.
                            this.readerDwellTimer.Change(readerDwellTime, Timeout.Infinite);        // ... Restart Reader Dwell Timer
                            break;  
                        case ContinuousReadState.USER_ISSUED_STOP:
                            ContinuousReadStopped();
                            break;
                        // A timeout while RUNNING means the reader finished a timed inventory on
                        // its own.
                        default:
                            Console.WriteLine("Reader completed timed inventory.");
                            ContinuousReadStopped();
                            break;
                    }
                }
                break;
            case (int)RFIDStatus.SENSOR_TAG_READ_ENDED:
                this.sensorInfoQueue.Enqueue(sensorInfo);
                break;
        }
    }

    public void ExtraSelectsCallback(SensorInfo sensorInfo, RFIDReader tagReader, Object obj)
    {
        // Only timeouts are handled here; tags found during select cycles are not queued for
        // output.
        if (sensorInfo.status == RFIDStatus.SENSOR_TIMEOUT)
        {   // If the sensor tag info has timed out, device has completed its inventory. Reader needs to ...
            tagReader.ResetReceiveTimeout();    // ... Reset RFID Reader's timeout parameter because timeout is intentional
            lock (selectStopLock)
            {
                switch (continuousReadState)
                {
                    case ContinuousReadState.DWELL_TIME_STOP:
                        // Get the lock to update active readers number but don't keep it.
                        lock (activeReaderLock) { activeReaderCount--; if (activeReaderCount > 0) break; }
                        // selectCycleCount counts down. Above 1, another select cycle runs. At 1,
                        // the standard inventory selects are sent, and their completion ends the
                        // selects.
                        if (selectCycleCount > 1)
                        {
                            selectCycleCount--;
                            InitiateExtraSelects();
                            // The state is set while selectStopLock is held, so
                            // ExtraSelectDwellTimer_Tick cannot act on the new cycle before it is
                            // RUNNING.
                            continuousReadState = ContinuousReadState.RUNNING;
                            readerDwellTimer.Change(readerDwellTime, Timeout.Infinite);
                        }
                        else
                        {
                            SendInventorySelectOption(STANDARD_INVENTORY_SELECTS_PHASE);
                        }
                        break;
                    // A timeout outside DWELL_TIME_STOP means the readers ended on their own,
                    // which ends the selects.
                    default:
                        Console.WriteLine("Reader completed timed inventory.");
                        ExtraSelectsFinished();
                        break;
                }
            }
        }
    }

    private void StartupClockTimer_Tick(object obj)
    {
        // obj is the WhichInventoryActive value given when the timer was created. OFF_LINE_SELECTS
        // does nothing.
        WhichInventoryActive inventoryState = (WhichInventoryActive)obj;
        switch (inventoryState)
        {
            case WhichInventoryActive.SEQUENTIAL_READING:
                StartContinuousReadClocks();
                break;
            case WhichInventoryActive.CONCURRENT_READING:
                StartConcurrentReadClocks();
                break;
            case WhichInventoryActive.OFF_LINE_SELECTS:
                break;
        }
    }

    /// <summary>
    ///     This function is called when first tag is read during a sequential continuous read.
    ///     The purpose is to start a sequential continuous read's Read
    ///     Time in the Stop Time and the Dwell Time when appropriate.
    /// </summary>
    private void StartContinuousReadClocks()
    {
        // clockLock and readClocksStarted make the clocks start once per run. Whichever comes
        // first starts them: the first tag found or the 200 ms startup timer from
        // ExtraSelectsFinished.
        lock (clockLock)
        {
            if (!readClocksStarted)
            {   // Create a Threading.Timer for Dwell Time (a dwell of 0 never fires: the first reader reads on)
                readerDwellTimer = new System.Threading.Timer(ReaderDwellTimer_Tick, null, readerDwellTime == 0 ? Timeout.Infinite : readerDwellTime, Timeout.Infinite);
          readTimeTimer.Change(1000, 1000);   // Start the read time clock
                readClocksStarted = true;
            }
        }
    }

    /// <summary>
    /// 	The ReadTimeTimer_Tick is called once every second that a test is running.
    ///     It notifies the system how long a test has been running.
    /// </summary>
    /// <param name="obj">
    /// Not Used.
    /// </param>
    private void ReadTimeTimer_Tick(object obj)
    {
        this.readTime ++;
        Invoke(new MethodInvoker(delegate {
            txtTagReadTime.Text = readTime.ToString();
            txtTagReadTime.Refresh();
            OnReadTagTimerTick(readTime);
            // Remaining commissioning inventory time. With 30 and a readTime of 12, it shows 18.
            if (performingCommissioningInventory) txtInventoryTime.Text = ((int)commissioningInventoryTime - readTime).ToString();
            txtInventoryTime.Refresh();
        }));
        // A stop time of 0 leaves the run untimed.
        if (readStopTime > 0)     // Read Stop Time entered, test is a time limited
        {
            if (readTime >= readStopTime)
            {
                // The button captions act as the running state of each read type. They are read,
                // and the stop is made, on the UI thread.
                Invoke(new MethodInvoker(delegate {
                    if (btnReadConcurrently.Text == "Stop Concurrent Read") btnReadConcurrently_Click(null, null);
                    if (btnReadContinuous.Text == "Stop") StopContinuousRead();
                }));
            }
        }
    }

    private void ReaderDwellTimer_Tick(object obj)
    {
        lock (stopLock) 
        {
            // Only a RUNNING read moves to DWELL_TIME_STOP. A dwell tick that arrives after a user
            // stop leaves USER_ISSUED_STOP in place, and the run ends instead of switching
            // readers.
            if (continuousReadState == ContinuousReadState.RUNNING)
            {
                continuousReadState = ContinuousReadState.DWELL_TIME_STOP;
                readerCollection[readerSequence[readerSequenceIndex]].StopContinuousRead();
            }
        }
    }

    /// <summary>
    /// Application.Run starts a message loop that blocks the calling thread until the splash form
    /// closes.
    /// </summary>
    private void splashWorker()
    {
      splash = new Splash();
        Application.Run(splash);
    }

    /// <summary>
    /// Keeps the display values RestoreContinuousReadSetup puts back, then asks the reader for its settings:
    /// GetReaderSettingsHandler keeps them and sets the commissioning ones, and SetReaderSettingsHandler starts
    /// the read, whose reads and end come to SensorDataReadCallback as in a sequential read.
    /// </summary>
    private void StartCommissioningInventoryRead(AsyncReader reader)
    {
        savedReadInterval = txtStopAfter.Text;
        savedReaderDwellTime = txtReaderDwellTime.Text;
        UInt32.TryParse(savedCommInventoryTime, out commissioningInventoryTime);
        reader.Tag = (object)(ushort)readerSequence[readerSequenceIndex];
        reader.ChangeSensorReadCallback(this.SensorDataReadCallback);
        reader.GetReaderSettings();
    }
  }
}
