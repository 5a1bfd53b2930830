/*
 * Drives a reader through a firmware update, one configured step at a time, ending with a reboot
 * and a check of the versions the reader reports. Run blocks and calls Next every 100 ms until a
 * terminal state. Next does the connect, erase, program and verify work through a CodeUpdater. Two
 * states make no progress in Next and advance only when another caller passes heartbeats to
 * ProcessHeartbeatMessage while Run is looping: STARTING_UPLOAD waits for the matching op mode,
 * and WAITING_FOR_OPMODE_SWITCH and FINAL_REBOOT wait for "APP" or "AUT". All progress, including
 * errors, is sent through OnProgressInfoSent.
 */
using System;
using RFID.Notifications;
using RFID.Reader;

namespace AsyncRFIDReader
{
    public class FirmwareUpdaterStateMachine
    {
        /// <summary>
        /// Describes one update run: an ordered list of steps and the versions expected once every
        /// step has finished.
        /// </summary>
        public class UpdaterConfigInfo
        {
            public String Title { get; set; }
            public String ReaderType { get; set; }
            public String ReleaseDate { get; set; }
            public UpdaterFinalVersions FinalVersions { get; set; }
            /// <summary>
            /// Steps run in array order, indexed by _iLoadStep. Each code_type is lowercased by the
            /// constructor.
            /// </summary>
            public UpdaterStep[] Steps;        
        }

        /// <summary>
        /// One image to load. code_type picks the updater type and mode request ("bootloader",
        /// "application" or "bootstrap"), and file_location is passed to CodeUpdater.OpenFile.
        /// </summary>
        public class UpdaterStep
        {
            public String code_type { get; set; }
            public String file_location { get; set; }

            public UpdaterStep()
            {
                code_type = "";
                file_location = "";
            }
        }        
        
        /// <summary>
        /// Expected versions checked after the final reboot. A null entry skips that check.
        /// </summary>
        public class UpdaterFinalVersions
        {
            public String bootstrap { get; set; }
            public String bootloader { get; set; }
            public String application { get; set; }
        }

        /// <summary>
        /// progressInfo may be a message string, an int percentage (from ReportProgress and after
        /// programming), or null (the first call from InitSM).
        /// </summary>
        public delegate void ProgressHandler(UpdaterState state, Object progressInfo);
        public event ProgressHandler OnProgressInfoSent;

        private UpdaterConfigInfo jUpdaterConfigInfo;
        /// <summary>
        /// Shared by every step. Its Type is reset for each step before the image file is opened.
        /// </summary>
        private CodeUpdater _CodeUpdater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);
        private AsyncReader ActiveReader;

        private UpdaterState CurrentUpdaterState;
        /// <summary>
        /// Index into Steps of the step in progress. It runs past the last index to trigger the
        /// final reboot.
        /// </summary>
        private int _iLoadStep = 0;
        /// <summary>
        /// When set, the application step runs first without requesting the bootloader mode switch.
        /// The flag is then cleared and the whole list restarts from step 0.
        /// </summary>
        private bool _bForceLoadAppFirst = false;
        /// <summary>
        /// Set as "V{major}.{minor}" during application or bootloader steps and left empty
        /// otherwise. If it stays empty, the bootloader version check is skipped.
        /// </summary>
        private String _sBootloaderVersion = "";
        /// <summary>
        /// Connection retry limit. The loop in Next makes up to six attempts, because the count is
        /// compared before it is incremented.
        /// </summary>
        private const int _iNumberOfRetries = 5;

        /// <summary>
        /// ALL_STEPS_COMPLETE, UPDATE_ERROR and INTERNAL_ERROR are the terminal states that end
        /// Run.
        /// </summary>
        public enum UpdaterState
        {
            IDLE = 0,
            STARTING_UPLOAD = 1,
            READY_TO_CONNECT = 2,
            CONNECTED = 3,
            ERASED = 4,
            PROGRAMMED = 5,
            VERIFIED = 6,
            WAITING_FOR_OPMODE_SWITCH = 7,
            UPDATER_STEP_COMPLETE = 8,
            ALL_STEPS_COMPLETE = 9,
            FINAL_REBOOT = 10,
            UPDATE_ERROR = 11,
            INTERNAL_ERROR = 12
        }

