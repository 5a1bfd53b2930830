/*
 * Serialises every command for one RFID reader through a single background queue and hands the
 * results back through events. Most public methods wrap a reader call in an unstarted Task, either
 * through one of the Queue helpers or inline, add it to tasks and set TaskManagerMRE.
 * ReaderTasks_DoWork then starts and waits on each task in turn, so calls reach the reader one at
 * a time, in the order they were queued. The helpers differ in which events carry the status, the
 * value and any exception, which keeps user, engineering, bootloader, tag-access and connectivity
 * replies apart, each tagged with a caller name. A few methods act on reader directly from the
 * calling thread, among them SetIPv4CommLink, the callback setters, Set24VConfiguration and
 * StartAutoSensProgram. Queued tasks and direct calls share the reader field: Close swaps in a new
 * reader and Shutdown clears it, while the worker keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RFID.RFIDEngineeringReader;
using RFID.Reader;


namespace AsyncRFIDReader
{
    /// <summary>
    /// Owns one RFIDEngineeringReader and one queue worker. Subscribe to the reply and exception
    /// events before queuing commands. Depending on the helper, a command whose event has no
    /// subscriber drops its result, prints to the console or raises an exception into an exception
    /// event. Events raised by queued tasks fire on the thread-pool thread that runs the task, not
    /// on the thread that queued the command.
    /// </summary>
    public class AsyncReader
    {
        /// <summary>
        /// Port paired with ipAddress for the reader link. Only the constructors, Close and
        /// SetIPv4CommLink assign it, and each of them passes the new pair to the reader they
        /// create or update.
        /// </summary>
        private ushort sensorPort;

        /// <summary>
        /// The constructors and Close set this to an empty string. No other member of this class
        /// reads or writes it.
        /// </summary>
        public string MACAddress { get; set; }

        /// <summary>
        /// Compared as a whole string in StartContinuousRead and GetAntennaConnections to decide
        /// which reader calls are made. This class never assigns it, so it stays null until a
        /// caller sets it, for example from the GetBuildVersionReply value.
        /// </summary>
        public string buildNumber { get; set; }

        /// <summary>
        /// StartContinuousRead checks its first two characters to choose whether to set inventory
        /// options. This class does not assign it, and SetReaderType does not update it either.
        /// </summary>
        public string readerType { get; set; }

        /// <summary>
        /// Kept in step with the link by SetIPv4CommLink and Close. The constructors give it a
        /// fixed default before they create the reader. SetIPv6Address and SetIPv4Settings leave it
        /// unchanged.
        /// </summary>
        public string ipAddress { get; set; }

        /// <summary>
        /// Set to 0 by each constructor. It is not read anywhere in this class.
        /// </summary>
        public ushort ReaderNumber { get; set; }

        /// <summary>
        /// Starts at -1 in each constructor. No method of this class updates it afterwards.
        /// </summary>
        public int LastReceivedSequenceNumber { get; set; }

        /// <summary>
        /// GetModuleTemperature delivers its reading through GetTemperatureReply and does not store
        /// it here, so this keeps its starting value unless a caller assigns it.
        /// </summary>
        public double CurrentTemperature { get; set; }

        /// <summary>
        /// Kept for callers. No method in this class reads it.
        /// </summary>
        public uint killPassword { get; set; }

        /// <summary>
        /// Reads and writes the object held by the current reader instance. After Shutdown sets
        /// reader to null, both accessors throw. After Close, they refer to the replacement reader.
        /// </summary>
        public object Tag
        {
            get
            {
                return reader.Tag;
            }

            set
            {
                reader.Tag = value;
            }
        }

        /// <summary>
        /// The command methods that use anonymous delegates read this field when their task runs,
        /// not when they are queued. Methods that pass a method group, such as reader.Reboot or
        /// reader.SetReaderName, bind to the reader instance at the moment they are called. Close
        /// replaces the instance and Shutdown clears it, so which reader a queued command reaches
        /// depends on which form the command uses.
        /// </summary>
        public RFIDEngineeringReader reader = null;

        /// <summary>
        /// Picks the M5E or the other branch in GetAntennaConnections, GetPortReturnLoss and
        /// SetTestFrequency. It defaults to MODULE_TYPE.M5E and is changed only by callers.
        /// </summary>
        public MODULE_TYPE modType = MODULE_TYPE.M5E;

        /// <summary>
        /// When true, GetReaderIds skips the serial-number query. Nothing in this class sets it.
        /// </summary>
        public bool oldFirmware = false;

        private static readonly object _AsyncConcurrentLock = new object();

        /// <summary>
        /// Written only by the worker loop, around each task it runs. IsBusy reads it from any
        /// thread.
        /// </summary>
        private bool taskIsBusy = false;

        /// <summary>
        /// Many producers enqueue into it, from any thread, and ReaderTasks_DoWork is the single
        /// consumer. Each task goes in unstarted and only the worker calls Start, which is what
        /// keeps the queue serial. A task started elsewhere would make the worker's Start throw.
        /// </summary>
        private ConcurrentQueue<Task> tasks = new ConcurrentQueue<Task>();

        /// <summary>
        /// Created and started once in each constructor. Close and Shutdown leave it running, so
        /// the queue stays usable after Close.
        /// </summary>
        private BackgroundWorker ReaderTaskWorker = null;
        /// <summary>
        /// Starts unsignalled. Each enqueue sets it, and the worker resets it before draining, so a
        /// command queued during a drain leaves the event set and the next WaitOne returns at once.
        /// </summary>
        private ManualResetEvent TaskManagerMRE = new ManualResetEvent(false);

        /// <summary>
        /// Shape of a reader call that returns only a status. Method groups such as reader.Reboot
        /// and reader.ClearErrorList convert to it directly.
        /// </summary>
        private delegate RFIDStatus DoActionRequest();

        /// <summary>
        /// Signature of every typed reply event. It carries the status, the value the get delegate
        /// produced, whatever that status was, and the caller name given to the helper.
        /// </summary>
        public delegate void DeliverDataCallback<T>(RFIDStatus status, T Value, string caller);

        /// <summary>
        /// The out parameter lets the queued task pass a value on to the reply event even when the
        /// status is not OK.
        /// </summary>
        private delegate RFIDStatus GetValueRequest<T>(out T Value);

        /// <summary>
        /// The value is captured when the command is queued and passed in when the task runs.
        /// </summary>
        private delegate RFIDStatus SetValueRequest<T>(T Value);

        /// <summary>
        /// Receives every status from the user action and user set helpers, OK included. It also
        /// receives non-OK results from the bootloader action helper.
        /// </summary>
        public event SetValueReplyHandler SetUserValueReply;
        /// <summary>
        /// Receives exceptions from the user action, set and get helpers. This includes the
        /// exception those set and get helpers throw when their reply event has no subscriber.
        /// </summary>
        public event SetValueExceptionHandler UserValueReplyException;

        /// <summary>
        /// Receives every engineering set status, non-OK engineering action statuses and
        /// register-write results from the mode-programming routines. It also receives the
        /// invalid-name report from ProgramCustomRegion, which is raised on the calling thread.
        /// </summary>
        public event SetValueReplyHandler SetEngineeringValueReply;
        /// <summary>
        /// Receives exceptions from the engineering helpers and from the inline Expresso and
        /// custom-mode tasks. With no subscriber, these go to the console.
        /// </summary>
        public event SetValueExceptionHandler EngineeringValueReplyException;

        /// <summary>
        /// Raised only by QueueBootloaderActionTask, for exceptions thrown by bootloader actions
        /// and firmware-update steps.
        /// </summary>
        public event SetValueExceptionHandler BootloaderActionException;

        /// <summary>
        /// Receives every status from QueueTagAccessSetValueTask, OK included.
        /// </summary>
        public event SetValueReplyHandler SetTagAccessReply;
        /// <summary>
        /// Receives exceptions from both tag-access helpers, which also serve DoHttpRequest.
        /// </summary>
        public event SetValueExceptionHandler TagAccessException;

        /// <summary>
        /// Fired by CheckSensorConnection with true and OK whenever the hardware-id query returns
        /// without throwing.
        /// </summary>
        public event DeliverDataCallback<bool> ConnectivityCheckReply;
        /// <summary>
        /// The only sign from CheckSensorConnection that the reader did not answer.
        /// </summary>
        public event SetValueExceptionHandler ConnCheckException;

        public event DeliverDataCallback<byte> GetBaudRateReply;

        public event DeliverDataCallback<byte> GetSearchModeReply;

        public event DeliverDataCallback<ushort> GetExtendedErrorCodeReply;

        public event DeliverDataCallback<string> GetReaderNameReply;

        public event DeliverDataCallback<string> GetReaderTypeReply;

        public event DeliverDataCallback<double> GetTemperatureReply;

        public event DeliverDataCallback<byte> GetRegionSettingReply;
        public event DeliverDataCallback<string> GetRegionSettingStringReply;

        /// <summary>
        /// Four bytes, filled by the private GetNcSwitchStatus that GetPOESetup queues.
        /// </summary>
        public event DeliverDataCallback<byte[]> GetNcSwitchStatusReply;

        /// <summary>
        /// Four bytes, filled by GetNoSwitchStatus. It is queued second by GetPOESetup.
        /// </summary>
        public event DeliverDataCallback<byte[]> GetNoSwitchStatusReply;

        /// <summary>
        /// Four bytes, filled by GetPseSwitchStatus. It is queued third by GetPOESetup.
        /// </summary>
        public event DeliverDataCallback<byte[]> GetPseSwitchStatusReply;

        /// <summary>
        /// Eight values per reply, built by GetPseIvReadings from two four-element reads.
        /// </summary>
        public event DeliverDataCallback<uint[]> GetPseIvReadingsReply;

        /// <summary>
        /// Carries the bootloader port together with the two address values returned by the same
        /// reader call.
        /// </summary>
        public event DeliverDataCallback<BootloaderInfo> GetBootloaderInfoReply;

        public event DeliverDataCallback<ErrorList> GetErrorListReply;

        public event DeliverDataCallback<byte> GetGPIOsReply;

        /// <summary>
        /// Two flags, filled in the same order that Set24VConfiguration sends them.
        /// </summary>
        public event DeliverDataCallback<bool[]> Get24VStatusReply;

        public event DeliverDataCallback<HoppingTable> GetHoppingTableReply;

        public event DeliverDataCallback<byte> GetRfModeReply;

        public event DeliverDataCallback<ExpressoModeParameters> GetExpressoModeParametersReply;

        public event DeliverDataCallback<byte[]> GetGen2ParamsReply;

        public event DeliverDataCallback<TemperatureNotificationSettings> GetTempNotificationSettingsReply;

        /// <summary>
        /// Element 0 is the read time and element 1 is the gap time, the same order SetReadGapTimes
        /// uses.
        /// </summary>
        public event DeliverDataCallback<ushort[]> GetReadGapTimesReply;

        /// <summary>
        /// Trimmed to the length the reader reports, so it can be shorter than 16 or empty.
        /// </summary>
        public event DeliverDataCallback<byte[]> GetAntennaReadSequenceReply;

        public event DeliverDataCallback<bool> GetContWaveSettingReply;

        /// <summary>
        /// For the M5E branch, trimmed to the antenna count the check returns. For other modules,
        /// empty when the build is too old.
        /// </summary>
        public event DeliverDataCallback<bool[]> GetConnectedAntennasReply;
        public event DeliverDataCallback<PowerSettings> GetPowerSettingsReply;

        /// <summary>
        /// Three strings in the order hardware id, firmware id, then serial number or
        /// "Unavailable".
        /// </summary>
        public event DeliverDataCallback<string[]> GetReaderIdsReply;

        public event DeliverDataCallback<string> GetBuildVersionReply;

        /// <summary>
        /// Three strings in the order module hardware id, module firmware id, module reader id.
        /// </summary>
        public event DeliverDataCallback<string[]> GetModuleIdsReply;

        public event DeliverDataCallback<bool> GetLocatorSignalStateReply;

        public event DeliverDataCallback<HeartbeatSettings> GetHeartbeatSettingsReply;

        public event DeliverDataCallback<SntpSettings> GetSntpSettingsReply;

        public event DeliverDataCallback<IPv4Settings> GetIPv4SettingsReply;

        public event DeliverDataCallback<ReaderConfig> GetReaderConfigurationReply;

        public event DeliverDataCallback<uint> GetProfileTimeReply;

        public event DeliverDataCallback<byte[]> GetPoECountsReply;

        public event DeliverDataCallback<byte> Get5980RegisterValueReply;

        public event DeliverDataCallback<byte> GetEthernetRegisterValueReply;

        public event DeliverDataCallback<byte[]> GetMemoryContentsReply;

        public event DeliverDataCallback<double> GetPortReturnLossReply;

        public event DeliverDataCallback<uint> GetActiveAntennaReply;

        /// <summary>
        /// Shared by ReadTagData and ReadRfMicronSensorData. The caller argument tells the two
        /// apart.
        /// </summary>
        public event DeliverDataCallback<TagData> ReadTagDataReply;
        /// <summary>
        /// Raised once per WriteTagData command, after all retries and validation rounds are over.
        /// </summary>
        public event DeliverDataCallback<TagData> WriteTagDataReply;
        public event DeliverDataCallback<TagLocks> LockTagDataReply;

        /// <summary>
        /// The byte is the tag access error returned by the kill call.
        /// </summary>
        public event DeliverDataCallback<byte> KillTagReply;

        public event DeliverDataCallback<CommissioningReaderSettings> GetReaderSettingsReply;
        /// <summary>
        /// The string is empty when every step succeeded, and otherwise names the step that failed.
        /// </summary>
        public event DeliverDataCallback<string> SetReaderSettingsReply;
        /// <summary>
        /// The same contract as SetReaderSettingsReply, filled by ResetReaderSettings.
        /// </summary>
        public event DeliverDataCallback<string> ResetReaderSettingsReply;

        public event DeliverDataCallback<byte[]> GetMtiRegisterContentsReply;

        public event DeliverDataCallback<byte[]> GetFirmwareStateInfoReply;

        /// <summary>
        /// Receives the raw response of each successful register write in the Expresso and China
        /// custom-mode routines. It is not used by ProgramCustomRegion.
        /// </summary>
        public event DeliverDataCallback<byte[]> M200RegisterPokeReply;

        public event DeliverDataCallback<bool> GetDrmStateReply;

        public event DeliverDataCallback<SJC_Parameters> GetSjcSetupReply;

        /// <summary>
        /// Its value is the same status as its first argument, both decoded from response byte 6.
        /// </summary>
        public event DeliverDataCallback<RFIDStatus> SetFreqHopTimeReply;

        public event DeliverDataCallback<uint> GetFreqHopTimeReply;

        /// <summary>
        /// Two bytes in the order inventory mode, then preselect count.
        /// </summary>
        public event DeliverDataCallback<byte[]> GetSelectParametersReply;

        public event DeliverDataCallback<byte> GetAfecModeReply;

        public event DeliverDataCallback<EpicInfo> GetEpicStatusReply;

        public event DeliverDataCallback<TagFilter> GetInventoryFilterReply;

        public event DeliverDataCallback<GPSData> GetGPSDataReply;

        public event DeliverDataCallback<GPSConfig> GetGPSConfigReply;

        public event DeliverDataCallback<IMUData> GetIMUDataReply;

        public event DeliverDataCallback<IMUConfig> GetIMUConfigReply;

        public event DeliverDataCallback<string> GetAutoSensProgramReply;

        public event DeliverDataCallback<string> GetConnectionInfoReply;

        public event DeliverDataCallback<bool> GetAutoSensStartupStateReply;

        /// <summary>
        /// Raised after each updater step that returns true, following a 100 ms pause, on the
        /// task's thread.
        /// </summary>
        public event Action<CodeUpdater> FirmwareUpdateProgressReporter;

        /// <summary>
        /// Raised at most once per UpdateFirmware call, when updater.Next returns false.
        /// </summary>
        public event Action<string> FirmwareUpdaterErrorReporter;

        public event DeliverDataCallback<string> GetReaderDateAndTimeReply;

        /// <summary>
        /// Receives the response text from DoHttpRequest. Failures go to TagAccessException.
        /// </summary>
        public event DeliverDataCallback<string> HandleHttpResponse;

        /// <summary>
        /// Each constructor sets the defaults, builds a reader bound to the default address and
        /// port with the supplied callback, and starts the queue worker. Commands can be queued at
        /// once, but they reach the default address until SetIPv4CommLink is called.
        /// </summary>
        public AsyncReader(TagReadHandler continuousReadCallback)
        {
            ReaderNumber = 0;
            LastReceivedSequenceNumber = -1;
            // -100 is the value CurrentTemperature holds before any reading is stored.
            CurrentTemperature = -100;

            MACAddress = "";
            ipAddress = "192.168.1.150";
            sensorPort = 5000;

            // Create a reader, and provide the continuous read callback
            reader = new RFIDEngineeringReader(ipAddress, sensorPort, continuousReadCallback);

            ReaderTaskWorker = new BackgroundWorker();
            ReaderTaskWorker.WorkerSupportsCancellation = true;
            ReaderTaskWorker.DoWork += new DoWorkEventHandler(ReaderTasks_DoWork);
            // The consumer loop starts here and blocks on TaskManagerMRE until the first command
            // is queued.
            ReaderTaskWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The same setup as the TagReadHandler constructor. Only the callback type given to the
        /// reader differs.
        /// </summary>
        public AsyncReader(TagReadHandler2 continuousReadCallback)
        {
            ReaderNumber = 0;
            LastReceivedSequenceNumber = -1;
            CurrentTemperature = -100;

            MACAddress = "";
            ipAddress = "192.168.1.150";
            sensorPort = 5000;

            // Create a reader, and provide the continuous read callback
            reader = new RFIDEngineeringReader(ipAddress, sensorPort, continuousReadCallback);

            ReaderTaskWorker = new BackgroundWorker();
            ReaderTaskWorker.WorkerSupportsCancellation = true;
            ReaderTaskWorker.DoWork += new DoWorkEventHandler(ReaderTasks_DoWork);
            ReaderTaskWorker.RunWorkerAsync();
        }

        /// <summary>
        /// dummy is forwarded unchanged to the reader constructor together with the sensor data
        /// handler.
        /// </summary>
        public AsyncReader(SensorDataReadHandler sensorDataReadHandler, Object dummy)
        {
            ReaderNumber = 0;
            LastReceivedSequenceNumber = -1;
            CurrentTemperature = -100;

            MACAddress = "";
            ipAddress = "192.168.1.150";
            sensorPort = 5000;

            // Create a reader, and provide the sensor data read callback
            reader = new RFIDEngineeringReader(ipAddress, sensorPort, sensorDataReadHandler, dummy);

            ReaderTaskWorker = new BackgroundWorker();
            ReaderTaskWorker.WorkerSupportsCancellation = true;
            ReaderTaskWorker.DoWork += new DoWorkEventHandler(ReaderTasks_DoWork);
            ReaderTaskWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Single consumer loop for the command queue. It waits on TaskManagerMRE, then starts and
        /// waits on each dequeued task in turn, so only one reader call is in progress at a time
        /// and commands run in the order they were queued. The loop has no exit condition, so the
        /// worker runs for the life of the process.
        /// </summary>
        private void ReaderTasks_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                // Blocks the worker thread until some queuing method calls Set.
                TaskManagerMRE.WaitOne();
                // The event is reset before the queue is drained. Each enqueue calls Set, so a
                // command queued while the queue drains wakes the loop again.
                TaskManagerMRE.Reset();
                try
                {
                    Task t = null;
                    // TryDequeue returns false once the queue is empty. That ends the drain, and
                    // the loop goes back to WaitOne.
                    while (tasks.TryDequeue(out t))
                    {
                        // Set before Start so that IsBusy reports true from the moment the reader
                        // call can begin.
                        taskIsBusy = true;
                        t.Start();

                        // Waiting here keeps the queue strictly serial. Without it, the next
                        // TryDequeue would start another reader call while this one still holds
                        // the link.
                        t.Wait();
                        // Cleared only after Wait returns, so IsBusy covers the whole reader call,
                        // including any event handlers that run inside the task.
                        taskIsBusy = false;
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the worker thread alive. The outer loop then returns to
                    // WaitOne.
                    Console.WriteLine("ReaderTasks_DoWork Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Wraps an action in a queued task. The outcome goes to SetUserValueReply, and exceptions
        /// go to UserValueReplyException, or to the console when nobody subscribes. Handlers run on
        /// the worker's pool thread, not on the thread that queued the command. caller defaults to
        /// the public method's name through CallerMemberName, which lets subscribers tell replies
        /// apart.
        /// </summary>
        private void QueueUserActionTask(DoActionRequest theAction, [CallerMemberName]string caller = null)
        {
            try
            {
                // Created unstarted. Only the worker loop starts it, which keeps its run in queue
                // order behind earlier commands.
                Task t = new Task(() =>
                {
                    try
                    {
                        // Anonymous delegates read reader at this point, so a null reader throws
                        // here and the exception reaches UserValueReplyException.
                        RFIDStatus result = theAction();

                        // With no subscriber, the status is dropped. Unlike the set and get
                        // helpers, no exception is raised for the missing handler.
                        if (SetUserValueReply != null)
                            SetUserValueReply(result, caller);
                    }
                    catch (Exception ex)
                    {
                        if (UserValueReplyException != null)
                            UserValueReplyException(ex, caller);
                        else
                            Console.WriteLine("QueueUserActionTask inner exception: " + ex.Message);
                    }
                });

                // Enqueue comes before Set. If the worker wakes between the two lines, it still
                // drains this task, and the later Set only causes one extra empty pass.
                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                // Only failures while creating or enqueuing the task land here. Reader errors
                // happen later, inside the task.
                Console.WriteLine("QueueUserActionTask task setup exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Engineering actions report only a non-OK status. A successful action raises no reply
        /// event.
        /// </summary>
        private void QueueEngineeringActionTask(DoActionRequest theAction, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        RFIDStatus result = theAction();

                        // Because OK results are dropped, silence after queuing is the only sign
                        // that the action succeeded.
                        if (result != RFIDStatus.OK)
                            SetEngineeringValueReply?.Invoke(result, caller);
                    }
                    catch (Exception ex)
                    {
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, caller);
                        else
                            Console.WriteLine("AsyncPerformEngineeringAction inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncPerformEngineeringAction outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// With no SetUserValueReply subscriber, the throw sends the outcome to
        /// UserValueReplyException instead, so a set result is never dropped without any report.
        /// </summary>
        private void QueueUserSetValueTask<T>(SetValueRequest<T> theSetRequest, T value, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        // value is the argument captured at queue time. For arrays and other
                        // reference types, changes the caller makes before the task runs are seen
                        // by the reader call.
                        RFIDStatus result = theSetRequest(value);

                        if (SetUserValueReply != null)
                            SetUserValueReply(result, caller);
                        else
                            throw new Exception("No reply handler provided for Set User Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        // Also catches the missing-handler exception thrown just above, so that
                        // case is reported here rather than lost.
                        if (UserValueReplyException != null)
                            UserValueReplyException(ex, caller);
                        else
                            Console.WriteLine("AsyncSetUserValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetUserValue outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Engineering counterpart of QueueUserSetValueTask. Every status, OK included, goes to
        /// SetEngineeringValueReply. With no subscriber, an exception is thrown into
        /// EngineeringValueReplyException instead.
        /// </summary>
        private void QueueEngineeringSetValueTask<T>(SetValueRequest<T> theSetRequest, T value, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        RFIDStatus result = theSetRequest(value);

                        if (SetEngineeringValueReply != null)
                            SetEngineeringValueReply(result, caller);
                        else
                            throw new Exception("No reply handler provided for Set Engineering Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, caller);
                        else
                            Console.WriteLine("AsyncSetEngineeringValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetEngineeringValue outer exception: " + ex.Message);
            }
        }

        // Forwards results to caller specified method
        private void QueueEngineeringGetValueTask<T>(GetValueRequest<T> theGetRequest, DeliverDataCallback<T> deliverData, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        // Whatever the get delegate leaves here is delivered even when the status
                        // is not OK, so subscribers must check the status before using the value.
                        T response;
                        RFIDStatus result = theGetRequest(out response);

                        // deliverData holds the event's handler list as it stood when the command
                        // was queued. Subscribing after queuing does not affect this reply, and an
                        // empty list at queue time throws into the exception event.
                        if (deliverData != null)
                            deliverData(result, response, caller);
                        else
                            throw new Exception("No reply handler provided for Get Engineering Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, caller);
                        else
                            Console.WriteLine("AsyncGetEngineeringValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncGetEngineeringValue outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// User counterpart of QueueEngineeringGetValueTask. Failures, including a missing reply
        /// handler captured at queue time, go to UserValueReplyException.
        /// </summary>
        private void QueueUserGetValueTask<T>(GetValueRequest<T> theGetRequest, DeliverDataCallback<T> deliverData, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        T response;
                        RFIDStatus result = theGetRequest(out response);

                        if (deliverData != null)
                            deliverData(result, response, caller);
                        else
                            throw new Exception("No reply handler provided for Get User Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (UserValueReplyException != null)
                            UserValueReplyException(ex, caller);
                        else
                            Console.WriteLine("AsyncGetUserValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncGetUserValue outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Connectivity checks have their own exception event, so a lost link can be handled apart
        /// from ordinary command failures.
        /// </summary>
        private void QueueConnCheckTask(GetValueRequest<bool> theGetRequest, DeliverDataCallback<bool> deliverData, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        bool response;
                        RFIDStatus result = theGetRequest(out response);

                        // As in the other get helpers, deliverData was captured when the check was
                        // queued.
                        if (deliverData != null)
                            deliverData(result, response, caller);
                        else
                            throw new Exception("No reply handler provided for Connectivity Check reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (ConnCheckException != null)
                            ConnCheckException(ex, caller);
                        else
                            Console.WriteLine("QueueConnCheckTask inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("QueueConnCheckTask outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Bootloader actions report only a non-OK status. Exceptions go to
        /// BootloaderActionException.
        /// </summary>
        private void QueueBootloaderActionTask(DoActionRequest theAction, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        RFIDStatus result = theAction();

                        // Non-OK results go to SetUserValueReply here, not to
                        // SetEngineeringValueReply as in the engineering action helper.
                        if (SetUserValueReply != null && result != RFIDStatus.OK)
                            SetUserValueReply(result, caller);
                    }
                    catch (Exception ex)
                    {
                        if (BootloaderActionException != null)
                            BootloaderActionException(ex, caller);
                        else
                            Console.WriteLine("QueueBootloaderActionTask inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("QueueBootloaderActionTask task setup exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Tag-access reads use TagAccessException for failures. DoHttpRequest also uses this path.
        /// </summary>
        private void QueueTagAccessGetValueTask<T>(GetValueRequest<T> theGetRequest, DeliverDataCallback<T> deliverData, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        T response;
                        RFIDStatus result = theGetRequest(out response);

                        // Like the other get helpers, this delivers the value whatever the status,
                        // and an unsubscribed event at queue time throws into TagAccessException.
                        if (deliverData != null)
                            deliverData(result, response, caller);
                        else
                            throw new Exception("No reply handler provided for Get Tag Access Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (TagAccessException != null)
                            TagAccessException(ex, caller);
                        else
                            Console.WriteLine("QueueTagAccessGetValueTask inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncGetUserValue outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Tag-access set results, OK included, go to SetTagAccessReply. With no subscriber, an
        /// exception goes to TagAccessException.
        /// </summary>
        private void QueueTagAccessSetValueTask<T>(SetValueRequest<T> theSetRequest, T value, [CallerMemberName]string caller = null)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        RFIDStatus result = theSetRequest(value);

                        if (SetTagAccessReply != null)
                            SetTagAccessReply(result, caller);
                        else
                            throw new Exception("No reply handler provided for Set Tag Access Value reader call responses.");
                    }
                    catch (Exception ex)
                    {
                        if (TagAccessException != null)
                            TagAccessException(ex, caller);
                        else
                            Console.WriteLine("QueueTagAccessSetValueTask inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetUserValue outer exception: " + ex.Message);
            }
        }

        #region NON-TASK OPERATIONS

        /// <summary>
        /// Takes effect immediately rather than through the queue. The fields and the reader link
        /// change together.
        /// </summary>
        public void SetIPv4CommLink(string ipv4Address, ushort portNumber)
        {
            ipAddress = ipv4Address;
            sensorPort = portNumber;
            reader.SetIPv4CommLink(ipAddress, sensorPort);
        }

        /// <summary>
        /// Applied directly to the reader on the calling thread. ipAddress and sensorPort keep
        /// their current values.
        /// </summary>
        public void SetIPv6Address(string ipv6Address)
        {
            reader.SetIPv6Address(ipv6Address);
        }

        /// <summary>
        /// Clears the sensor stuff from this class
        /// </summary>
        public void Close()
        {
            // The old reader is shut down first. The worker and the queue keep running, and
            // commands that read reader when they run use the new instance.
            reader.Shutdown();

            MACAddress = "";
            ipAddress = "192.168.1.150";
            sensorPort = 5000;

            // Create a reader, ignoring the continuous read callback
            reader = new RFIDEngineeringReader(ipAddress, sensorPort);
        }

        /// <summary>
        /// After this, reader is null, so later queued commands throw inside their tasks and report
        /// through the exception events.
        /// </summary>
        public void Shutdown()
        {
            // Runs on the calling thread and can overlap a queued command that is using the same
            // reader.
            reader.Shutdown();
            reader = null;
        }

        /// <summary>
        /// True only while a dequeued task is running. It does not show whether more work is
        /// waiting.
        /// </summary>
        public bool IsBusy()
        {
            return taskIsBusy;
        }

        /// <summary>
        /// Takes effect at once on the calling thread, even while a queued command is using the
        /// reader.
        /// </summary>
        public void ChangeContinuousReadCallback(TagReadHandler newCallback)
        {
            reader.SetTagReadCallback(newCallback);
        }

        /// <summary>
        /// Same as the other overload, for the TagReadHandler2 callback type.
        /// </summary>
        public void ChangeContinuousReadCallback(TagReadHandler2 newCallback)
        {
            reader.SetTagReadCallback(newCallback);
        }

        /// <summary>
        /// Replaces the sensor data handler given to the third constructor, applied on the calling
        /// thread.
        /// </summary>
        public void ChangeSensorReadCallback(SensorDataReadHandler newCallback)
        {
            reader.SetSensorReadCallback(newCallback);
        }

        /// <summary>
        /// Registers theCallback on the reader directly. The task queued by ReadAccessDataStream
        /// raises no reply event of its own.
        /// </summary>
        public void SetReadAccessDataStreamCallback(AccessDataStreamHandler theCallback)
        {
            reader.SetAccessDataStreamCallback(theCallback);
        }

        #endregion NON_TASK_OPERATIONS

        #region TASK BASED OPERATIONS

        /// <summary>
        /// connected is always true and the status is always OK; the status returned by
        /// GetHardwareId is not checked. Only an exception, raised through ConnCheckException,
        /// signals that the reader did not respond.
        /// </summary>
        public void CheckSensorConnection()
        {
            QueueConnCheckTask(delegate(out bool connected)
            {
                connected = true;
                string hardwareId = "";
                // The fetched id is discarded. Only whether this call throws affects what the
                // check reports.
                reader.GetHardwareId(ref hardwareId);
                return RFIDStatus.OK;
            }, ConnectivityCheckReply);
        }

        /// <summary>
        /// The three slots are passed by ref, so each reader call fills its slot of the array in
        /// place.
        /// </summary>
        [FunctionGroup("Reader Configuration Access")]
        public void GetReaderIds()
        {
            QueueUserGetValueTask(delegate(out string[] readerIds)
            {
                readerIds = new string[3];
                // result keeps the most recent non-OK status from the three calls. Later successes
                // do not overwrite an earlier failure.
                RFIDStatus result = reader.GetHardwareId(ref readerIds[0]);
                // A firmware-id failure replaces result, so a failure here wins over an OK
                // hardware id.
                RFIDStatus status = reader.GetFirmwareId(ref readerIds[1]);
                if (status != RFIDStatus.OK)
                    result = status;

                // When oldFirmware is set, the serial number is not queried and the third slot
                // holds "Unavailable".
                if (oldFirmware)
                {
                    readerIds[2] = "Unavailable";
                }
                else
                {
                    status = reader.GetSerialNumber(ref readerIds[2]);
                    if (status != RFIDStatus.OK)
                        result = status;
                }

                return result;
            }, GetReaderIdsReply);
        }

        /// <summary>
        /// All three module queries run even after a failure. The reply status is the last non-OK
        /// one, or OK. Example: a failed firmware id followed by a good reader id still reports the
        /// firmware failure.
        /// </summary>
        public void GetModuleIds()
        {
            QueueUserGetValueTask(delegate(out string[] moduleIds)
            {
                moduleIds = new string[3];
                RFIDStatus result = reader.GetModuleHardwareId(ref moduleIds[0]);
                RFIDStatus status = reader.GetModuleFirmwareId(ref moduleIds[1]);
                if (status != RFIDStatus.OK)
                    result = status;

                status = reader.GetModuleReaderId(ref moduleIds[2]);
                if (status != RFIDStatus.OK)
                    result = status;

                return result;
            }, GetModuleIdsReply);
        }

        /// <summary>
        /// The reply goes to GetBuildVersionReply only. buildNumber is not updated from it.
        /// </summary>
        public void GetBuildVersion()
        {
            QueueEngineeringGetValueTask(delegate(out string buildVersion)
            {
                return reader.GetFirmwareBuild(out buildVersion);
            }, GetBuildVersionReply);
        }

        /// <summary>
        /// Passes the reader's method group, so the reader instance is fixed when this method is
        /// called rather than when the task runs.
        /// </summary>
        public void SetReaderName(string readerName)
        {
            QueueUserSetValueTask(reader.SetReaderName, readerName);
        }

        /// <summary>
        /// Errors go to EngineeringValueReplyException, while errors from SetReaderName go to
        /// UserValueReplyException.
        /// </summary>
        public void GetReaderName()
        {
            QueueEngineeringGetValueTask(delegate(out string value)
            {
                return reader.GetReaderName(out value);
            }, GetReaderNameReply);
        }

        /// <summary>
        /// readerType is not updated here, so StartContinuousRead keeps using whatever the property
        /// holds.
        /// </summary>
        public void SetReaderType(string sReaderType)
        {
            QueueEngineeringSetValueTask(delegate(string x)
            {
                return reader.SetReaderType(x);
            }, sReaderType);
        }

        public void GetReaderType()
        {
            QueueEngineeringGetValueTask(delegate(out string value)
            {
                return reader.GetReaderType(out value);
            }, GetReaderTypeReply);
        }

        /// <summary>
        /// The setter sends a single byte, while the getter below returns a ReaderConfig.
        /// GetAntennaConnections also reads that structure's numberOfAntennas.
        /// </summary>
        public void SetReaderConfiguration(byte readerConfig)
        {
            QueueEngineeringSetValueTask(delegate(byte x)
            {
                return reader.SetReaderConfiguration(x);
            }, readerConfig);
        }

        public void GetReaderConfiguration()
        {
            QueueEngineeringGetValueTask(delegate(out ReaderConfig rdrConfig)
            {
                return reader.GetReaderConfiguration(out rdrConfig);
            }, GetReaderConfigurationReply);
        }

        #region Network Configuration & Management

        /// <summary>
        /// usingDHCP and sensorPort are fields of the new IPv4Settings, filled by ref. The four
        /// byte arrays are turned into addresses after the call, whatever its status.
        /// </summary>
        [FunctionGroup("Network Configuration & Management")]
        public void GetIPv4Settings()
        {
            QueueUserGetValueTask(delegate(out IPv4Settings ipv4Settings)
            {
                byte[] ipv4Address = new byte[4];
                byte[] netmask = new byte[4];
                byte[] gateway = new byte[4];
                byte[] dnsServer = new byte[4];

                ipv4Settings = new IPv4Settings();
                // The four address buffers receive four bytes each, and new IPAddress builds an
                // IPv4 address from them in that byte order. Example: bytes {192,168,1,150} give
                // 192.168.1.150.
                RFIDStatus result = reader.GetIpV4Info(ref ipv4Settings.usingDHCP, ref ipv4Address, ref netmask, ref gateway, ref dnsServer, ref ipv4Settings.sensorPort);

                ipv4Settings.IPv4Address = new IPAddress(ipv4Address);
                ipv4Settings.ipv4Netmask = new IPAddress(netmask);
                ipv4Settings.ipv4Gateway = new IPAddress(gateway);
                ipv4Settings.ipv4DnsServer = new IPAddress(dnsServer);

                return result;
            }, GetIPv4SettingsReply);
        }

        /// <summary>
        /// Addresses reach the reader as text from IPAddress.ToString. A null address field throws
        /// inside the task and reaches UserValueReplyException. ipAddress and sensorPort are not
        /// changed, so the link keeps its current target until SetIPv4CommLink is called.
        /// </summary>
        public void SetIPv4Settings(IPv4Settings ipv4Settings)
        {
            QueueUserSetValueTask(delegate(IPv4Settings x)
            {
                return reader.SetIpV4Info(
                    x.usingDHCP,
                    x.IPv4Address.ToString(),
                    x.ipv4Netmask.ToString(),
                    x.ipv4Gateway.ToString(),
                    x.ipv4DnsServer.ToString(),
                    x.sensorPort);
            }, ipv4Settings);
        }

        /// <summary>
        /// The count arrives as uint and goes through an unchecked cast to int, so 0xFFFFFFFF
        /// becomes -1, the same value SetHeartbeatSettings turns into 0xFFFFFFFF. Other counts up
        /// to int.MaxValue keep their value.
        /// </summary>
        public void GetHeartbeatSettings()
        {
            QueueUserGetValueTask(delegate(out HeartbeatSettings hbSettings)
            {
                hbSettings = new HeartbeatSettings();

                byte[] ipv4Address = new byte[4];
                uint count = 0;

                RFIDStatus result = reader.GetHeartbeatConfig(ref ipv4Address, ref hbSettings.portNumber, ref hbSettings.interval, ref count);

                hbSettings.ipAddress = new IPAddress(ipv4Address);
                hbSettings.hbCount = (int)count;

                return result;
            }, GetHeartbeatSettingsReply);
        }

        public void SetHeartbeatSettings(HeartbeatSettings heartbeatSettings)
        {
            QueueUserSetValueTask(delegate(HeartbeatSettings x)
            {
                // A count of -1 or below is sent as (uint)-1, which is 0xFFFFFFFF. Other counts
                // are sent unchanged. Example: 10 is sent as 10.
                return reader.SetHeartbeatConfig(x.ipAddress.GetAddressBytes(), (ushort)x.portNumber, x.interval, (uint)((x.hbCount <= -1) ? -1 : x.hbCount));
            }, heartbeatSettings);
        }

        /// <summary>
        /// The new SntpSettings is filled field by field through out.
        /// </summary>
        public void GetSntpSettings()
        {
            QueueUserGetValueTask(delegate(out SntpSettings sntpSettings)
            {
                sntpSettings = new SntpSettings();
                return reader.GetSntpConfig(out sntpSettings.sntpEnabled, out sntpSettings.sntpServer);
            }, GetSntpSettingsReply);
        }

        /// <summary>
        /// Both fields are sent in a single reader call through the user set path.
        /// </summary>
        public void SetSntpSettings(SntpSettings sntpSettings)
        {
            QueueUserSetValueTask(delegate(SntpSettings x)
            {
                return reader.SetSntpConfig(x.sntpEnabled, x.sntpServer);
            }, sntpSettings);
        }

        /// <summary>
        /// Sends the name and password held in interfaceSettings. The status goes to
        /// SetUserValueReply.
        /// </summary>
        public void SetWiFiConfiguration(InterfaceSettings interfaceSettings)
        {
            QueueUserSetValueTask(delegate(InterfaceSettings x)
            {
                return reader.SetWiFiConfiguration(x.name, x.password);
            }, interfaceSettings);
        }

        /// <summary>
        /// GPS and IMU data and configuration pass straight through to the reader. The getters
        /// reply on their own events, and the setters go through the user set path.
        /// </summary>
        public void GetGPSInfo()
        {
            QueueUserGetValueTask(delegate(out GPSData gpsData)
            {
                return reader.GetGPSData(out gpsData);
            }, GetGPSDataReply);
        }

        public void GetGPSConfiguration()
        {
            QueueUserGetValueTask(delegate(out GPSConfig gpsConfig)
            {
                return reader.GetGPSConfiguration(out gpsConfig);
            }, GetGPSConfigReply);
        }

        public void SetGPSConfiguration(GPSConfig gpsConfig)
        {
            QueueUserSetValueTask(delegate(GPSConfig x)
            {
                return reader.SetGPSConfiguration(x);
            }, gpsConfig);
        }

        public void GetIMUInfo()
        {
            QueueUserGetValueTask(delegate(out IMUData imuData)
            {
                return reader.GetIMUData(out imuData);
            }, GetIMUDataReply);
        }

        public void GetIMUConfiguration()
        {
            QueueUserGetValueTask(delegate(out IMUConfig imuConfig)
            {
                return reader.GetIMUConfiguration(out imuConfig);
            }, GetIMUConfigReply);
        }

        public void SetIMUConfiguration(IMUConfig imuConfig)
        {
            QueueUserSetValueTask(delegate(IMUConfig x)
            {
                return reader.SetIMUConfiguration(x);
            }, imuConfig);
        }

        /// <summary>
        /// The state is captured at queue time and sent through the user set path.
        /// </summary>
        public void SetLocatorSignalState(bool locatorState)
        {
            QueueUserSetValueTask(delegate(bool x)
            {
                return reader.SetLocatorSignalStatus(x);
            }, locatorState);
        }

        public void GetLocatorSignalState()
        {
            QueueUserGetValueTask(delegate(out bool locatorStatus)
            {
                // Preset to false, so a reader call that leaves the ref untouched reports false.
                locatorStatus = false;
                return reader.GetLocatorSignalStatus(ref locatorStatus);
            }, GetLocatorSignalStateReply);
        }

        #endregion Network Configuration & Management

        public void GetActiveAntenna()
        {
            QueueEngineeringGetValueTask(delegate(out uint activeAntenna)
            {
                // Preset to 0 for the same reason. The reply goes through the engineering get
                // path.
                activeAntenna = 0;
                return reader.GetActiveAntenna(ref activeAntenna);
            }, GetActiveAntennaReply);
        }

        /// <summary>
        /// The antenna number is sent unchanged. The result goes to SetEngineeringValueReply, OK
        /// included.
        /// </summary>
        public void SetActiveAntenna(uint antennaToSet)
        {
            QueueEngineeringSetValueTask(delegate(uint x)
            {
                return reader.SetActiveAntenna(x);
            }, antennaToSet);
        }

        public void GetReadGapTimes()
        {
            QueueUserGetValueTask(delegate(out ushort[] times)
            {
                // Each slot is passed by ref. Slot 0 receives the read time and slot 1 the gap
                // time.
                times = new ushort[2];
                return reader.GetReadGapTimes(ref times[0], ref times[1]);
            }, GetReadGapTimesReply);
        }

        public void GetAntennaReadSequence()
        {
            QueueUserGetValueTask(delegate(out byte[] antSequence)
            {
                // The buffer holds up to 16 entries and is trimmed to the length the reader
                // reports. A length of 0 yields an empty array.
                antSequence = new byte[16];
                // Starts at 0, so if the reader leaves it unchanged, the resize below yields an
                // empty array.
                byte length = 0;
                RFIDStatus status = reader.GetReadSequence(ref antSequence, ref length);
                // Without this resize, subscribers would see unused zero entries after the real
                // sequence.
                Array.Resize<byte>(ref antSequence, length);
                return status;
            }, GetAntennaReadSequenceReply);
        }

        /// <summary>
        /// Both values travel in one array because the set helper takes a single value.
        /// </summary>
        public void SetReadGapTimes(UInt16 readTime, UInt16 gapTime)
        {
            ushort[] param = { readTime, gapTime };

            QueueUserSetValueTask(delegate(ushort[] x)
            {
                return reader.SetReadGapTimes(x[0], x[1]);
            }, param);
        }

        /// <summary>
        /// The length sent is the array length cast to byte, so arrays longer than 255 wrap around.
        /// Example: 256 entries send a length of 0. A null array throws inside the task.
        /// </summary>
        public void SetAntennaReadSequence(byte[] antennaSequence)
        {
            QueueUserSetValueTask(delegate(byte[] x)
            {
                return reader.SetReadSequence(x, (byte)x.Length);
            }, antennaSequence);
        }

        /// <summary>
        /// The reply BootloaderInfo bundles the port with the two address values from the same
        /// call.
        /// </summary>
        public void GetBootloaderPortNumber()
        {
            QueueUserGetValueTask(delegate(out BootloaderInfo blInfo)
            {
                ushort bootloaderPort = 0;
                int lynxAddress, klayerAddress;
                RFIDStatus status = reader.GetBootloaderInfo(out bootloaderPort, out lynxAddress, out klayerAddress);
                blInfo = new BootloaderInfo(bootloaderPort, lynxAddress, klayerAddress);
                return status;
            }, GetBootloaderInfoReply);
        }

        /// <summary>
        /// Only the port is sent. The two address values from the getter are not set by this call.
        /// </summary>
        public void SetBootloaderPortNumber(ushort bootloaderPort)
        {
            QueueUserSetValueTask(delegate(ushort x)
            {
                return reader.SetBootloaderInfo(x);
            }, bootloaderPort);
        }

        public void GetTemperatureNotificationSettings()
        {
            QueueUserGetValueTask(delegate(out TemperatureNotificationSettings tns)
            {
                // All four locals start at zero, so the reply holds zeros for any value the reader
                // does not fill.
                ushort notificationInterval = 0;
                ushort alertInterval = 0;
                double warningThreshold = 0;
                double alertThreshold = 0;

                RFIDStatus result = reader.GetTempNotificationSetup(ref notificationInterval, ref alertInterval, ref warningThreshold, ref alertThreshold);

                tns = new TemperatureNotificationSettings();
                tns.notificationInterval = notificationInterval;
                tns.alertInterval = alertInterval;
                tns.warningThreshold = warningThreshold;
                tns.alertThreshold = alertThreshold;

                return result;
            }, GetTempNotificationSettingsReply);
        }

        /// <summary>
        /// The four values are sent in the same order the getter reads them.
        /// </summary>
        public void SetTemperatureNotificationSettings(TemperatureNotificationSettings tns)
        {
            QueueUserSetValueTask(delegate(TemperatureNotificationSettings x)
            {
                return reader.SetTempNotificationSetup(
                    x.notificationInterval,
                    x.alertInterval,
                    x.warningThreshold,
                    x.alertThreshold);
            }, tns);
        }

        #region Error Reporting

        /// <summary>
        /// The reading itself is done by ReadErrorList. This wrapper only routes the result to
        /// GetErrorListReply.
        /// </summary>
        public void GetErrorList()
        {
            QueueUserGetValueTask(delegate(out ErrorList errorList)
            {
                return ReadErrorList(out errorList);
            }, GetErrorListReply);
        }

        /// <summary>
        /// Builds the ErrorList even when the reader call fails, so the reply carries a list object
        /// alongside a non-OK status.
        /// </summary>
        private RFIDStatus ReadErrorList(out ErrorList errorList)
        {
            uint numberOfErrors = 0;
            // Fixed 32-entry buffers. ErrorList receives numberOfErrors together with the full
            // arrays.
            uint[] codes = new uint[ErrorList.MaxErrorCount];
            ushort[] count = new ushort[ErrorList.MaxErrorCount];
            short[] modules = new short[ErrorList.MaxErrorCount];
            short[] severities = new short[ErrorList.MaxErrorCount];

            RFIDStatus result = reader.GetErrorList(ref numberOfErrors, ref codes, ref count, ref modules, ref severities);

            errorList = new ErrorList(numberOfErrors, codes, count, modules, severities);

            return result;
        }

        public void ClearErrorList()
        {
            // The caller name is given explicitly, so the reply carries "ClearNotifications"
            // rather than this method's name.
            QueueUserActionTask(reader.ClearErrorList, "ClearNotifications");
        }

        #endregion Error Reporting

        #region POE Power Control Routines

        /// <summary>
        /// Queues four separate reads. Each one answers through its own reply event, in this order.
        /// </summary>
        public void GetPOESetup()
        {
            GetNcSwitchStatus();
            GetNoSwitchStatus();
            GetPseSwitchStatus();
            GetPseIvReadings();
        }

        /// <summary>
        /// Private helpers queued only by GetPOESetup. Each has a four-byte buffer that the reader
        /// fills by ref, and each replies on its own event.
        /// </summary>
        void GetNcSwitchStatus()
        {
            QueueEngineeringGetValueTask(delegate(out byte[] values)
            {
                values = new byte[4];
                return reader.GetNcSwitchStatus(ref values);
            }, GetNcSwitchStatusReply);
        }

        void GetNoSwitchStatus()
        {
            QueueEngineeringGetValueTask(delegate(out byte[] values)
            {
                values = new byte[4];
                return reader.GetNoSwitchStatus(ref values);
            }, GetNoSwitchStatusReply);
        }

        void GetPseSwitchStatus()
        {
            QueueEngineeringGetValueTask(delegate(out byte[] values)
            {
                values = new byte[4];
                return reader.GetPseSwitchStatus(ref values);
            }, GetPseSwitchStatusReply);
        }

        void GetPseIvReadings()
        {
            QueueEngineeringGetValueTask(delegate(out uint[] values)
            {
                values = new uint[8];
                // currents and voltages are separate four-element buffers, filled by ref in a
                // single reader call.
                uint[] currents = new uint[4];
                uint[] voltages = new uint[4];

                RFIDStatus result = reader.GetPSEIVReadings(ref currents, ref voltages);

                // Packs the two four-element arrays into one: values[0..3] hold the currents and
                // values[4..7] hold the voltages.
                for (int i = 0; i < 4; i++)
                {
                    values[i] = currents[i];
                    values[i + 4] = voltages[i];
                }

                return result;
            }, GetPseIvReadingsReply);
        }

        /// <summary>
        /// The NC and NO switch setters use the user path, while SetPseSwitches below uses the
        /// engineering path, so their results arrive on different events.
        /// </summary>
        public void SetNcSwitches(byte[] ncSwitchStatus)
        {
            QueueUserSetValueTask(reader.SetNcSwitchStatus, ncSwitchStatus);
        }

        public void SetNoSwitches(byte[] noSwitchStatus)
        {
            QueueUserSetValueTask(reader.SetNoSwitchStatus, noSwitchStatus);
        }

        /// <summary>
        /// The method group binds to the current reader now. The byte array is sent when the task
        /// runs.
        /// </summary>
        public void SetPseSwitches(byte[] pseSwitchStatus)
        {
            QueueEngineeringSetValueTask(reader.SetPseSwitchStatus, pseSwitchStatus);
        }

        #endregion POE Power Control Routines

        #region GPIO Routines

        /// <summary>
        /// Preset to 0, and the reader fills it by ref.
        /// </summary>
        public void GetGPIOSetup()
        {
            QueueUserGetValueTask(delegate(out byte value)
            {
                value = 0;
                return reader.GetGPIOSetup(ref value);
            }, GetGPIOsReply);
        }

        /// <summary>
        /// The method group binds to the reader instance at call time. The byte is sent when the
        /// task runs.
        /// </summary>
        public void SetGPOState(byte gpoSetting)
        {
            QueueUserSetValueTask(reader.SetGeneralPurposeOutputs, gpoSetting);
        }

        public void Get24VStatus()
        {
            QueueUserGetValueTask(delegate(out bool[] states)
            {
                // Slots 0 and 1 are filled by ref, in the order Set24VConfiguration sends them.
                states = new bool[2];
                return reader.Get24VStatus(ref states[0], ref states[1]);
            }, Get24VStatusReply);
        }

        public void Set24VConfiguration(bool[] voltageStates)
        {
            // Runs immediately on the calling thread, not through the queue, so it can interleave
            // with a queued command. The array needs at least two elements.
            reader.Set24VStatus(voltageStates[0], voltageStates[1]);
        }

        #endregion GPIO Routines

        /// <summary>
        /// Uses the set helper with a null dummy value so that OK results still reach
        /// SetEngineeringValueReply. The engineering action helper would drop them.
        /// </summary>
        public void ClearInputBuffer()
        {
            QueueEngineeringSetValueTask<Object>(delegate(Object x)
            {
                return reader.ClearInputBuffer();
            }, null);
        }

        #region Configuration Save/Restore Methods

        [FunctionGroup("Configuration Save/Restore Methods")]
        public void SaveCurrentConfiguration()
        {
             // Each of these four commands sends one argument-free reader call and reports its
             // status, OK included, on SetUserValueReply. The method group binds to the reader
             // when the command is queued.
             QueueUserActionTask(reader.SaveCurrentConfiguration);
        }

        public void RestoreSavedConfiguration()
        {
            QueueUserActionTask(reader.RestoreSavedConfiguration);
        }

        public void ResetToDefaultConfiguration()
        {
            QueueUserActionTask(reader.ResetToDefaultConfiguration);
        }

        /// <summary>
        /// Commands queued after Reboot run as soon as it returns. Sleep can be queued to put a
        /// fixed gap before them.
        /// </summary>
        public void Reboot()
        {
            QueueUserActionTask(reader.Reboot);
        }

        #endregion Configuration Save/Restore Methods

        #region Tag Inventory Routines

        /// <summary>
        /// Delivers the TagFilter produced by the reader through the engineering get path.
        /// </summary>
        [FunctionGroup("Standard Tag Inventory Handling: Filtering & Reading")]
        public void GetInventoryFilter()
        {
            QueueEngineeringGetValueTask(delegate(out TagFilter tagFilter)
            {
                return reader.GetInventoryFilter(out tagFilter);
            }, GetInventoryFilterReply);
        }

        /// <summary>
        /// Always passes false as the second argument to the reader.
        /// </summary>
        public void SetInventoryFilter(TagFilter filter)
        {
            QueueEngineeringSetValueTask(delegate(TagFilter x)
            {
                return reader.SetInventoryFilter(x, false);
            }, filter);
        }

        /// <summary>
        /// Uses the null-dummy set pattern so that every status reaches SetEngineeringValueReply.
        /// It also passes false.
        /// </summary>
        public void ClearInventoryFilter()
        {
            QueueEngineeringSetValueTask<Object>(delegate(Object x)
            {
                return reader.ClearInventoryFilter(false);
            }, null);
        }

        /// <summary>
        /// Raises no reply event. Errors only go to the console.
        /// </summary>
        public void StartContinuousRead(bool bUseFastTid, bool bIncludeTimestamps)
        {
            try
            {
                tasks.Enqueue(new Task(() =>
                {
                    try
                    {
                        // Build strings are compared as whole strings with CompareTo, not field by
                        // field. Example: "B.21.03.01.52" is above "B.21.03.01.51". A null or
                        // short readerType or buildNumber throws here. The empty catch swallows
                        // that, and the continuous read still starts without inventory options.
                        if (readerType.Substring(0, 2) == "SE" && buildNumber.CompareTo("B.21.03.01.51") > 0)
                        {
                            Console.WriteLine("Setting Inventory options for Enterprise");
                            reader.SetInventoryOptions(bUseFastTid, bIncludeTimestamps);
                        }
                        else if (readerType.Substring(0, 2) == "SX" && buildNumber.CompareTo("C.21.04.01.01") > 0)
                        {
                            Console.WriteLine("Setting Inventory options for Extreme");
                            reader.SetInventoryOptions(bUseFastTid, bIncludeTimestamps);
                        }
                    } catch { };

                    // Runs after the option block whether that block succeeded, threw or did
                    // nothing.
                    try
                    {
                        reader.StartContinuousRead();
                        Console.WriteLine(DateTime.Now.ToString("mm:ss.ffffff"));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Start Continuous Read Exception: " + ex.Message);
                    }
                }));

                // Set follows the enqueue, as in the helpers, so a worker that is already draining
                // picks this task up.
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Start Continuous Read outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Queued like the start, so it runs only after every command ahead of it. A long command
        /// in front delays the stop.
        /// </summary>
        public void StopContinuousRead()
        {
            try
            {
                tasks.Enqueue(new Task(() =>
                {
                    try
                    {
                        reader.StopContinuousRead();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Stop Continuous Read Exception: " + ex.Message);
                    }
                }));

                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stop Continuous Read outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes resumeTime to the reader's overload. Otherwise it works like
        /// StopContinuousRead().
        /// </summary>
        public void StopContinuousRead(byte resumeTime)
        {
            try
            {
                tasks.Enqueue(new Task(() =>
                {
                    try
                    {
                        reader.StopContinuousRead(resumeTime);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Stop Continuous Read Exception: " + ex.Message);
                    }
                }));

                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stop Continuous Read outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Not queued. The reader call runs on the calling thread straight away.
        /// </summary>
        public void StartAutoSensProgram()
        {
            try
            {
                // The same reader call as StartContinuousRead, but with no inventory-option step
                // and no queueing.
                reader.StartContinuousRead();
                Console.WriteLine("AutoSens program started at {0}", DateTime.Now.ToString("mm:ss.ffffff"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception starting AutoSens program: " + ex.ToString());
            }
        }

        #endregion Tag Inventory Routines

        #region Commissioning Routines

        [FunctionGroup("Support for tag commissioning.")]
        public void GetReaderSettings()
        {
            // Stops at the first failed query, setting problemReport and returning Error. The
            // antenna buffer holds 8 entries.
            QueueEngineeringGetValueTask(delegate(out CommissioningReaderSettings settings)
            {
                // A fresh settings object. On failure, the fields filled so far are still
                // delivered along with problemReport.
                settings = new CommissioningReaderSettings();

                if (reader.GetReadGapTimes(ref settings.readTime, ref settings.gapTime) != RFIDStatus.OK)
                {
                    settings.problemReport = "Unable to get read and gap times.";
                    return RFIDStatus.Error;
                }

                // readPowers and writePowers are filled by ref on the settings object.
                if (reader.GetPowerSetting(ref settings.readPowers, ref settings.writePowers) != RFIDStatus.OK)
                {
                    settings.problemReport = "Unable to get antenna power settings.";
                    return RFIDStatus.Error;
                }

                byte[] antennaSequence = new byte[8];
                byte length = 0;
                if (reader.GetReadSequence(ref antennaSequence, ref length) != RFIDStatus.OK)
                {
                    settings.problemReport = "Unable to get current antenna sequence.";
                    return RFIDStatus.Error;
                }
                // SetAntennaSequence receives the reported length together with the whole
                // eight-entry buffer.
                settings.SetAntennaSequence(length, antennaSequence);

                // Reached only when all three queries succeeded. problemReport is left as the
                // object's default.
                return RFIDStatus.OK;
            }, GetReaderSettingsReply);
        }

        /// <summary>
        /// Uses the get-value path so that the problem text reaches SetReaderSettingsReply. The
        /// steps run in order and stop at the first failure. Steps already applied stay in effect
        /// on the reader.
        /// </summary>
        public void SetReaderSettings(CommissioningReaderSettings settings)
        {
            QueueUserGetValueTask(delegate(out string problemReport)
            {
                // Empty means success. Each failure branch overwrites it before returning Error.
                problemReport = "";
                if (reader.SetReadGapTimes(settings.readTime, settings.gapTime) != RFIDStatus.OK)
                {
                    problemReport = "Unable to set commissioning read and gap times.";
                    return RFIDStatus.Error;
                }

                RFIDStatus status = RFIDStatus.OK;
                // Fixed at four antennas, so both power arrays need at least four entries. The
                // loop stops at the first non-OK status.
                for (uint i = 0; i < 4 && status == RFIDStatus.OK; i++)
                {
                    status = reader.SetAntennaPowerSetting(i, settings.readPowers[i], settings.writePowers[i]);
                }
                if (status != RFIDStatus.OK)
                {
                    problemReport = "Unable to set commissioning power level.";
                    return RFIDStatus.Error;
                }

                // antennaSeqLength is sent as stored, not worked out from the array.
                if (reader.SetReadSequence(settings.antennaSequence, settings.antennaSeqLength) != RFIDStatus.OK)
                {
                    problemReport = "Unable to set commissioning antenna.";
                    return RFIDStatus.Error;
                }

                return RFIDStatus.OK;
            }, SetReaderSettingsReply);
        }

        /// <summary>
        /// Mirror of SetReaderSettings that reapplies a previously read CommissioningReaderSettings
        /// in the same order.
        /// </summary>
        public void ResetReaderSettings(CommissioningReaderSettings oldSettings)
        {
            QueueUserGetValueTask(delegate(out string problemReport)
            {
                problemReport = "";
                if (reader.SetReadGapTimes(oldSettings.readTime, oldSettings.gapTime) != RFIDStatus.OK)
                {
                    problemReport = "Unable to reset read and gap times.";
                    return RFIDStatus.Error;
                }

                RFIDStatus status = RFIDStatus.OK;
                // The same four-antenna loop as SetReaderSettings, stopping at the first failure.
                for (uint i = 0; i < 4 && status == RFIDStatus.OK; i++)
                {
                    status = reader.SetAntennaPowerSetting(i, oldSettings.readPowers[i], oldSettings.writePowers[i]);
                }
                if (status != RFIDStatus.OK)
                {
                    problemReport = "Unable to reset power level.";
                    return RFIDStatus.Error;
                }

                if (reader.SetReadSequence(oldSettings.antennaSequence, oldSettings.antennaSeqLength) != RFIDStatus.OK)
                {
                    problemReport = "Unable to reset antenna sequence.";
                    return RFIDStatus.Error;
                }

                return RFIDStatus.OK;
            }, ResetReaderSettingsReply);
        }

        [Helper]
        public void Sleep(int sleepPeriod)
        {
            // Holds the queue for sleepPeriod milliseconds, delaying every command queued after
            // it.
            QueueUserActionTask(delegate()
            {
                // Blocks the thread-pool thread running the task. The worker waits on it like on
                // any reader call.
                System.Threading.Thread.Sleep(sleepPeriod);
                return RFIDStatus.OK;
            }, "Sleep");
        }

        #endregion Commissioning Routines

        #region RFID Tag Access & Commands

        public void ReadTagData(uint accessPassword, TagFilter filter, TagData whichData)
        {
            QueueTagAccessGetValueTask(delegate(out TagData tagData)
            {
                // The reply carries a new TagData built from whichData. Its bank, start word and
                // word length select the range that is read.
                tagData = new TagData(whichData);
                return reader.ReadTagData(accessPassword, filter, tagData.bank, tagData.startWord, tagData.dataWordLength, ref tagData.data, out tagData.accessError);
            }, ReadTagDataReply);
        }

        /// <summary>
        /// No reply event fires for this command. Errors are written to the console only.
        /// </summary>
        public void ReadAccessDataStream(byte antennaId, uint accessPassword, byte dataBank, ushort dataStartWord, ushort dataWordLength)
        {
            try
            {
                tasks.Enqueue(new Task(() =>
                {
                    try
                    {
                        reader.ReadAccessDataStream(antennaId, accessPassword, dataBank, dataStartWord, dataWordLength);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ReadAccessDataStream exception: " + ex.Message);
                    }
                }));

                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReadAccessDataStream exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Replies on ReadTagDataReply, the same event as ReadTagData, so the caller name is what
        /// tells the two apart.
        /// </summary>
        public void ReadRfMicronSensorData(byte functionId, byte tagModel, uint accessPassword, byte maskBank, ushort maskStartBit, ushort maskBitLength, byte[] mask, TagData whichData)
        {
            QueueTagAccessGetValueTask(delegate(out TagData tagData)
            {
                tagData = new TagData(whichData);
                return reader.ReadRfMicronSensorData(functionId, tagModel, accessPassword, maskBank, maskStartBit,
                    maskBitLength, mask, tagData.bank, tagData.startWord, tagData.dataWordLength, ref tagData.data, out tagData.accessError);
            }, ReadTagDataReply);
        }

        /// <summary>
        /// Up to retryCount validation rounds, each with up to retryCount write attempts. Example:
        /// retryCount 3 allows up to 9 writes. With retryCount 0 neither loop runs and Error is
        /// returned without a write.
        /// </summary>
        public void WriteTagData(uint accessPassword, TagFilter tagFilter, TagData tagData, int retryCount, 
            RFIDWriteMethod writeMethod, byte moduleWriteRetries, bool doInitialSetup, bool doPreselects)
        {
            QueueTagAccessGetValueTask(delegate(out TagData data)
            {
                RFIDStatus status = RFIDStatus.Error;
                // data is the object that gets written, read back against and delivered in the
                // reply. Its accessError reflects the last write attempt.
                data = new TagData(tagData);
                TagData readBackData;
                uint finalAccessPassword = 0;

                // Retry updates at least a few times if not successful
                for (int overallAttempt = 0; overallAttempt < retryCount; overallAttempt++)
                {
                    int i = 0;

                    // Try to write to the tag - retry number of times if not successful
                    for (i = 0; i < retryCount; i++)
                    {
                        // The filter is passed field by field here, while the readback below
                        // passes the TagFilter whole.
                        status = this.reader.WriteTagData(accessPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits,
                            tagFilter.lengthOfFilterInBits, tagFilter.dataBits, data.bank, data.startWord,
                            data.dataWordLength, data.data, writeMethod, moduleWriteRetries, doInitialSetup, doPreselects, out data.accessError);

                        if (status == RFIDStatus.OK)
                            break;

                        Console.WriteLine(String.Format("WriteTagData failed for bank {0}; Error code {1}; Attempt: {2}-{3}", 
                            tagData.DataBankName, data.accessError, overallAttempt, i));
                    }

                    // Check for error - return error flag
                    if (status == RFIDStatus.Error)
                    {
                        // Only Error after the inner loop ends the command. Another non-OK status
                        // falls through to the readback.
                        Console.WriteLine("WriteTagData failed for " + tagData.DataBankName + ". Too many retries.");
                        return status;
                    }

                    // Bank 0 starting at word 2 holds the access password. After writing it, the
                    // readback must use the new password built from the two words. Example: words
                    // 0x1234 and 0x5678 give 0x12345678.
                    if (data.bank == 0x00 && data.startWord == 0x0002)
                    {
                        finalAccessPassword = ((uint)data.data[0] << 16) | data.data[1];
                    }
                    else
                    {
                        finalAccessPassword = accessPassword;
                    }
                    
                    // Setup to read the data back for validate
                    readBackData = new TagData(data);
                    // Reads the same bank range back to check the write.
                    status = this.reader.ReadTagData(finalAccessPassword, tagFilter, readBackData.bank,
                        readBackData.startWord, readBackData.dataWordLength, ref readBackData.data, out readBackData.accessError);

                    // If read is OK - validate the read is the same.
                    if (status == RFIDStatus.OK)
                    {
                        // j reaches dataWordLength only when every word matched.
                        int j = 0;

                        // Compare the values. If they are all the same, we can exit our retry loop. 
                        // If not - retry the whole process from the beginning.
                        // in this way, we heavily emphasize trying to make sure things are actually correct.
                        for (j = 0; j < readBackData.dataWordLength; j++)
                            if (readBackData.data[j] != data.data[j])
                                break;

                        // Everything compared successfully, we've got a winner!
                        if (j == readBackData.dataWordLength)
                        {
                            Console.WriteLine(String.Format("Validation succeeded for {0} on attempt #{1}"
                                , tagData.DataBankName, overallAttempt));
                            status = RFIDStatus.OK;
                            // Leaves the outer loop with OK, so no further rounds run.
                            break;
                        }

                        Console.WriteLine(String.Format("Validation failed for {0} on attempt #{1}"
                            , tagData.DataBankName, overallAttempt));
                        // A mismatch marks the round as failed, and the outer loop then rewrites
                        // from the start.
                        status = RFIDStatus.Error;
                    }
                }
                // Returns OK from a validated write or Error from a mismatch. If the readback
                // itself failed in the last round, it returns that read's status.
                return status;
            }, WriteTagDataReply);
        }

        public void LockTag(uint accessPassword, TagFilter filter, TagLocks tagLocks)
        {
            QueueTagAccessGetValueTask(delegate(out TagLocks locks)
            {
                // The reply carries a new TagLocks built from tagLocks. Its accessError is filled
                // by out.
                locks = new TagLocks(tagLocks);
                return reader.LockTagData(accessPassword, filter, locks.killLock, locks.accessLock, locks.epcLock, locks.userMemoryLock, out locks.accessError);
            }, LockTagDataReply);
        }

        /// <summary>
        /// The killPassword parameter hides the killPassword property. The parameter value is what
        /// is sent.
        /// </summary>
        public void KillTag(uint killPassword, TagFilter filter)
        {
            QueueTagAccessGetValueTask(delegate(out byte accessError)
            {
                accessError = 0;
                // killPassword here is the parameter, not the property.
                return reader.KillTag(killPassword, filter, out accessError);
            }, KillTagReply);
        }

        /// <summary>
        /// Preset to false and filled by ref. The reply goes through the engineering get path.
        /// </summary>
        public void GetContinuousWaveSetting()
        {
            QueueEngineeringGetValueTask(delegate(out bool cwSetting)
            {
                cwSetting = false;
                return reader.GetCWSetting(ref cwSetting);
            }, GetContWaveSettingReply);
        }

        /// <summary>
        /// Reads the current state and sends its opposite. If the read fails, that status is
        /// returned and nothing is sent.
        /// </summary>
        public void ToggleContinuousWaveSetting(byte portId, double powerLevel)
        {
            QueueEngineeringActionTask(delegate()
            {
                bool cwSetting = false;
                RFIDStatus status = reader.GetCWSetting(ref cwSetting);

                if (status != RFIDStatus.OK)
                    return status;

                // The new state is the inverse of the one just read. The port and power level are
                // passed unchanged. Only a non-OK result is reported, so a successful toggle
                // raises no event.
                return reader.SetCWSetting(!cwSetting, portId, powerLevel);
            }, "ToggleContinuousWaveSetting");
        }

        #endregion RFID Tag Access & Commands

        #region Antenna & Link Configuration Settings

        public void GetPowerSettings()
        {
            QueueUserGetValueTask(delegate(out PowerSettings readWritePowerLevels)
            {
                readWritePowerLevels = new PowerSettings();
                // numberOfAntennas comes back by out, and the two power arrays are filled by ref.
                RFIDStatus result = reader.GetPowerSetting(out readWritePowerLevels.numberOfAntennas, ref readWritePowerLevels.readPower, ref readWritePowerLevels.writePower);

                // A failed antenna read skips the module read, so the reply's module power fields
                // keep their defaults.
                if (result != RFIDStatus.OK)
                    return result;

                // Retrieve module power levels
                result = reader.GetModulePowerSetting(ref readWritePowerLevels.moduleReadPower, ref readWritePowerLevels.moduleWritePower);

                if (result != RFIDStatus.OK)
                    return result;

                return result;

            }, GetPowerSettingsReply);
        }

        /// <summary>
        /// Antennas are set in index order from 0, and the loop stops at the first failure, so
        /// earlier antennas keep their new values. A numberOfAntennas of 0 sends nothing and
        /// reports OK.
        /// </summary>
        public void SetAntennaPowerSettings(PowerSettings powerSettings)
        {
            QueueUserSetValueTask(delegate(PowerSettings pSettings)
            {
                RFIDStatus result = RFIDStatus.OK;

                for (uint counter = 0; counter < pSettings.numberOfAntennas; counter++)
                {
                    result = reader.SetAntennaPowerSetting(counter, pSettings.readPower[counter], pSettings.writePower[counter]);

                    if (result != RFIDStatus.OK)
                        return result;
                }

                return result;
            }, powerSettings);
        }

        /// <summary>
        /// Only the two module power values are sent. Per-antenna arrays in the same PowerSettings
        /// are ignored.
        /// </summary>
        public void SetModulePowerSettings(PowerSettings powerSettings)
        {
            QueueUserSetValueTask(delegate(PowerSettings pSettings)
            {
                return reader.SetModulePowerSetting(pSettings.moduleReadPower, pSettings.moduleWritePower);
            }, powerSettings);
        }

        public void GetAntennaConnections()
        {
            QueueUserGetValueTask(delegate(out bool[] antennaIsConnected)
            {
                // M5E path: saves the module power, sets 30.0 for read and write during the
                // connection check, then restores the saved values at the end.
                if (modType == MODULE_TYPE.M5E)
                {
                    antennaIsConnected = new bool[4] { false, false, false, false };

                    ReaderConfig rdrConfig;
                    // A failed configuration read returns before any power change, so nothing
                    // needs restoring.
                    RFIDStatus result = reader.GetReaderConfiguration(out rdrConfig);

                    if (result != RFIDStatus.OK)
                        return result;

                    // Only a starting value. GetConnectedAntennas overwrites it through out.
                    int maxAntennas = rdrConfig.numberOfAntennas;

                    double currentModReadPwr = 0;
                    double currentModWritePwr = 0;
                    result = reader.GetModulePowerSetting(ref currentModReadPwr, ref currentModWritePwr);

                    if (result != RFIDStatus.OK)
                    {
                        Console.WriteLine("Display Antenna Connections: GetModulePowerSetting failed.");
                        return result;
                    }

                    double tempReadPwr = 30.0;
                    double tempWritePwr = tempReadPwr;

                    // If raising the power fails, the saved values are not restored, because the
                    // module power may not have changed.
                    result = reader.SetModulePowerSetting(tempReadPwr, tempWritePwr);
                    if (result != RFIDStatus.OK)
                        return result;

                    result = reader.GetConnectedAntennas(out maxAntennas, out antennaIsConnected, MODULE_TYPE.M5E);
                    if (result != RFIDStatus.OK)
                    {
                        // The module goes back to its own power before the failure is reported.
                        reader.SetModulePowerSetting(currentModReadPwr, currentModWritePwr);
                        return result;
                    }

                    // Trims the result to the antenna count the check reports.
                    System.Array.Resize<bool>(ref antennaIsConnected, maxAntennas);

                    // On success, the reply status is the status of restoring the module power.
                    return reader.SetModulePowerSetting(currentModReadPwr, currentModWritePwr);
                }
                else
                {
                    // MTI modules can be queried only from build "B.18.11.07.01" upward, using a
                    // whole-string comparison. Older builds return Error and an empty array.
                    if (buildNumber.CompareTo("B.18.11.07.01") >= 0)
                        return reader.GetMtiConnectedAntennas(out antennaIsConnected);

                    Console.WriteLine("MTI module with older firmware: " + buildNumber);
                    Console.WriteLine("Unable to query antenna connections.");
                    // An empty array rather than null, so subscribers can still read Length.
                    antennaIsConnected = new bool[0];
                    return RFIDStatus.Error;
                }

            }, GetConnectedAntennasReply);
        }

        #endregion Antenna & Link Configuration Settings

        #region Link Handling

        public void GetGen2Parameters()
        {
            QueueUserGetValueTask(delegate(out byte[] gen2Params)
            {
                // An eight-byte buffer that the reader fills by ref.
                gen2Params = new byte[8];
                return reader.GetGen2Params(ref gen2Params);
            }, GetGen2ParamsReply);
        }

        /// <summary>
        /// The caller's array is sent as is. Its length is not checked here.
        /// </summary>
        public void SetGen2Parameters(byte[] gen2Params)
        {
            QueueUserSetValueTask(delegate(byte[] x)
            {
                return reader.SetGen2Params(x);
            }, gen2Params);
        }

        public void SetSessionParameter(byte session)
        {
            QueueUserSetValueTask(delegate(byte x)
            {
                return reader.SetSessionParameter(x);
            }, session);
        }

        /// <summary>
        /// Preset to 0. The value comes from the reader's link parameters.
        /// </summary>
        public void GetRFMode()
        {
            QueueUserGetValueTask(delegate(out byte value)
            {
                value = 0;
                return reader.GetLinkParams(ref value);
            }, GetRfModeReply);
        }

        public void SetRfMode(byte rfMode)
        {
            QueueUserSetValueTask(delegate(byte x)
            {
                // Always passes false as the second argument.
                return reader.SetLinkParams(x, false);
            }, rfMode);
        }

        public void GetSearchMode()
        {
            QueueUserGetValueTask(delegate(out byte value)
            {
                return reader.GetSearchMode(out value);
            }, GetSearchModeReply);
        }

        /// <summary>
        /// The method group binds to the current reader when the command is queued.
        /// </summary>
        public void SetSearchMode(byte searchMode)
        {
            QueueUserSetValueTask(reader.SetSearchMode, searchMode);
        }

        public void GetBaudRate()
        {
            QueueEngineeringGetValueTask(delegate(out byte value)
            {
                // Reads reader.BaudRate and reports OK unless the read throws.
                value = reader.BaudRate;
                return RFIDStatus.OK;
            }, GetBaudRateReply);
        }

        public void SetBaudRate(byte baudRate)
        {
            QueueEngineeringSetValueTask(delegate(byte x)
            {
                // Assigns the property and reports OK. A failure shows only as an exception in
                // EngineeringValueReplyException.
                reader.BaudRate = x;
                return RFIDStatus.OK;
            }, baudRate);
        }

        #endregion Link Handling

        #region Regulatory Pass-Thru

        public void GetModuleTemperature()
        {
            QueueUserGetValueTask(delegate(out double temperature)
            {
                // -599 is preset so that it is what gets delivered when the reader does not fill
                // the value.
                double tempValue = -599;
                // The preset is passed by ref, so the reply carries it when the reader leaves the
                // value untouched.
                RFIDStatus result = reader.GetModuleTemperature(ref tempValue);
                temperature = tempValue;
                return result;

            }, GetTemperatureReply);
        }

        public void GetPortReturnLoss(uint returnLossAntenna)
        {
            QueueEngineeringGetValueTask(delegate(out double portReturnLoss)
            {
                // The same preset as GetModuleTemperature. modType picks which reader call fills
                // it.
                portReturnLoss = -599;
                RFIDStatus status;
                if (modType == MODULE_TYPE.M5E)
                    status = reader.GetPortReturnLoss(ref portReturnLoss, returnLossAntenna);
                else
                    status = reader.GetMTIPortReturnLoss(ref portReturnLoss, returnLossAntenna);
                return status;
            }, GetPortReturnLossReply);
        }

        public void GetHoppingTable()
        {
            QueueEngineeringGetValueTask(_GetHoppingTable, GetHoppingTableReply);
        }

        /// <summary>
        /// Passes 1 as the first argument and fills frequencies by ref on the new table. The count
        /// cast drops high bits. Example: a count of 300 would be stored as 44.
        /// </summary>
        [Helper]
        private RFIDStatus _GetHoppingTable(out HoppingTable hoppingTable)
        {
            int freqCount = 0;

            hoppingTable = new HoppingTable();

            RFIDStatus result = this.reader.GetHoppingFrequencies(1, ref freqCount, ref hoppingTable.frequencies);
            // The frequency count is narrowed to a byte.
            hoppingTable.numberOfFreqs = (byte)freqCount;

            return result;
        }

        public void GetDrmState()
        {
            QueueEngineeringGetValueTask(delegate(out bool drmIsOn)
            {
                return reader.GetDRMState(out drmIsOn);
            }, GetDrmStateReply);
        }

        /// <summary>
        /// The status reaches SetEngineeringValueReply, OK included, under the quoted caller
        /// string.
        /// </summary>
        public void SetDrmState(bool newDrmState)
        {
            QueueEngineeringSetValueTask(delegate(bool drm)
            {
                // The quoted caller string replaces the method name in the reply.
                return reader.SetDRMState(drm);
            }, newDrmState, "'Set DRM State'");
        }

        public void GetSjcSetup()
        {
            QueueEngineeringGetValueTask(delegate(out SJC_Parameters sjcParams)
            {
                return reader.GetSjcSetup(out sjcParams);
            }, GetSjcSetupReply);
        }

        /// <summary>
        /// The status reaches SetEngineeringValueReply, OK included, under the quoted caller
        /// string.
        /// </summary>
        public void SetSjcParameters(SJC_Parameters sjcParams)
        {
            QueueEngineeringSetValueTask(delegate( SJC_Parameters p)
            {
                return this.reader.SetSjcParameters( p);
            }, sjcParams, "'Set SJC Parameters'");
        }

        public void GetFrequencyHopTime()
        {
            QueueEngineeringGetValueTask(delegate (out uint hopTime)
            {
                // The same two-byte prefix as SetFrequencyHopTime, without the value bytes.
                byte[] paramData = new byte[] { 0x06, 0x03 };
                byte[] response;

                // The status returned here is replaced by the check on response byte 6 below. A
                // null or short response throws into EngineeringValueReplyException.
                RFIDStatus status = reader.GetRegisterContents(0x07, paramData, out response);
                // The hop time is read little-endian from response bytes 7 and 8. Example:
                // [7]=0xE8 and [8]=0x03 give 1000. Byte 6 decides OK or Error.
                hopTime = (uint)(response[8] << 8 | response[7]);

                return ((response[6] == 0x00) ? RFIDStatus.OK : RFIDStatus.Error);
            }, GetFreqHopTimeReply);
        }

        /// <summary>
        /// Uses the get-value path so that the decoded status reaches SetFreqHopTimeReply.
        /// </summary>
        public void SetFrequencyHopTime(uint newHopTime)
        {
            // Only the low 16 bits of newHopTime are sent. Example: 70000 is sent as 0x1170, which
            // is 4464.
            QueueEngineeringGetValueTask(delegate(out RFIDStatus status)
            {
                // The new time is appended low byte first. Example: 1000 becomes E8 03.
                byte[] paramData = new byte[] { 0x06, 0x03, (byte)(newHopTime & 0xFF), (byte)((newHopTime >> 8) & 0xFF) };
                byte[] response;

                reader.GetRegisterContents(0x06, paramData, out response);
                // Logs the raw response as dash-separated hex before it is decoded.
                Console.WriteLine(BitConverter.ToString(response));

                // The status comes from response byte 6 alone, the same check GetFrequencyHopTime
                // makes. The reader call's own status is not used.
                status = ((response[6] == 0x00) ? RFIDStatus.OK : RFIDStatus.Error);
                return status;
            }, SetFreqHopTimeReply);
        }

        public void SetTestFrequency(HoppingTable hoppingTable)
        {
            // M5E writes the whole hopping table. Other modules send one 5-byte command that
            // carries only the first frequency.
            if (modType == MODULE_TYPE.M5E)
            {
                // The M5E path goes through _SetTestFrequency, so its status reaches
                // SetEngineeringValueReply, OK included.
                QueueEngineeringSetValueTask(_SetTestFrequency, hoppingTable);
            }
            else
            {
                byte[] testFrequencyData = new byte[5];

                // With no frequencies, all five bytes stay zero. Otherwise byte 0 is 0x01,
                // followed by the frequency in little-endian order.
                if (hoppingTable.numberOfFreqs > 0)
                {
                    testFrequencyData[0] = 0x01;
                    // Bytes 1 to 4 come from Int32ToLittleEndianBytes. Example: 915250
                    // (0x000DF732) becomes 32 F7 0D 00.
                    Array.Copy(Int32ToLittleEndianBytes(hoppingTable.frequencies[0]), 0, testFrequencyData, 1, 4);
                }

                // The five bytes are built before queuing, so later changes to hoppingTable do not
                // affect this command.
                QueueEngineeringSetValueTask(delegate(byte[] commandData)
                {
                    const byte commandID = 0x82;
                    byte[] commandResponse;
                    RFIDStatus status = reader.GetRegisterContents(commandID, commandData, out commandResponse);
                    // A transport OK still counts as Error when response byte 6 is non-zero.
                    if(status == RFIDStatus.OK && commandResponse[6] != 0x00)
                        status = RFIDStatus.Error;
                    return status;
                }, testFrequencyData);
            }
        }


        /// <summary>
        /// Sends the table's frequencies with numberOfFreqs as the count.
        /// </summary>
        [Helper]
        private RFIDStatus _SetTestFrequency(HoppingTable hoppingTable)
        {
            return reader.SetHoppingFrequencies(hoppingTable.frequencies, hoppingTable.numberOfFreqs);
        }

        /// <summary>
        /// The region byte is sent unchanged. Every status reaches SetEngineeringValueReply under
        /// the name "SetRegionSetting".
        /// </summary>
        public void SetRegionSetting(byte regionCode)
        {
            QueueEngineeringSetValueTask(delegate(byte x)
            {
                return reader.SetRegionCode(x);
            }, regionCode, "SetRegionSetting");
        }

        public void GetRegionSetting()
        {
            QueueEngineeringGetValueTask(delegate(out byte value)
            {
                // The status of the first read is replaced by the lookup's status when the lookup
                // runs.
                RFIDStatus result = reader.GetRegionCode(out value);

                // 0xFE triggers the extra lookup, which replaces value with an entry from the
                // table in GetOemRegionCode.
                if (value == 0xFE)
                {
                    result = GetOemRegionCode(ref value);
                }

                return result;
            }, GetRegionSettingReply);
        }

        /// <summary>
        /// On a match, the result is the register read's status, so a failed read that still yields
        /// a known code reports that failure. A response shorter than nine bytes throws before the
        /// switch.
        /// </summary>
        RFIDStatus GetOemRegionCode(ref byte value)
        {
            RFIDStatus result;

            byte[] inData = { 0xCF, 0x22 };
            byte[] response;
            result = reader.GetRegisterContents(0x67, inData, out response);
            // Two bytes at offset 7 of the response are decoded as UTF-8 and matched against the
            // cases below. An unmatched code returns Error and leaves value unchanged.
            string regionCode = System.Text.Encoding.UTF8.GetString(response, 7, 2);
            Console.WriteLine("Retrieved region code " + regionCode);
            switch (regionCode)
            {
                case "ID":
                    value = 0x48;
                    break;
                case "MY":
                    value = 0x49;
                    break;
                case "PH":
                    value = 0x4D;
                    break;
                case "SG":
                    value = 0x4A;
                    break;
                case "TH":
                    value = 0x4B;
                    break;
                case "VN":
                    value = 0x4C;
                    break;
                default:
                    result = RFIDStatus.Error;
                    break;
            }
            return result;
        }

        public void GetRegionSettingString()
        {
            QueueEngineeringGetValueTask(delegate(out string value)
            {
                // value is filled by out. A region other than the custom one is returned
                // unchanged.
                RFIDStatus result = reader.GetRegionSetting(out value);

                // The comparison is case-insensitive because of ToUpper. A null value would throw
                // here and be routed to the exception event.
                if( value.ToUpper() == "CUSTOM" )
                {
                    byte customValue = 0xFE;
                    result = GetOemRegionCode( ref customValue );
                    // If no region matches, customValue keeps 0xFE, and GetRegionName is asked for
                    // that code.
                    value = RFIDReader.GetRegionName( customValue );
                }
                return result;
            }, GetRegionSettingStringReply);
        }

        /// <summary>
        /// The two bytes travel in one array and are unpacked in the order inventory mode, then
        /// preselect count.
        /// </summary>
        public void SetSelectParameters(byte inventoryMode, byte preselectCount)
        {
            QueueEngineeringSetValueTask(delegate(byte[] p)
            {
                return reader.SetSelectParameters(p[0], p[1]);
            }, new byte[] { inventoryMode, preselectCount }, "SetSelectParameters");
        }

        public void GetSelectParameters()
        {
            QueueEngineeringGetValueTask(delegate(out byte[] selParams)
            {
                RFIDStatus result;
                byte inventoryMode, preselectCount;
                result = reader.GetSelectParameters(out inventoryMode, out preselectCount);
                // Built after the call, whatever its status.
                selParams = new byte[2] { inventoryMode, preselectCount };
                return result;
            }, GetSelectParametersReply);
        }

        public void SetAfecMode(byte afecMode)
        {
            QueueEngineeringSetValueTask(delegate(byte p)
            {
                return reader.SetAFECMode(p);
            }, afecMode, "SetAfecMode");
        }

        /// <summary>
        /// Only epicMode and epicEnabled are sent. The other EpicInfo fields are filled only by
        /// GetEpicStatus.
        /// </summary>
        public void SetEpicMode(EpicInfo epicInfo)
        {
            QueueEngineeringSetValueTask(delegate(EpicInfo info)
            {
                return reader.SetEpicMode(info.epicMode, info.epicEnabled);
            }, epicInfo, "SetEpicMode");
        }

        /// <summary>
        /// The string is handed to the reader as given. Through the user path, its status reaches
        /// SetUserValueReply.
        /// </summary>
        public void SetCustomerKey(string CustomerKeyFile)
        {
            QueueUserSetValueTask(delegate(string p)
            {
                return reader.SetCustomerKey(p);
            }, CustomerKeyFile, "SetCustomerKey");
        }

        public void GetAfecMode()
        {
            QueueEngineeringGetValueTask(delegate(out byte afecMode)
            {
                return reader.GetAFECMode(out afecMode);
            }, GetAfecModeReply);
        }

        public void GetEpicStatus()
        {
             QueueEngineeringGetValueTask(delegate(out EpicInfo epicStatus)
            {
                RFIDStatus result;
                epicStatus = new EpicInfo();

                byte epicMode;
                bool epicEnabled;
                bool customerKeyLoaded;
                string customerId;
                string codecId;

                // The five out values are copied into the new EpicInfo field by field, whatever
                // the status.
                result = reader.GetEpicStatus(out epicMode, out epicEnabled, out customerKeyLoaded, out customerId, out codecId);
                epicStatus.epicMode = epicMode;
                epicStatus.epicEnabled = epicEnabled;
                epicStatus.customerKeyLoaded = customerKeyLoaded;
                epicStatus.customerId = customerId;
                epicStatus.codecId = codecId;

                return result;

            }, GetEpicStatusReply);
        }

        public void GetModuleExtendedErrorCode()
        {
            QueueEngineeringGetValueTask(delegate(out ushort value)
            {
                // Passes 0 as the first argument.
                return reader.GetModuleExtendedErrorCode(0, out value);
            }, GetExtendedErrorCodeReply);
        }

        /// <summary>
        /// An engineering action, so a successful clear raises no event.
        /// </summary>
        public void ClearModuleExtendedErrorCode()
        {
            QueueEngineeringActionTask(reader.ClearModuleExtendedErrorCode);
        }

        #endregion Regulatory Pass-Thru

        #region Engineering Test Functions

        #region Module Register Debugging

        /// <summary>
        /// registerId is captured by the delegate, and the value comes back through out.
        /// </summary>
        [FunctionGroup("Engineering Test Functions")]
        public void Get5980RegisterContents(byte registerId)
        {
            QueueEngineeringGetValueTask(delegate(out byte registerValue)
            {
                return reader.Read5980Register(registerId, out registerValue);
            }, Get5980RegisterValueReply);
        }

        /// <summary>
        /// registerId travels as the queued value, and registerValue is captured by the delegate.
        /// </summary>
        public void Write5980Register(byte registerId, byte registerValue)
        {
            QueueEngineeringSetValueTask(delegate(byte x)
            {
                return reader.Write5980Register(x, registerValue);
            }, registerId, "Write5980Register");
        }

        /// <summary>
        /// An engineering action, so only a non-OK status is reported.
        /// </summary>
        public void Reprogram23880SRAM()
        {
            QueueEngineeringActionTask(reader.Reprogram23880SRAM);
        }

        #endregion Module Register Debugging

        #region Ethernet Chip Register Debugging

        /// <summary>
        /// registerId is captured by the delegate, and the value comes back through out.
        /// </summary>
        public void ReadEthernetChipRegister(byte registerId)
        {
            QueueEngineeringGetValueTask(delegate(out byte registerValue)
            {
                return reader.ReadEthChipRegister(registerId, out registerValue);
            }, GetEthernetRegisterValueReply);
        }

        /// <summary>
        /// registerId is the queued value, while registerMask and registerValue are captured, as in
        /// Write5980Register.
        /// </summary>
        public void WriteEthernetRegister(byte registerId, byte registerMask, byte registerValue)
        {
            QueueEngineeringSetValueTask(delegate(byte x)
            {
                return reader.WriteEthChipRegister(x, registerMask, registerValue);
            }, registerId, "WriteEthernetRegister");
        }

        #endregion Ethernet Chip Register Debugging

        #region Memory Contents Debug Menu

        /// <summary>
        /// byteCount is a byte, so at most 255 bytes are requested per call.
        /// </summary>
        public void GetMemoryContents(uint startAddress, byte byteCount)
        {
            QueueEngineeringGetValueTask(delegate(out byte[] memoryContents)
            {
                return reader.GetMemoryContents(startAddress, byteCount, out memoryContents);
            }, GetMemoryContentsReply);
        }

        /// <summary>
        /// An engineering action, so only a non-OK status is reported.
        /// </summary>
        public void TestWatchDogTimer()
        {
            QueueEngineeringActionTask(reader.TestWDT);
        }

        public void GetProfileTime()
        {
            QueueEngineeringGetValueTask(delegate(out uint profileTime)
            {
                profileTime = 0;
                return reader.GetProfileTime(ref profileTime);
            }, GetProfileTimeReply);
        }

        /// <summary>
        /// Uses the null-dummy set pattern, so an OK reset still reaches SetEngineeringValueReply.
        /// </summary>
        public void ResetI2CBus()
        {
            QueueEngineeringSetValueTask<Object>(delegate(Object x)
            {
                return reader.ResetI2CBus();
            }, null);
        }

        /// <summary>
        /// Both enable-state setters go through the engineering set path and report every status.
        /// </summary>
        public void SetModuleEnabledState(bool moduleEnabled)
        {
            QueueEngineeringSetValueTask(delegate(bool x)
            {
                return reader.SetModuleEnabledState(x);
            }, moduleEnabled);
        }

        public void SetModuleEnabledOnStartupState(bool moduleEnabledOnStartup)
        {
            QueueEngineeringSetValueTask(delegate(bool x)
            {
                return reader.SetModuleStartupEnabledState(x);
            }, moduleEnabledOnStartup);
        }

        /// <summary>
        /// The second argument to the reader is fixed at 0.
        /// </summary>
        public void CheckBogusMessageCorrectResponse(string sBogusCommandCode)
        {
            QueueEngineeringSetValueTask(delegate(string x)
            {
                // The string is parsed as hexadecimal. Example: "1A" gives 26. Text that does not
                // parse throws inside the task and goes to EngineeringValueReplyException.
                return reader.SendBogusJalraLiaMessage(Convert.ToByte(x, 16), 0);
            }, sBogusCommandCode);
        }

        public void GetPoECounts()
        {
            QueueEngineeringGetValueTask(delegate(out byte[] poeCounts)
            {
                // A five-byte buffer that the reader fills by ref.
                poeCounts = new byte[5];
                return reader.GetPoECounts(ref poeCounts);

            }, GetPoECountsReply);
        }

        /// <summary>
        /// Raw pass-through. The reply is the whole response buffer for any command code and data,
        /// with no decoding.
        /// </summary>
        public void GetMtiRegisterContents(byte commandCode, byte[] registerData)
        {
            QueueEngineeringGetValueTask(delegate(out byte[] commandResponse)
            {
                return reader.GetRegisterContents(commandCode, registerData, out commandResponse);

            }, GetMtiRegisterContentsReply);
        }

        /// <summary>
        /// Both codes are captured and passed unchanged. The reply is the raw response buffer.
        /// </summary>
        public void GetFirmwareStateInfo(byte commandCode, byte subcommandCode)
        {
            QueueEngineeringGetValueTask(delegate(out byte[] infoResponse)
            {
                return reader.GetFirmwareStateInfo(commandCode, subcommandCode, out infoResponse);

            }, GetFirmwareStateInfoReply);
        }

        #endregion Memory Contents Debug Menu

        public void GetReaderDateTime()
        {
            QueueEngineeringGetValueTask(delegate(out string readerDateAndTime)
            {
               return  reader.GetReaderDateAndTime(out readerDateAndTime);
            }, GetReaderDateAndTimeReply);
        }

        /// <summary>
        /// The string is sent as given.
        /// </summary>
        public void SetReaderDateTime(string currentDateTime)
        {
            QueueEngineeringSetValueTask(delegate(string x)
            {
                return reader.SetReaderDateAndTime(x);
            }, currentDateTime);
        }

        #endregion Engineering Test Functions

        #region Firmware Update Support

        /// <summary>
        /// Bootloader actions report only non-OK statuses, and they report them on
        /// SetUserValueReply.
        /// </summary>
        [FunctionGroup("Firmware Update Support")]
        public void EnterApplicationProgrammingMode()
        {
            QueueBootloaderActionTask(reader.EnterBootloaderMode);
        }

        /// <summary>
        /// Steps the updater every 100 ms until Next returns false or the state reaches IDLE.
        /// Progress and errors go to the two updater events. The task always returns OK, so the
        /// bootloader reply never fires for this command.
        /// </summary>
        public void UpdateFirmware(CodeUpdater updater)
        {
            QueueBootloaderActionTask(delegate()
            {
                bool keepGoing = true;
                while (keepGoing)
                {
                    keepGoing = updater.Next();
                    if (!keepGoing)
                    {
                        if (FirmwareUpdaterErrorReporter != null)
                            FirmwareUpdaterErrorReporter(updater.ErrorMessage);
                        break;
                    }

                    // Each pass sleeps 100 ms, so an update that takes 50 steps holds the queue
                    // for at least 5 seconds.
                    Thread.Sleep(100);

                    if (FirmwareUpdateProgressReporter != null)
                        FirmwareUpdateProgressReporter(updater);

                    // IDLE is checked after the progress report, so subscribers see the final
                    // state once before the loop ends.
                    if (updater.state == CodeUpdater.UpdaterStates.IDLE)
                    {
                        // work complete!
                        break;
                    }
                }
                return RFIDStatus.OK;
            }, "UpdateFirmware");
        }

        /// <summary>
        /// Connect, restart and close run in that order on the updater passed in.
        /// </summary>
        public void RestartApplication(CodeUpdater appUpdater)
        {
            // On the user action path, the OK returned below reaches SetUserValueReply, and
            // exceptions from the updater go to UserValueReplyException.
            QueueUserActionTask(delegate()
            {
                appUpdater.Connect();
                appUpdater.RestartApplication();
                appUpdater.CloseFile();
                return RFIDStatus.OK;
            }, "RestartApplication");
        }

        public void UpdateAllFirmware(FirmwareUpdaterStateMachine updaterSM)
        {
            QueueBootloaderActionTask(delegate()
            {
                // Blocks this task, and so the whole queue, until Run returns. Because the task
                // returns OK, only an exception produces an event.
                updaterSM.Run();

                return RFIDStatus.OK;

            }, "UpdateAllFirmware");
        }

        /// <summary>
        /// Reports OK or Error from ConnectAndVerify on SetUserValueReply.
        /// </summary>
        public void VerifyApplicationFirmware(CodeUpdater updater)
        {
            QueueUserActionTask(delegate()
            {
                return ConnectAndVerify(updater);
            }, "VerifyApplicationFirmware");
        }

        /// <summary>
        /// Connect, verify and close the hex file run in that order on the updater passed in.
        /// </summary>
        private static RFIDStatus ConnectAndVerify(CodeUpdater updater)
        {
            updater.Connect();
            bool verified = updater.VerifyProgram();
            // Skipped if Connect or VerifyProgram throws. The exception then reaches the helper's
            // exception event.
            updater.CloseFile();
            return verified ? RFIDStatus.OK : RFIDStatus.Error;
        }

        /// <summary>
        /// The same steps as VerifyApplicationFirmware apart from the caller name. The updater
        /// passed in decides what is checked.
        /// </summary>
        public void VerifyBootloaderFirmware(CodeUpdater updater)
        {
            QueueUserActionTask(delegate()
            {
                return ConnectAndVerify(updater);
            }, "VerifyBootloaderFirmware");
        }

        /// <summary>
        /// Like the other programming-mode entries, this reports only a non-OK status.
        /// </summary>
        public void EnterBootloaderProgrammingMode()
        {
            QueueBootloaderActionTask(reader.EnterBootloaderProgrammingMode);
        }

        public void EnterBootstrapProgrammingMode()
        {
            QueueBootloaderActionTask(reader.EnterBootstrapProgrammingMode);
        }

        #endregion Firmware Update Support

        #region Automode Setup Support

        [FunctionGroup("Automode setup support")]
        public void GetAutoSensProgram()
        {
            QueueEngineeringGetValueTask(delegate(out string autoSensProgram)
            {
                return reader.GetAutoSensProgram(out autoSensProgram);
            }, GetAutoSensProgramReply);
        }

        public void SetAutoSensProgram(string autoSensProgram)
        {
            QueueEngineeringSetValueTask(delegate(string x)
            {
                return reader.SetAutoSensProgram(x);
            }, autoSensProgram);
        }

        /// <summary>
        /// connectionNumber is captured by the delegate, and the string comes back through out.
        /// </summary>
        public void GetConnectionInfo(byte connectionNumber)
        {
            QueueEngineeringGetValueTask(delegate(out string connectionString)
            {
                return reader.GetConnectionInfo(connectionNumber, out connectionString);
            }, GetConnectionInfoReply);
        }

        /// <summary>
        /// connectionNumber is captured, and connectionString is the queued value.
        /// </summary>
        public void SetConnectionInfo(byte connectionNumber, string connectionString)
        {
            QueueEngineeringSetValueTask(delegate(string x)
            {
                return reader.SetConnectionInfo(connectionNumber, x);
            }, connectionString);
        }

        public void GetAutoSensStartupState()
        {
            QueueEngineeringGetValueTask(delegate(out bool startupState)
            {
                return reader.GetAutoSensStartupState(out startupState);
            }, GetAutoSensStartupStateReply);
        }

        /// <summary>
        /// Both AutoSens state calls go through the engineering paths, so the setter reports every
        /// status.
        /// </summary>
        public void SetAutoSensStartupState(bool startupState)
        {
            QueueEngineeringSetValueTask(delegate(bool x)
            {
                return reader.SetAutoSensStartupState(x);
            }, startupState);
        }

        /// <summary>
        /// Bundles the two values into ExpressoModeParameters and sends them through the user path.
        /// The six-argument overload below writes registers directly instead.
        /// </summary>
        public void SetExpressoModeParameters(ushort phase1Time, byte phase2StartQ)
        {
            QueueUserSetValueTask(delegate(ExpressoModeParameters x)
            {
                return reader.SetExpressoModeParams(x);
            }, new ExpressoModeParameters(phase1Time, phase2StartQ));
        }

        public void GetExpressoModeParameters()
        {
            QueueUserGetValueTask(delegate(out ExpressoModeParameters expressoParams)
            {
                return reader.GetExpressoModeParams(out expressoParams);
            }, GetExpressoModeParametersReply);
        }

        /// <summary>
        /// Converts population and timing inputs into register writes. Worked example: population
        /// 100, totalTime 2000 ms, power 30.0, mode1 2. Start Q is floor(log2 100)+1 = 7, and the
        /// phase ratio is 5. The read time is 150 ms, the sprint time 1850 ms, the power 300, and
        /// the first flag 0x21.
        /// </summary>
        public void SetExpressoModeParameters(int estimatedPopulation, double totalTime, int mode1, int mode2, int physicalAntennaPort, double powerLevel)
        {
            try
            {
                // Built inline rather than through a helper because it makes many register writes
                // and reports each one.
                Task t = new Task(() =>
                {
                    try
                    {
                        // Convert milliseconds to Expresso settings
                        int cgLogFlag1 = 1; // Enable logical ant 1
                        int cgLogFlag2 = 1; // Enable logical ant 2
                        byte cgLogFlag = (byte)((mode1 << 4) | cgLogFlag1);
                        // Mode values from 0 to 15 fit the upper four bits. Larger values lose
                        // their high bits in the byte cast. Example: a mode2 of 17 gives 0x11.
                        byte cgLogFlag2Byte = (byte)((mode2 << 4) | cgLogFlag2);
                        // Start Q is floor(log2(population))+1, clamped to 3..15. Example: 1000
                        // gives 10, and a population of 1 gives 3.
                        byte cgStartQ = (byte)Math.Min(Math.Max(((int)Math.Truncate(Math.Log(estimatedPopulation) / Math.Log(2.0))) + 1, 3), 15);
                        // Two below start Q, so it is 1..13.
                        byte cgPhaseRatio = (byte)(cgStartQ - 2);

                        Console.WriteLine("Start Q: phase1 = {0}, phase2 = {1}", cgStartQ, cgPhaseRatio);

                        // Template registers
                        List<byte[]> registers = new List<byte[]>();
                        registers.Add(new byte[] { 0x60, 0x00 }); // 6000 Power Up Test Mode Set
                        registers.Add(new byte[] { 0x16, 0x00, 0x03 }); // 1600 value=3 Operating Mode
                        registers.Add(new byte[] { 0x32, 0x02 });  // 3202 18000-6C Q-Algorithm
                        registers.Add(new byte[] { 0x34, 0x02, cgLogFlag, cgStartQ, 0xF1, cgLogFlag2Byte, cgPhaseRatio, 0xF1, 0x00 }); // 3402 V=10 18000-6C Inventory Select CGLogicalFlags 1, 2
                        registers.Add(new byte[] { 0x13, 0x00 }); // 1300 Loop Back Tone control
                        registers.Add(new byte[] { 0x13, 0x01 }); // 1301 Send random data
                        registers.Add(new byte[] { 0x17, 0x00 }); // 1700 RF_TxModulationMode
                        registers.Add(new byte[] { 0x33, 0x00, }); // 3300 X=V=0 18000-6C read tag data
                        registers.Add(new byte[] { 0x35, 0x02 }); // 3502 X=0 FHSS count

                        // The cast truncates. Example: 30.0 gives 300, and 30.05 also gives 300.
                        int powerLevelInDecidBm = (int)(powerLevel * 10);

                        // convert estimated population to time allowed for Phase 1 only.
                        int expectedReadTime_ms = Math.Max((int)(estimatedPopulation / 1000.0 * 1000.0), 150);

                        // The rest of totalTime after the read time. Example: 2000 ms minus 150 ms
                        // gives 1850.
                        int sprintTime_ms = (int)(totalTime - expectedReadTime_ms);

                        // The read time computed above equals the population in milliseconds, with
                        // a floor of 150, because dividing by 1000 and multiplying by 1000 cancel
                        // out. Example: 400 gives 400, and 100 gives 150.
                        byte registerId = 0x12;
                        byte[] commandData = new byte[8];
                        // Mux #1 setup
                        commandData[0] = 0x00;
                        // Power and times go out as 16-bit values, low byte first. Example: 300
                        // becomes 2C 01.
                        commandData[1] = (byte)(powerLevelInDecidBm & 0xFF);
                        commandData[2] = (byte)((powerLevelInDecidBm >> 8) & 0xFF);
                        commandData[3] = (byte)(expectedReadTime_ms & 0xFF);
                        commandData[4] = (byte)((expectedReadTime_ms >> 8) & 0xFF);
                        commandData[5] = 0x00;
                        commandData[6] = 0x00;
                        // Bytes 5 and 6 stay zero. Byte 7 takes the antenna port, cut to a byte.
                        commandData[7] = (byte)physicalAntennaPort;

                        byte[] response;
                        // Every write reports on its own, so one call can raise eleven reply
                        // events: two timed writes plus nine template registers. If neither event
                        // has a subscriber, the throw ends the task before any later register is
                        // written.
                        RFIDStatus result = reader.GetRegisterContents(registerId, commandData, out response);
                        // Each write reports once. An OK status goes to M200RegisterPokeReply when
                        // it has a subscriber; anything else goes to SetEngineeringValueReply.
                        if(result == RFIDStatus.OK && M200RegisterPokeReply != null)
                            M200RegisterPokeReply(result, response, "SetExpressoModeParameters");
                        else if (SetEngineeringValueReply != null)
                            SetEngineeringValueReply(result, "SetExpressoModeParameters");
                        else
                            throw new Exception("No reply handler provided for Set Engineering Value reader call responses.");

                        // Sprint time
                        commandData[0] = 0x01;
                        // A totalTime below the read time gives a negative sprint time, which goes
                        // out as its two's-complement low 16 bits. Example: -50 becomes CE FF.
                        commandData[3] = (byte)(sprintTime_ms & 0xFF);
                        commandData[4] = (byte)((sprintTime_ms >> 8) & 0xFF);

                        result = reader.GetRegisterContents(registerId, commandData, out response);
                        if (result == RFIDStatus.OK && M200RegisterPokeReply != null)
                            M200RegisterPokeReply(result, response, "SetExpressoModeParameters");
                        else if (SetEngineeringValueReply != null)
                            SetEngineeringValueReply(result, "SetExpressoModeParameters");
                        else
                            throw new Exception("No reply handler provided for Set Engineering Value reader call responses.");

                        // Process standard registers
                        foreach (byte[] b in registers)
                        {
                            // In each template, byte 0 is the register id and the remaining bytes
                            // are its data.
                            registerId = b[0];
                            // Example: the template { 0x60, 0x00 } becomes register 0x60 with one
                            // data byte. The three-byte 0x16 template sends two data bytes.
                            commandData = new byte[b.Length-1];
                            Array.Copy(b, 1, commandData, 0, commandData.Length);
                            result = reader.GetRegisterContents(registerId, commandData, out response);
                            if (result == RFIDStatus.OK && M200RegisterPokeReply != null)
                                M200RegisterPokeReply(result, response, "SetExpressoModeParameters");
                            else if (SetEngineeringValueReply != null)
                                SetEngineeringValueReply(result, "SetExpressoModeParameters");
                            else
                                throw new Exception("No reply handler provided for Set Engineering Value reader call responses.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Write failures and the missing-handler exception are all reported under
                        // the same caller name.
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, "SetExpressoModeParameters");
                        else
                            Console.WriteLine("AsyncSetEngineeringValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetEngineeringValue outer exception: " + ex.Message);
            }
        }

        #endregion Automode Setup Support

        #region Custom modes

        /// <summary>
        /// Little-endian split. Example: 0x12345678 gives 78 56 34 12.
        /// </summary>
        private static byte[] Int32ToLittleEndianBytes(uint value)
        {
            byte[] bytes = new byte[4];
            bytes[0] = (byte)((value & 0x000000FF));
            bytes[1] = (byte)((value & 0x0000FF00) >> 8);
            bytes[2] = (byte)((value & 0x00FF0000) >> 16);
            bytes[3] = (byte)((value & 0xFF000000) >> 24);
            return bytes;
        }

        /// <summary>
        /// Four passes in order: the first two template entries, one frame per freqIndex entry,
        /// filler frames up to 50 in total, and then the remaining five template entries. Each
        /// frame writes three consecutive registers from 0x2237, so 50 frames cover 150 registers,
        /// from 0x2237 up to 0x22CC.
        /// </summary>
        public void ProgramChinaCustomMode()
        {
            // In a clean run this raises 157 reply events on M200RegisterPokeReply: seven template
            // writes plus 150 frame registers.
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        // Template registers
                        List<byte[]> registers = new List<byte[]>();
                        const ushort FirstFrameRegister = 0x2237;
                        const uint State2FrameHeader = 0x00000003;
                        const uint State2FrameData = 0x00180E00;
                        const uint State2FrameEnd = 0x14070100;
                        const uint State3FrameHeader = 0x00000001;
                        const uint State3FrameData = 0x003C0000;
                        const uint State3FrameEnd = 0x14070200;
                        ushort currentRegister = FirstFrameRegister;

                        registers.Add(new byte[] { 0x30, 0x22, 0x21, 0x03, 0x01, 0x00 });
                        registers.Add(new byte[] { 0xCE, 0x22, 0x0F, 0x00, 0x01, 0x00 });
                        registers.Add(new byte[] { 0xCD, 0x22, 0x00, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0xD0, 0x22, 0x00, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0x32, 0x22, 0x02, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0xCF, 0x22, 0x53, 0x31, 0x00, 0x00 });
                        registers.Add(new byte[] { 0x05, 0x1b, 0x54, 0x30, 0x00, 0x00 });

                        // Ten index bytes. Each is ORed, in this order, into the data word of one
                        // pass-2 frame.
                        byte[] freqIndex = new byte[]{ 0x61, 0x6B, 0x63, 0x73, 0x69, 0x71, 0x67, 0x6F, 0x65, 0x6D };
                        int numSelectFrames = 2;
                        // Filler count that brings the frame total to 50. Example: 10 entries
                        // leave 40.
                        int unusedState1FrameCount = 50 - freqIndex.Length;
                        // Five, the template entries left after the two select entries. Pass 4
                        // writes them.
                        int state23FrameCount = registers.Count - numSelectFrames;
                        
                        //send custom mode select data
                        for (int i=1;i<=4;i++)
                        {
                            switch (i)
                            {
                                case 1:
                                case 4:
                                    // Pass 1 starts at entry 0 and covers two entries. Pass 4
                                    // starts at entry 2 and covers five.
                                    int start1 = (i==1?0:numSelectFrames);
                                    int count1 = (i==1?numSelectFrames:state23FrameCount);
                                    for (int j = start1; j < (start1+count1); j++)
                                    {
                                        byte[] commandData = new byte[6];
                                        byte commandId = 0x66;
                                        // Each template has six bytes, exactly filling
                                        // commandData.
                                        Array.Copy(registers[j], commandData, registers[j].Length);
                                        byte[] commandResponse;
                                        RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                        // OK responses go to M200RegisterPokeReply, and other
                                        // statuses to SetEngineeringValueReply. With no subscriber
                                        // the result is dropped and the writes carry on.
                                        if (result == RFIDStatus.OK)
                                            M200RegisterPokeReply?.Invoke(result, commandResponse, "ProgramChinaCustomMode (1/4)");
                                        else
                                            SetEngineeringValueReply?.Invoke(result, "ProgramChinaCustomMode(1/4)");
                                    }
                                    break;

                                case 2:
                                case 3:
                                    // Pass 2 walks every freqIndex entry. Pass 3 continues j from
                                    // freqIndex.Length for the filler count, and its frames do not
                                    // index freqIndex.
                                    int start23 = (i == 2 ? 0 : freqIndex.Length);
                                    int count23 = (i == 2 ? freqIndex.Length : unusedState1FrameCount);

                                    for (int j = start23; j < (start23 + count23); j++)
                                    {
                                        // The register address is sent low byte first, so 0x2237
                                        // becomes 37 22.
                                        byte[] registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                        // The header word is State2FrameHeader in pass 2 and
                                        // State3FrameHeader in filler frames.
                                        byte[] value = Int32ToLittleEndianBytes(((i == 2) ? State2FrameHeader : State3FrameHeader));
                                        byte commandId = 0x66;
                                        // First command
                                        {
                                            byte[] commandData = new byte[registerId.Length + value.Length];

                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.OK)
                                                M200RegisterPokeReply?.Invoke(result, commandResponse, "ProgramChinaCustomMode (2/3a)");
                                            else
                                                SetEngineeringValueReply?.Invoke(result, "ProgramChinaCustomMode(2/3a)");

                                            // currentRegister advances once per command and is
                                            // shared by passes 2 and 3, so filler frames follow
                                            // straight after the last indexed frame. Example: with
                                            // 10 entries, filler frames start at 0x2237 + 30,
                                            // which is 0x2255.
                                            currentRegister++;
                                        }

                                        // Second command
                                        {
                                            registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                            // The index byte is ORed into the low byte. Example:
                                            // 0x61 gives 0x00180E61, sent as 61 0E 18 00.
                                            value = Int32ToLittleEndianBytes(((i == 2) ? (State2FrameData | (uint)freqIndex[j]) : State3FrameData));
                                            byte[] commandData = new byte[registerId.Length + value.Length];
                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.OK)
                                                M200RegisterPokeReply?.Invoke(result, commandResponse, "ProgramChinaCustomMode (2/3b)");
                                            else
                                                SetEngineeringValueReply?.Invoke(result, "ProgramChinaCustomMode (2/3b)");

                                            currentRegister++;
                                        }

                                        // Third command
                                        {
                                            registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                            // The third word is State2FrameEnd in pass 2 and
                                            // State3FrameEnd in filler frames.
                                            value = Int32ToLittleEndianBytes(((i == 2) ? State2FrameEnd : State3FrameEnd));
                                            byte[] commandData = new byte[registerId.Length + value.Length];
                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.OK)
                                                M200RegisterPokeReply?.Invoke(result, commandResponse, "ProgramChinaCustomMode (2/3c)");
                                            else
                                                SetEngineeringValueReply?.Invoke(result, "ProgramChinaCustomMode (2/3c)");

                                            currentRegister++;
                                        }

                                    }
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The caller text here is fixed and does not name this method.
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, "Set custom mode - timeout on reset");
                        else
                            Console.WriteLine("AsyncSetEngineeringValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetEngineeringValue outer exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Unknown names are reported at once on the calling thread, with the message passed as the
        /// caller argument. Nothing is queued for them.
        /// </summary>
        public void ProgramCustomRegion(string regionName)
        {
			// ToUpper makes the match case-insensitive. A null regionName throws here, on the
			// calling thread, outside any try.
			switch (regionName.ToUpper())
            {
                // Each case passes two two-byte template values and the freqIndex list for that
                // region. Only the PHILIPPINES case also overrides the end word of filler frames.
                case "INDONESIA": ProgramCustomRegion(regionName, new byte[] { 0x49, 0x44 }, new byte[] { 0x31, 0x30 }, new byte[] { 0x6D, 0x71, 0x6F, 0x73 }); // ID
                    break;
                case "MALAYSIA": ProgramCustomRegion(regionName, new byte[] { 0x4D, 0x59 }, new byte[] { 0x32, 0x30 }, new byte[] { 0x5D, 0x65, 0x5F, 0x6B, 0x61, 0x69, 0x63, 0x67 }); // MY
                    break;
                case "PHILIPPINES": ProgramCustomRegion(regionName, new byte[] { 0x50, 0x48 }, new byte[] { 0x30, 0x30 }, new byte[] { 0x59, 0x5D, 0x5B, 0x5F }, 336003584); // PH
                    break;
                case "SINGAPORE": ProgramCustomRegion(regionName, new byte[] { 0x53, 0x47 }, new byte[] { 0x31, 0x30 }, new byte[] { 0x61, 0x6B, 0x63, 0x73, 0x65, 0x71, 0x67, 0x6F, 0x69, 0x6D }); // SG
                    break;
                case "THAILAND": ProgramCustomRegion(regionName, new byte[] { 0x54, 0x48 }, new byte[] { 0x31, 0x30 }, new byte[] { 0x61, 0x6B, 0x63, 0x73, 0x65, 0x71, 0x67, 0x6F, 0x69, 0x6D }); // TH
                    break;
                case "VIETNAM": ProgramCustomRegion(regionName, new byte[] { 0x56, 0x4E }, new byte[] { 0x32, 0x30 }, new byte[] { 0x59, 0x63, 0x5B, 0x6B, 0x5D, 0x69, 0x5F, 0x67, 0x61, 0x65 }); // VN
                    break;
                default:
                    SetEngineeringValueReply?.Invoke(RFIDStatus.Error, string.Format("Invalid custom region name: {0}", regionName));
                    break;
            }
        }

        /// <summary>
        /// Same four-pass sequence as ProgramChinaCustomMode, 50 frames of three registers, but
        /// only RFIDStatus.Error is reported. Template entries 5 and 6 get their bytes 2 and 3
        /// replaced by regionId1 and regionId2. state3FrameEnd is the third register of each filler frame,
        /// and its default equals State2FrameEnd.
        /// </summary>
        private void ProgramCustomRegion(string regionName, byte[] regionId1, byte[] regionId2, byte[] freqIndex, uint state3FrameEnd = 0x14070100)
        {
            try
            {
                Task t = new Task(() =>
                {
                    try
                    {
                        // Template registers
                        List<byte[]> registers = new List<byte[]>();
                        const ushort FirstFrameRegister = 0x2237;
                        const uint State2FrameHeader = 0x00000003;
                        const uint State2FrameData = 0x00180E00;
                        const uint State2FrameEnd = 0x14070100;
                        const uint State3FrameHeader = 0x00000001;
                        const uint State3FrameData = 0x003C0000;
                        ushort currentRegister = FirstFrameRegister;

                        registers.Add(new byte[] { 0x30, 0x22, 0x21, 0x03, 0x01, 0x00 });
                        registers.Add(new byte[] { 0xCE, 0x22, 0x0F, 0x00, 0x01, 0x00 });
                        registers.Add(new byte[] { 0xCD, 0x22, 0x00, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0xD0, 0x22, 0x00, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0x32, 0x22, 0x02, 0x00, 0x00, 0x00 });
                        registers.Add(new byte[] { 0xCF, 0x22, 0x49, 0x44, 0x00, 0x00 });
                        registers.Add(new byte[] { 0x05, 0x1b, 0x31, 0x30, 0x00, 0x00 });

                        // These assignments replace the template bytes written above, so those
                        // literals only fix the entries' length.
                        registers[5][2] = regionId1[0];
                        registers[5][3] = regionId1[1];
                        registers[6][2] = regionId2[0];
                        registers[6][3] = regionId2[1];

                        int numSelectFrames = 2;
                        // freqIndex may hold at most 50 entries. Otherwise the filler count goes
                        // negative and no filler frames are written.
                        int unusedState1FrameCount = 50 - freqIndex.Length;
                        int state23FrameCount = registers.Count - numSelectFrames;

                        //send custom mode select data
                        for (int i = 1; i <= 4; i++)
                        {
                            switch (i)
                            {
                                case 1:
                                case 4:
                                    int start1 = (i == 1 ? 0 : numSelectFrames);
                                    int count1 = (i == 1 ? numSelectFrames : state23FrameCount);
                                    for (int j = start1; j < (start1 + count1); j++)
                                    {
                                        byte[] commandData = new byte[6];
                                        byte commandId = 0x66;
                                        Array.Copy(registers[j], commandData, registers[j].Length);
                                        byte[] commandResponse;
                                        RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                        if (result == RFIDStatus.Error)
                                            SetEngineeringValueReply?.Invoke(result, string.Format("Program {0} Custom Region (1/4)", regionName));
                                    }
                                    break;

                                case 2:
                                case 3:
                                    // Example: with four entries, pass 2 writes 4 frames and pass
                                    // 3 writes 46, still 50 frames in all.
                                    int start23 = (i == 2 ? 0 : freqIndex.Length);
                                    int count23 = (i == 2 ? freqIndex.Length : unusedState1FrameCount);

                                    for (int j = start23; j < (start23 + count23); j++)
                                    {
                                        byte[] registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                        byte[] value = Int32ToLittleEndianBytes(((i == 2) ? State2FrameHeader : State3FrameHeader));
                                        byte commandId = 0x66;
                                        // First command
                                        {
                                            byte[] commandData = new byte[registerId.Length + value.Length];

                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.Error)
                                                SetEngineeringValueReply?.Invoke(result, string.Format("Program {0} Custom Region (2/3a)", regionName));

                                            currentRegister++;
                                        }

                                        // Second command
                                        {
                                            registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                            // Example: for an index byte of 0x6D, the data word is
                                            // 0x00180E6D, sent as 6D 0E 18 00.
                                            value = Int32ToLittleEndianBytes(((i == 2) ? (State2FrameData | (uint)freqIndex[j]) : State3FrameData));
                                            byte[] commandData = new byte[registerId.Length + value.Length];
                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.Error)
                                                SetEngineeringValueReply?.Invoke(result, string.Format("Program {0} Custom Region (2/3b)", regionName));

                                            currentRegister++;
                                        }

                                        // Third command
                                        {
                                            registerId = new byte[] { (byte)((currentRegister & 0x00FF)), (byte)((currentRegister & 0xFF00) >> 8) };
                                            value = Int32ToLittleEndianBytes(((i == 2) ? State2FrameEnd : state3FrameEnd));
                                            byte[] commandData = new byte[registerId.Length + value.Length];
                                            Array.Copy(registerId, commandData, registerId.Length);
                                            Array.Copy(value, 0, commandData, registerId.Length, value.Length);
                                            Console.WriteLine(BitConverter.ToString(commandData));

                                            byte[] commandResponse;
                                            RFIDStatus result = reader.GetRegisterContents(commandId, commandData, out commandResponse);
                                            if (result == RFIDStatus.Error)
                                                SetEngineeringValueReply?.Invoke(result, string.Format("Program {0} Custom Region (2/3c)", regionName));

                                            currentRegister++;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (EngineeringValueReplyException != null)
                            EngineeringValueReplyException(ex, "Set custom mode - timeout on reset");
                        else
                            Console.WriteLine("AsyncSetEngineeringValue inner exception: " + ex.Message);
                    }
                });

                tasks.Enqueue(t);
                TaskManagerMRE.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncSetEngineeringValue outer exception: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// httpRequest is captured and sent when the task runs. The reply carries the response text
        /// together with the status.
        /// </summary>
        public void DoHttpRequest(string httpRequest)
        {
            QueueTagAccessGetValueTask(delegate(out string httpResponse)
            {
                return reader.DoHttpTest(httpRequest, out httpResponse);
            }, HandleHttpResponse);
        }

        #endregion TASK BASED OPERATIONS
    }
}