        public FirmwareUpdaterStateMachine(AsyncReader oReaderToUpdate, String sIpAddress, UpdaterConfigInfo oUpdaterConfigInfo, bool bForceLoadAppFirst)
        {
            ActiveReader = oReaderToUpdate;
            jUpdaterConfigInfo = oUpdaterConfigInfo;
            _bForceLoadAppFirst = bForceLoadAppFirst;            
            // Removing before adding leaves a single subscription from this instance. A reader
            // exception during a bootloader action then moves the machine to UPDATE_ERROR.
            ActiveReader.BootloaderActionException -= new SetValueExceptionHandler(UpdaterExceptionHandler);
            ActiveReader.BootloaderActionException += new SetValueExceptionHandler(UpdaterExceptionHandler);

            // Lowercasing here lets the later code compare code_type against lowercase literals
            // regardless of how the config spells it.
            for (int x = 0; x < jUpdaterConfigInfo.Steps.Length; x++)
                jUpdaterConfigInfo.Steps[x].code_type = jUpdaterConfigInfo.Steps[x].code_type.ToLower();

            _CodeUpdater.sIPAddress = sIpAddress;
            _CodeUpdater.port = 3986;
            // The flag is true only when the reader type starts with "SE".
            _CodeUpdater.bReaderIsEnterprise = (this.ActiveReader.readerType.Substring(0, 2) == "SE");
            // CodeUpdater percentages are forwarded to listeners tagged with the current state.
            _CodeUpdater.OnProgressPercentage += new CodeUpdater.ProgressPercentageHandler(this.ReportProgress);
            CurrentUpdaterState = UpdaterState.IDLE;
        }

        /// <summary>
        /// Blocks the calling thread until the update ends. Heartbeats must therefore reach
        /// ProcessHeartbeatMessage from another thread, or the states that wait on op mode never
        /// advance.
        /// </summary>
        public void Run()
        {
            // Only a machine still in IDLE can start. A second call on the same instance returns
            // at once.
            if( CurrentUpdaterState != UpdaterState.IDLE ) return;
            InitSM();
            // The 100 ms sleep paces polling. States that wait on heartbeats simply fall through
            // Next until another caller changes CurrentUpdaterState.
            while( CurrentUpdaterState != UpdaterState.ALL_STEPS_COMPLETE && CurrentUpdaterState != UpdaterState.INTERNAL_ERROR && CurrentUpdaterState != UpdaterState.UPDATE_ERROR)
            {
                Next();
                System.Threading.Thread.Sleep(100);
            }
            // The error paths leave the image file open; it is closed here.
            _CodeUpdater.CloseFile();
            if (CurrentUpdaterState == UpdaterState.ALL_STEPS_COMPLETE)
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Reader Update Completed Successfully");
            else OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Reader Update Failed." + Environment.NewLine + "Make sure reader has power, then retry the update process");
        }

        /// <summary>
        /// Only three states react to heartbeats. In any other state the heartbeat is ignored.
        /// </summary>
        public void ProcessHeartbeatMessage(HeartbeatProperties properties)
        {
            String sOpMode = properties.FindItem("OpMode");
            if (CurrentUpdaterState == UpdaterState.STARTING_UPLOAD)
            {
                // The op mode must suit the current step's type: "UPD" for an application step,
                // "BLU" for a bootloader or bootstrap step. Any other pairing keeps waiting.
                if (sOpMode == "UPD" && jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application")
                {
                    CurrentUpdaterState = UpdaterState.READY_TO_CONNECT;
                }
                else if (sOpMode == "BLU" && (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader" || jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootstrap"))
                {
                    CurrentUpdaterState = UpdaterState.READY_TO_CONNECT;
                }
            }
            else if (CurrentUpdaterState == UpdaterState.WAITING_FOR_OPMODE_SWITCH)
            {
                // Either "APP" or "AUT" counts as the reader having left the updater after a step.
                if (sOpMode == "APP" || sOpMode == "AUT")
                {
                    CurrentUpdaterState = UpdaterState.UPDATER_STEP_COMPLETE;
                }
            }
            else if (CurrentUpdaterState == UpdaterState.FINAL_REBOOT)
            {
                if (sOpMode == "APP" || sOpMode == "AUT")
                {
                    // Verification waits for a heartbeat count above 1, so the first ready
                    // heartbeat after the reboot is passed over. An empty count also leaves the
                    // state unchanged.
                    String sReadyBeatCount = properties.FindItem("HBCount");
                    if (sReadyBeatCount != "" && Int32.Parse(sReadyBeatCount) > 1)
                    {
                        CurrentUpdaterState = VerifyVersionInfo(properties) ? UpdaterState.ALL_STEPS_COMPLETE : UpdaterState.UPDATE_ERROR;                        
                    }                    
                }
            }
        }

        /// <summary>
        /// Advances the machine by at most one state per call. Run calls it repeatedly, and a
        /// failure in any stage sets UPDATE_ERROR, which ends Run.
        /// </summary>
        public void Next()
        {
            Console.WriteLine("FWUpdaterSM.Next state: " + CurrentUpdaterState.ToString());
            switch (CurrentUpdaterState)
            {
                case UpdaterState.IDLE:
                    CurrentUpdaterState = ActivateUpdaterStep();
                    break;

                case UpdaterState.STARTING_UPLOAD:
                    // Do Nothing ;   Ensure reader has switched to the Updater.
                    break;

                // The loop condition uses x before incrementing it. Values 0 to 5 pass, giving six
                // Connect attempts with a 250 ms pause after each failure.
                case UpdaterState.READY_TO_CONNECT:
                    int x = 0;
                    bool connectSuccess = false;
                    while (!connectSuccess && (x++ <= _iNumberOfRetries))
                    {
                        connectSuccess = _CodeUpdater.Connect();
                        if (connectSuccess) break; // Good
                        else System.Threading.Thread.Sleep(250);
                    }
                    if (!connectSuccess)
                    {
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Fatal Error (1). Unable to connect. Aborting firmware" + 
                            Environment.NewLine + "update. Check network connections and verify that " + Environment.NewLine +
                            "UDP Port 3986 is not being blocked by firewalls," + Environment.NewLine + "then restart the firmware update process.");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                        break;
                    }

                    // The bootloader version is read on every step but stored only for application
                    // and bootloader steps. The reader is restarted before the failure is
                    // reported.
                    if (!_CodeUpdater.GetBootloaderVersion())
                    {
                        _CodeUpdater.RestartApplication();
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Fatal Error(2). Unable to get bootloader " +
                                 "version number." + Environment.NewLine + "Aborting firmware update. If reader doesn't restart" +
                                 Environment.NewLine + "properly, manually reboot (or power cycle) and retry" + Environment.NewLine +
                                 "the update process.");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                        break; 
                    }
                    if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application" || jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader")
                    {
                        // For example, major 2 and minor 5 give "V2.5". This is compared for exact
                        // equality in VerifyVersionInfo.
                        _sBootloaderVersion = String.Format("V{0}.{1}", _CodeUpdater.BLMajorNumber, _CodeUpdater.BLMinorNumber);
                    }

                    CurrentUpdaterState = UpdaterState.CONNECTED;
                    break;

                // Erase, program and verify each run as a separate Next call. Every failure
                // restarts the application before setting UPDATE_ERROR.
                case UpdaterState.CONNECTED:
                    // Erase
                    if (_CodeUpdater.SendEraseCommand())
                    {
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Programming ...");
                        CurrentUpdaterState = UpdaterState.ERASED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Erase command failed");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                case UpdaterState.ERASED:
                    // Program
                    if (_CodeUpdater.ProgramFlash())
                    {
                        // An int argument reports a percentage, so 100 here marks programming as
                        // finished.
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, 100);
                        CurrentUpdaterState = UpdaterState.PROGRAMMED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Failed writing program to flash.");
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                case UpdaterState.PROGRAMMED:
                    // Verify
                    if (_CodeUpdater.VerifyProgram())
                    {
                        _CodeUpdater.RestartApplication();
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Firmware verified. Restarting ...");
                        CurrentUpdaterState = UpdaterState.VERIFIED;
                    }
                    else
                    {
                        _CodeUpdater.RestartApplication();
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Firmware verification failed");
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
                    }
                    break;

                // The image file is closed here, or by Run when the update ends in an error.
                case UpdaterState.VERIFIED:
                    // The file is closed only on success. The next step's OpenFile uses the same
                    // CodeUpdater.
                    _CodeUpdater.CloseFile();
                    _CodeUpdater.RestartApplication();
                    CurrentUpdaterState = UpdaterState.WAITING_FOR_OPMODE_SWITCH;
                    break;

                case UpdaterState.WAITING_FOR_OPMODE_SWITCH:
                    // Wait for transition from updater to appropriate op mode
                    // Do Nothing
                    break;
                
                // The completed step's type is reported, then returning to IDLE makes the next
                // Next call activate the following step.
                case UpdaterState.UPDATER_STEP_COMPLETE:
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, this.jUpdaterConfigInfo.Steps[_iLoadStep].code_type);
                    CurrentUpdaterState = UpdaterState.IDLE;

                    // After the forced application load, the index goes back to 0 rather than
                    // moving on. The full list then runs, including the application step again,
                    // this time with the mode switch.
                    if (_bForceLoadAppFirst)
                    {
                        _iLoadStep = 0;
                        _bForceLoadAppFirst = false;
                        this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, " *************************************************" + Environment.NewLine + 
                                                                               "Corrupt Application firmware reloaded." + Environment.NewLine +
                                                                               "    Starting full update from beginning." + Environment.NewLine + 
                                                                               " *************************************************" + Environment.NewLine);
                    }
                    else _iLoadStep++;

                    break;

                case UpdaterState.FINAL_REBOOT:
                    // Do Nothing
                    break;

                case UpdaterState.ALL_STEPS_COMPLETE:
                    // Do Nothing
                    break;

                case UpdaterState.UPDATE_ERROR:
                    // Do Nothing
                    break;

                case UpdaterState.INTERNAL_ERROR:
                    // Do Nothing
                    break;

            }
        }

        /// <summary>
        /// Sets the starting step. With the force flag, it is the first "application" step, or step
        /// 0 if there is none.
        /// </summary>
        private void InitSM()
        {
            _iLoadStep = 0;
            if( _bForceLoadAppFirst )
            {
                for (int x = 0; x < jUpdaterConfigInfo.Steps.Length; x++)
                {
                    if (jUpdaterConfigInfo.Steps[x].code_type == "application")
                    {
                        _iLoadStep = x;
                        break;
                    }
                }
            }

            // The first notification carries null progress info in the IDLE state.
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, null);
            if (_bForceLoadAppFirst) OnProgressInfoSent?.Invoke(CurrentUpdaterState,
                " *************************************************" + Environment.NewLine +
                "Application firmware appears to be corrupt." + Environment.NewLine +
                "    Restoring Application firmware first." + Environment.NewLine +
                " *************************************************" + Environment.NewLine);
        }

        /// <summary>
        /// Opens the current step's image and asks the reader to enter the mode for that step,
        /// returning STARTING_UPLOAD to wait for the heartbeat. Past the last step, it reboots and
        /// returns FINAL_REBOOT. On an open failure, it returns INTERNAL_ERROR.
        /// </summary>
        private UpdaterState ActivateUpdaterStep()
        {
            // For example, with three steps and _iLoadStep 0 the message reads "Step 1 of 3.
            // Updating bootloader."; when _iLoadStep reaches 3 the else branch reboots.
            if (_iLoadStep < jUpdaterConfigInfo.Steps.Length)
            {
                String sStepMessage = String.Format("Step {0} of {1}. ", _iLoadStep + 1,jUpdaterConfigInfo.Steps.Length) +
                    "Updating " + jUpdaterConfigInfo.Steps[_iLoadStep].code_type + ".";
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, sStepMessage);

                if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootloader")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.BOOTLOADER;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        // The state is set before the notifications so listeners see
                        // INTERNAL_ERROR. Next stores the same value from the return.
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Bootloader file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }
                    ActiveReader.reader.EnterBootloaderProgrammingMode();
                }
                else if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "application")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.APPLICATION;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Application file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }
                    // With the force flag still set, no mode switch is requested. The heartbeat
                    // must still report "UPD" before the step can connect.
                    if( !_bForceLoadAppFirst ) ActiveReader.reader.EnterBootloaderMode();
                }
                else if (jUpdaterConfigInfo.Steps[_iLoadStep].code_type == "bootstrap")
                {
                    _CodeUpdater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
                    if (!_CodeUpdater.OpenFile(jUpdaterConfigInfo.Steps[_iLoadStep].file_location))
                    {
                        CurrentUpdaterState = UpdaterState.INTERNAL_ERROR;
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Internal Error: Failed to open Bootstrap file");
                        OnProgressInfoSent?.Invoke(CurrentUpdaterState, _CodeUpdater.ErrorMessage);
                        return UpdaterState.INTERNAL_ERROR;
                    }
                    ActiveReader.reader.EnterBootstrapProgrammingMode();
                }
            }
            else
            {
                // Do a final reboot
                ((RFIDReader)this.ActiveReader.reader).Reboot();
                // Set before the notification so listeners see FINAL_REBOOT.
                // ProcessHeartbeatMessage then performs the version check.
                CurrentUpdaterState = UpdaterState.FINAL_REBOOT;
                OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Rebooting ...");
                return CurrentUpdaterState;
            }

            return UpdaterState.STARTING_UPLOAD;
        }

        /// <summary>
        /// Subscribed to CodeUpdater.OnProgressPercentage in the constructor.
        /// </summary>
        public void ReportProgress(int iProgressPercentage)
        {
            this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, iProgressPercentage);
        }


        /// <summary>
        /// Can run while Run is looping. Setting UPDATE_ERROR makes the loop exit on its next
        /// check, and Run then closes the file and reports failure.
        /// </summary>
        private void UpdaterExceptionHandler(Exception ex, String caller)
        {
            _CodeUpdater.state = CodeUpdater.UpdaterStates.IDLE;
            CurrentUpdaterState = UpdaterState.UPDATE_ERROR;
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, ex.Message);
        }

        /// <summary>
        /// Checks each configured final version against the heartbeat and the stored bootloader
        /// version. Every mismatch is reported, and the method returns false if any check fails.
        /// </summary>
        private bool VerifyVersionInfo(HeartbeatProperties properties)
        {
            bool allRevsAreGood = true;
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "");
            OnProgressInfoSent?.Invoke(CurrentUpdaterState, "Checking firmware version numbers...");

            String sBootStrapVersion = properties.FindItem("BootstrapVersion");
            if( jUpdaterConfigInfo.FinalVersions.bootstrap != null )
            {
                // Bootstrap passes when the reported string compares greater than or equal to the
                // expected one. This is a string comparison, not a numeric one.
                if (sBootStrapVersion.CompareTo(jUpdaterConfigInfo.FinalVersions.bootstrap) >= 0)
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootstrap Version >= '" + 
                        jUpdaterConfigInfo.FinalVersions.bootstrap + "' verified.");
                }
                else
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootstrap Version '" + sBootStrapVersion + "' invalid.");
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.bootstrap + "'.");
                    allRevsAreGood = false;
                }
            }

            // The bootloader value comes from the updater connection, not the heartbeat. It is
            // checked only if some step stored it.
            if (jUpdaterConfigInfo.FinalVersions.bootloader != null && _sBootloaderVersion != "")
            {
                if ( _sBootloaderVersion == jUpdaterConfigInfo.FinalVersions.bootloader )
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootloader Version '" + _sBootloaderVersion + "' verified.");
                }
                else
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Bootloader Version '" + _sBootloaderVersion + "' invalid.");
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.bootloader + "'.");
                    allRevsAreGood = false;
                }
            }

            String sAppVersion = properties.FindItem("ReaderVersion");
            if (jUpdaterConfigInfo.FinalVersions.application != null)
            {
                // The application version must match the expected string exactly.
                if (sAppVersion == jUpdaterConfigInfo.FinalVersions.application)
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Application Version '" + sAppVersion + "' verified.");
                }
                else
                {
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "  Application Version '" + sAppVersion + "' invalid.");
                    this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "    Expected value to be '" + jUpdaterConfigInfo.FinalVersions.application + "'.");
                    allRevsAreGood = false;
                }
            }

            this.OnProgressInfoSent?.Invoke(CurrentUpdaterState, "");
            return allRevsAreGood;
        }

    }
}
