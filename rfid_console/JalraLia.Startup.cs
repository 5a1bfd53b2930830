using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Media;

using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using rfid_console.Properties;
using RFID.Reader;
using AsyncRFIDReader;
using RFID.Notifications;
using System.Security.Cryptography;

using static rfid_console.LogFile;
using System.Collections;           // reader metrics



namespace rfid_console
{
	public partial class JalraLia : Form
	{
		
		public JalraLia()
		{
			// The splash runs on its own STA thread so it can show while InitializeComponent
			// builds this form. It is background so it cannot keep the process alive, and
			// JalraLia_Load closes it.
			splashThread = new Thread(splashWorker);
			splashThread.IsBackground = true;
			splashThread.SetApartmentState(ApartmentState.STA);
			splashThread.Start();
			string t = Settings.Default.MfgPassword;    // force this into memory before starting the splash so that it doesn't take so long to show up here
			Console.WriteLine("1: " + System.DateTime.Now.ToLongTimeString());
			InitializeComponent();
			// DoubleBuffered is protected on Control, so reflection is the only way to set it on
			// an existing ListView. It cuts flicker when the tag list is redrawn often.
			lstTagDisplay.GetType().GetProperty("DoubleBuffered",
			    System.Reflection.BindingFlags.NonPublic
			    | System.Reflection.BindingFlags.Instance
			).SetValue(lstTagDisplay, true, null);

			sensorInfoQueue = new ConcurrentQueue<SensorInfo>();

			int minWorkerThreads, minIOCPs;
			ThreadPool.GetMinThreads(out minWorkerThreads, out minIOCPs);
			Console.WriteLine("Minimum: # Worker Threads {0}", minWorkerThreads);
			// Raises the pool floor so up to 32 worker threads start without the pool's injection
			// delay. The System.Threading.Timer ticks created below run on pool threads. The
			// previous minimum is only logged, not restored.
			ThreadPool.SetMinThreads(32, 8);
			//---------------------------------------------------------------------

			// Do not change the order in which the callbacks are declared in this constructor unless you have also looked at
			// all of the callback assignments in the "SetActiveReader" method. As of 2017_05_16 the
			// assignments in "SetActiveReader" must be the same as those here because the structure of the callbacks
			// are different for different readers and it was a decision to make individually assigning the callbacks
			// in "SetActiveReader" the same as it is here instead of either making the callbacks look the same as they
			// are in "SetActiveReader" or making the callbacks here identical to the structure of the callbacks in
			// "SetActiveReader".

			

			// NOTE: See notes on ReadTagData if thinking of using Ant/Freq overrides.
			for (int ReaderIndex = 0; ReaderIndex < readerCollection.Length; ReaderIndex++)
			{
				// Every slot of readerCollection is filled here. ActiveReader and the closing loop
				// index it without null checks.
				var reader = new AsyncReader(SensorDataReadCallback, null);   // inventoryData is not useful with continuous read
				readerCollection[ReaderIndex] = reader;
				reader.Tag = (ushort)ReaderIndex;   // store the reader index in the Tag field of the reader instance.

				// Register functions to be called when various device setters and getters complete:
				reader.SetUserValueReply += DisplayUserCommandStatus;
				reader.UserValueReplyException += DisplayUserCommandException;

				reader.ConnectivityCheckReply += CheckReaderConnectivityHandler;
				reader.ConnCheckException += ConnectivityExceptionHandler;

				// Tag Access
				reader.SetTagAccessReply += DisplayTagAccessCommandStatus;
				reader.TagAccessException += DisplayTagAccessCommandException;

				// Getters
				reader.GetBaudRateReply += DisplayBaudRate;
				reader.GetExtendedErrorCodeReply += DisplayExtendedErrorCode;
				reader.GetTemperatureReply += DisplayModuleTemperature;
				reader.GetErrorListReply += DisplayErrorList;
				reader.GetBootloaderInfoReply += DisplayBootloaderPortNumber;
				reader.GetNcSwitchStatusReply += DisplayNcSwitchStatus;
				reader.GetNoSwitchStatusReply += DisplayNoSwitchStatus;
				reader.GetPseSwitchStatusReply += DisplayPseSwitchStatus;
				reader.GetPseIvReadingsReply += DisplayPSEIVReadings;
				reader.GetGPIOsReply += DisplayGPIOs;
				reader.Get24VStatusReply += Display24VStatus;
				reader.GetSearchModeReply += DisplaySearchMode;
				reader.GetRfModeReply += DisplayRfMode;
				reader.GetExpressoModeParametersReply += DisplayExpressoModeParameters;
				reader.GetGen2ParamsReply += DisplayGen2Parameters;
				reader.GetTempNotificationSettingsReply += DisplayTemperatureNotificationSettings;
				reader.GetReadGapTimesReply += DisplayReadGapTimes;
				reader.GetAntennaReadSequenceReply += DisplayAntennaReadSequence;
				reader.GetConnectedAntennasReply += DisplayConnectedAntennas;
				reader.GetPowerSettingsReply += DisplayPowerSettings;
				reader.GetReaderNameReply += HandleReaderNameReply;
				reader.GetReaderIdsReply += DisplayReaderIds;
				reader.GetReaderTypeReply += HandleReaderTypeReply;
				reader.GetModuleIdsReply += DisplayModuleIds;
				reader.GetBuildVersionReply += DisplayBuildVersion;
				reader.GetLocatorSignalStateReply += DisplayLocatorSignalState;
				reader.GetHeartbeatSettingsReply += DisplayHeartbeatSettings;
				reader.GetSntpSettingsReply += DisplaySntpSettings;
				reader.GetIPv4SettingsReply += DisplayIPv4Settings;
				reader.GetReaderConfigurationReply += DisplayReaderConfiguration;
				reader.GetProfileTimeReply += DisplayProfileTime;
				reader.GetPoECountsReply += DisplayPoECounts;
				reader.GetActiveAntennaReply += DisplayActiveAntenna;

				// Tag data
				reader.ReadTagDataReply += DisplayTagData;
				reader.WriteTagDataReply += WriteTagDataReply;
				reader.LockTagDataReply += DisplayTagLockReply;
				reader.KillTagReply += DisplayKillTagReply;

				// Commissioning settings
				reader.GetReaderSettingsReply += GetReaderSettingsHandler;
				reader.SetReaderSettingsReply += SetReaderSettingsHandler;
				reader.ResetReaderSettingsReply += ResetReaderSettingsHandler;

				reader.M200RegisterPokeReply += DisplayM200RegisterPokeResults;

				// GPS / IMU
				reader.GetGPSDataReply += DisplayGPSInfo;
				reader.GetGPSConfigReply += DisplayGPSConfiguration;
				reader.GetIMUDataReply += DisplayIMUInfo;
				reader.GetIMUConfigReply += DisplayIMUConfiguration;

				reader.GetInventoryFilterReply += DisplayInventoryFilter;
				reader.GetEpicStatusReply += DisplayEpicInfo;

				RegisterEngineerFormCallbacks(reader);
				RegisterAutoSensCallbacks(reader);

				// Current Code Updater State Machine
				reader.FirmwareUpdateProgressReporter  += DisplayApplicationUpdateProgress;
				reader.FirmwareUpdaterErrorReporter   += DisplayFirmwareUpdaterError;
			}

			ConcurrentReadStateChanged += ConcurrentReadStateChangedHandler;
			
			ContinuousReadStateChanged += ContinuousReadStateChangedHandler;

			// set any form related settings here
			Icon = Resources.elrenex_star;
			// All three timers are created with an infinite due time, so none fires until Change
			// is called. Their periods are 1 s, 10 s and 120 s.
			readTimeTimer = new System.Threading.Timer(ReadTimeTimer_Tick, null, System.Threading.Timeout.Infinite, 1000);
			readerDwellTimer = new System.Threading.Timer(ReaderDwellTimer_Tick, null, System.Threading.Timeout.Infinite, 10000  /*10 second*/);
			checkTimedOutReadersTimer = 
				new System.Threading.Timer(CheckForTimedOutReadersTimer_Tick, null, System.Threading.Timeout.Infinite, 120000);

			chkClearNonCommunicatingReaders.Checked = Settings.Default.ClearNonCommReaders;
			chkShowAllAlienReaders.Checked = Settings.Default.ShowAllReaders;
			// When enabled, the first timed-out check runs 30 s after start, then every 120 s.
			if (chkClearNonCommunicatingReaders.Checked) checkTimedOutReadersTimer.Change(30000, 120000);  //120 s

			// The plugin is loaded from the executable's own folder and receives this form as its
			// constructor argument. Any failure leaves srtIF null, and JalraLia_Load then skips
			// AddToInterface.
			try
			{
				srtIF = (FormPlugin) Activator.CreateInstanceFrom(
					Path.GetDirectoryName(
						System.Reflection.Assembly.GetAssembly(this.GetType()).Location)
						+ "\\SimpleTagReadPlugin.dll",
					  "SimpleTagReadPlugin.SimpleReadTagIF", false, 0, null,
					  new Object[] { this }, null, null).Unwrap();
			}
			catch (Exception e)
			{
				srtIF = null;
				Console.WriteLine(e.ToString());
			}

			mniStandardView.Checked = true;
			mniCertificationView.Checked = false;
			mniProductionView.Checked = false;
			currentView = new StandardView(this);
			currentView.Open(true);
			
			lblInitialMessage.Visible = true;
			tabctlConfigurationPages.Visible = false;
			// Called directly to add the "Total Read" row and zero the counters before any tag
			// arrives.
			btnClearTagList_Click(null, null);
			gbxInventorySetup.Visible = false;
			Array.Clear(readerSequence, 0, MAX_NUMBER_OF_MANAGED_READERS);

			lblStatus.Text = appUpdater.StateString();
			lblBLStatus.Text = blUpdater.StateString();

			cbxPortLossAntennaNumber.SelectedIndex = 0;

			cbxLinkParameters.Items.Clear();
			// Items are added in modeList order, so a combo index is a position in modeList, not a
			// mode number.
			cbxLinkParameters.Items.AddRange(
				modeList.Select(x => x.modeName).ToArray());
			// Subscribe before Start so no heartbeat arrives with no handler attached.
			oHeartbeatListener.heartbeatEvent += HeartbeatMessageHandler;
			oHeartbeatListener.Start();

			// launch notification listener up
			notificationListener.RunWorkerAsync();

			Console.WriteLine("2: " + System.DateTime.Now.ToLongTimeString());
		}

		/// <summary>
		/// These three arrays are read with the same index, so they must stay the same length (7)
		/// and in step.
		/// </summary>
		private byte[] _baReadDataBanks = { 0x00, 0x00, 0x01, 0x03, 0x04, 0x05, 0x06 };    // EPC, 0 based addressing
		private ushort[] _uiaDataBankAddress = { 0x2, 0, 0, 0, 0, 0, 0 };
		private ushort[] _uiaDataBankLengths = { 0x2, 0x2, 8, 8, 1, 1, 1 };
		private uint _uiAccessPassword = 0x00;  // This will be used for all write and lock operations
		private uint _uiActiveDataBank = 0x1;   // EPC, 0 based addressing
		private uint _uiBankRetryCount = 0x0;   // This will be used for all read and write operations

		// these are used to fix the big bug with TID readings getting dumped into EPC placeholders accidentally
		private string _sTagTID = "";
		private bool _bIsMagnusTag = false;
		private Dictionary<string, string> tagTIDs = new Dictionary<string, string>();

		// used to determine Magnus A minipunch tags (which require firmware adjustments) need XPC disabling
		private Dictionary<string, UInt16> tagPCs = new Dictionary<string, UInt16>();

		private readonly object contStopLock = new object();  // lock to manipulate contReadStop member
		private readonly object activeReaderLock = new object();
		private int activeReaderCount = 0;                                  // count of active readers
		private readonly object selectStopLock = new object();      // manipulations for select settings
		private readonly int SELECT_ONLY_PHASE = 1;
		private readonly int STANDARD_INVENTORY_SELECTS_PHASE = 2;
		private int selectPhase = 0;                                 // which phase of the select operation we are performing.
		private int selectCycleCount = 0;                            // count of cycles in inventory select
		private Boolean clearMessages = true;       // do not clear messages when the view is changed
		private int EPICFormat = rfid_console.Properties.Settings.Default.EPICFormat;

		public AsyncReader[] readerCollection = new AsyncReader[MAX_NUMBER_OF_MANAGED_READERS];
		private HeartbeatListener oHeartbeatListener = new HeartbeatListener(3988);

		private Codec0 codec0 = new Codec0();
		private Codec1 codec1 = new Codec1();
		/// <summary>
		/// ActiveReader uses this value as an array index. It must lie between 0 and
		/// MAX_NUMBER_OF_MANAGED_READERS - 1, and FormClosing sets it to -1.
		/// </summary>
		private int activeReaderIndex = 1;     // give a meaningful value here to start with
		private int autoConnectReaderIndex = -1;    // -1 means not trying to autoconnect to any reader

		private string gIPAddress = "192.168.1.150";
		private string ipv6Address = ""; // IPV6 Address is apparently not used
		private UInt16 sensorPort = 5000;
		private int heartbeatListenerPort = 3988;
		private int DEFAULT_FIRMWARE_UPDATER_PORT = 3986;
		private int notificationListenerPort = 3984;
		public bool SingleTest = false;				// set true when running a single test
		public bool _gValidCustomerKey = false;
		public UInt32 antennaNumber = 0; // starts with Ant 0
		private bool _gbReportError = false;
		public UInt32 hoppingFreqTableLength = 0;
		public UInt32[] hoppingFreqTable = new UInt32[200];


		public int readerSequenceIndex = 0;	// these are for reader inventory rotation.
		public UInt16 activeReaderNumber = 0;
		public int readerDwellTime = 0;
		public Int16[] readerSequence = new Int16[MAX_NUMBER_OF_MANAGED_READERS];
		private String savedReadInterval = "";
		private String savedReaderDwellTime = "";
		private String savedCommInventoryTime = "";

		private UInt32 commissioningInventoryTime = 0;
		private bool performingCommissioningInventory = false;
		private CommissioningReaderSettings oldSettings = null;
		private CommissioningReaderSettings newSettings = null;
		private StreamWriter tagReadLogFile = null;
		private Int64 startTickCount = 0;

		public CodeUpdater appUpdater = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION);
		public CodeUpdater blUpdater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);

		private bool clearedToUpdate = false;
		public FirmwareUpdaterStateMachine.UpdaterConfigInfo jConfigInfo = null;
		public FirmwareUpdaterStateMachine firmwareUpdaterStateMachine = null;



		private DBConnection dbConnection = new DBConnection();
		
		public System.Threading.Timer readTimeTimer, readerDwellTimer;
		private System.Threading.Timer checkTimedOutReadersTimer;
		private System.Threading.Timer tagListUpdateTimer;
		private System.Threading.Timer autoconnectTimer;

		public int readTime;
		private int readStopTime;
		private int totalReadCount;
		private int totalUniqueCount;

		private bool emptyingBuffer;

		Dictionary<string, TagObject> uniqueEPCs = new Dictionary<string, TagObject>();

		Dictionary<string, TagObject> antUniqueEPCs = new Dictionary<string, TagObject>();
		HashSet<string> fileFirstReads = new HashSet<string>();	// reader/antenna/EPC keys already in the file-only log

		bool badAntennaSelection = false;

		/// <summary>
		/// The first ModeMap argument is the reader's mode number, which differs from the list
		/// position. "Fast" sits at position 1 but is mode 3.
		/// </summary>
		public ModeMap[] modeList =	new ModeMap[] {
										new ModeMap (1, "Sensitive"), // Sensitive
										new ModeMap (3, "Fast"),      // Hard Coded Fast
										new ModeMap (4, "Expresso"), // Hard Coded Expresso
										};  //end of modeList -- actually contains REAL MODES

		public ContinuousReadState continuousReadState = ContinuousReadState.IDLE;

		private object stopLock = new object();
		private object clockLock = new object();   // lock for checking read clock started flag;
		private bool readClocksStarted = false;    // set once the read timers from all the readers are started

		// for managing reading state.  Rotation should occur only when there are no pending operations on any reader
		private bool[] connectedAntennasG = new bool[4];// This array of bool is declared globally as this has to be consistent on both ReaderSetup and CommandsFormLoad
		private byte[] antennaSequenceG = new byte[18];         // This array of bytes is declared globally as this has to be consistent on both ReaderSetup and CommandsFormLoad
		private bool autoconfigActive = false;     // If this is true - want to perform UpdateDeviceSetup
		private bool advancedTabOkForSession = false;	// this is set to the value of the user's choice
		private FormPlugin srtIF = null;
		private Thread splashThread = null;
		
		private View currentView = null;
		public bool developerView = false;
		private ColumnHeader xpcColumn;
		private System.ComponentModel.IContainer components = null;

		// module types that distinguish firmware build families
		private const MODULE_TYPE MODULE_TYPE_B = (MODULE_TYPE)1;
		private const MODULE_TYPE MODULE_TYPE_C = (MODULE_TYPE)2;

		private void JalraLia_Load(object sender, EventArgs e)
		{
			Console.WriteLine("3: " + System.DateTime.Now.ToLongTimeString());
			AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
			Version version = assemblyName.Version;
			lblVersion.Text = string.Format(lblVersion.Text, version.Major, version.Minor, version.Build, version.Revision);

			if (Settings.Default.CustomerKey.Length != 0)
			{
				txtConsoleCustomerKeyFile.Text = Settings.Default.CustomerKey;
				// If the key check throws, _gValidCustomerKey keeps its previous value and the key
				// info is not displayed.
				try
				{
					_gValidCustomerKey = CheckCustomerKey();
					DisplayConsoleCustomerKeyInfo(_gValidCustomerKey);
				}
				catch (Exception)
				{
				}
			}
			if (Settings.Default.ReaderCustomerKey.Length != 0)
			{
				txtCustomerKey.Text = Settings.Default.ReaderCustomerKey;
			}

			chkAutoClearTagList.Checked = Settings.Default.AutoClearTagList;
			chkDetailedView.Checked = Settings.Default.DetailedViewActive;
			chkDispPC.Checked = Settings.Default.DisplayPcWord;
			chkDispXpc1.Checked = Settings.Default.DisplayXPC;
			// Setting Checked raises CheckedChanged only when the value changes, so the handler is
			// called to apply the restored setting either way.
			chkDispXpc1_CheckedChanged(null, null);
			chkDecodeOnConsole.Checked = Settings.Default.DecodeOnConsole;

			pbxElreNexLogo.Visible = false;
			pbxEpicLogo.Visible = true;
			BackColor = Color.WhiteSmoke;
			Text = "ElreNex RFID Console";
			Icon = Resources.elrenex_star;
			chkShowAllAlienReaders.Visible = false;

			// 0 = off, 1 = first reads, 2 = all reads. Any other stored value falls back to off.
			switch (Settings.Default.TagRecordSetting)
			{
				case 0:
					radRecordingOff.Checked = true;
					break;
				case 1:
					radFirstReads.Checked = true;
					break;
				case 2:
					radRecordAll.Checked = true;
					break;
				default:
					radRecordingOff.Checked = true;
					break;
			}

			tabConsoleSetup.TabPages.Remove(tbpGeneralSettings);
			tabUpdateOptions.TabPages.Remove(tabUpdateApplication);
			if (srtIF != null) srtIF.AddToInterface();

			// Only the first sequence combo starts visible, matching numOfAntInSeq index 0. Combos
			// 2 to 8 are hidden but still given index 0 so each has a valid selection.
			cbxSeq = new ComboBox[] { cbxSeq1, cbxSeq2, cbxSeq3, cbxSeq4, cbxSeq5, cbxSeq6, cbxSeq7, cbxSeq8 };
			numOfAntInSeq.SelectedIndex = 0;
			cbxSeq[0].Visible = true;
			cbxSeq[0].SelectedIndex = 0;
			for (byte seqIndex = 1; seqIndex < 8; seqIndex++)
			{
				cbxSeq[seqIndex].Visible = false;
				cbxSeq[seqIndex].SelectedIndex = 0;
			}

			string recordingFolder = Settings.Default.TagRecordingFolder.ToString();
			if (recordingFolder != "") txtTagSaveFolder.Text = recordingFolder;
			string recordingBaseFilename = Settings.Default.TagRecordingBaseFilename.ToString();
			if (recordingBaseFilename != "") txtTagDataFilename.Text = recordingBaseFilename;

			// Created here rather than in the constructor. FormClosing stops and disposes it.
			tagListUpdateTimer = new System.Threading.Timer(TagListUpdateTimer_Tick, null, TAGLIST_UPDATE_INTERVAL, TAGLIST_UPDATE_INTERVAL);

			if (Settings.Default.InventoryAppActive)
			{
				mniStandardView.Checked = false;
				mniView_Click(null, null);
			}
			if (Settings.Default.UpdateConfigFilename != "")
			{
				txtUpdaterConfigFile.Text = Settings.Default.UpdateConfigFilename;
			}

			Console.WriteLine("4: " + System.DateTime.Now.ToLongTimeString());
			lblSensorReaderName.Text = "";
			lblModel.Text = "";
			lblSerialNumber.Text = "";
			lblFirmwareVersion.Text = "";
			lblModuleBuild.Text = "";
			lblGPSLatitude.Text = "";
			lblGPSlongitude.Text = "";
			lblGPSElevation.Text = "";

			// The splash belongs to its own thread, so the close runs there, once that thread has
			// made and shown it. splash is nulled so it is not closed twice.
			if (SpinWait.SpinUntil(() => splash != null && splash.IsHandleCreated, 10000))
				splash.Invoke((MethodInvoker)splash.Close);
			splash = null;

			LoadReaderListManualEntries();
			Activate();
			Focus();
			BringToFront();
		}

		private void JalraLia_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The period is stopped before Dispose so no further ticks are queued. Dispose does
			// not wait for a tick already running.
			tagListUpdateTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			tagListUpdateTimer.Dispose();
			oHeartbeatListener.Stop();
			notificationListener.CancelAsync();
			// Set before the readers are shut down and nulled. From here on, any use of
			// ActiveReader throws.
			activeReaderIndex = -1;
			for (int readerIndex = 0; readerIndex < readerCollection.Length; readerIndex++)
			{
				readerCollection[readerIndex].Shutdown();
				readerCollection[readerIndex] = null;
			}
		}

		private static bool HasDirectExpressoModeSupport(AsyncReader reader)
		{
			// Build strings are compared as text, which orders them correctly only while every
			// field keeps the same width. "B.19.10.25.01" sorts before "B.19.11.01.01". Strict ">"
			// means the named build itself lacks direct Expresso support. hasEpicSupport uses
			// ">=", so its named build qualifies.
			return (reader.modType == MODULE_TYPE_B && string.Compare(reader.buildNumber, "B.19.10.25.01") > 0)
				|| (reader.modType == MODULE_TYPE_C && string.Compare(reader.buildNumber, "C.19.11.30.01") > 0);
		}

		private static bool hasEpicSupport(AsyncReader reader)
		{
			return reader.modType == MODULE_TYPE_B && string.Compare(reader.buildNumber, "B.20.10.20.01") >= 0;
		}

		private void btnUpdatePowerSettings_Click(object sender, EventArgs e)
		{
			// Read state is inferred from the button captions. A change to those captions changes
			// this logic.
			bool readInProgress = btnReadConcurrently.Text == "Stop Concurrent Read" || btnReadContinuous.Text == "Stop";
			bool restartContinuousRead = false;
			bool restartConcurrentRead = false;

			// stop any running read before changing the power levels
			if (readInProgress)
			{
				// Continuous is checked first. If both captions show a running read, only the
				// continuous read is stopped and later restarted.
				if (btnReadContinuous.Text == "Stop")
				{
					btnReadContinous_Click(null, null);
					restartContinuousRead = true;
				}
				else if (btnReadConcurrently.Text == "Stop Concurrent Read")
				{
					restartConcurrentRead = true;
					btnReadConcurrently_Click(null, null);
				}
				// Blocks the UI thread for 0.5 s to let the readers stop before the stopped state
				// is applied.
				Thread.Sleep(500);
				ContinuousReadStopped();
			}

			// On this early return, a read stopped above is not restarted.
			if (!SetupCommunications(false)) return;
			messageResult.Clear();

			PowerSettings powerSettings = new PowerSettings();
			try
			{
				// Always four antennas, each with the same value for read and write power.
				powerSettings.numberOfAntennas = 4;
				decimal power = 0;
				for (int antenna = 0; antenna < powerSettings.numberOfAntennas; antenna++)
				{
					switch (antenna)
					{
						case 0:
							power = nudReadPower1.Value;
							break;
						case 1:
							power = nudReadPower2.Value;
							break;
						case 2:
							power = nudReadPower3.Value;
							break;
						case 3:
							power = nudReadPower4.Value;
							break;
					}
					powerSettings.readPower[antenna] = (double)power;
					powerSettings.writePower[antenna] = (double)power;
				}
			}
			catch (Exception)
			{
				DisplayUserMessage("One of the read or write power levels is invalid.");
				return;
			}

			readerCollection[activeReaderIndex].SetAntennaPowerSettings(powerSettings);
			// Controls are reset to their minimum so the values shown afterwards come from the
			// GetPowerSettings reply. Without a reply they stay at the minimum.
			ClearPowerSettings();
			readerCollection[activeReaderIndex].GetPowerSettings();

			if (restartContinuousRead) btnReadContinous_Click(null, null);
			if (restartConcurrentRead) btnReadConcurrently_Click(null, null);
		}

		private void ClearPowerSettings()
		{
			nudReadPower1.Value = nudReadPower1.Minimum;
			nudReadPower2.Value = nudReadPower2.Minimum;
			nudReadPower3.Value = nudReadPower3.Minimum;
			nudReadPower4.Value = nudReadPower4.Minimum;
		}

		private void DisplayPowerSettings(RFIDStatus status, PowerSettings powerSettings, string caller)
		{
			// Invoke keeps control access on the UI thread, whatever thread delivers the reply.
			Invoke((MethodInvoker)(() =>
			{
				tabctlRfidSetup.SelectedTab = tpgRFIDPower;
				nudReadPower1.Value = (decimal)powerSettings.readPower[0];
				// A single-antenna reply leaves antennas 2 to 4 showing 5. That value must lie
				// within each control's Minimum and Maximum, or setting Value throws.
				if (powerSettings.numberOfAntennas > 1)
				{
					nudReadPower2.Value = (decimal)powerSettings.readPower[1];
					nudReadPower3.Value = (decimal)powerSettings.readPower[2];
					nudReadPower4.Value = (decimal)powerSettings.readPower[3];
				}
				else
				{
					nudReadPower2.Value = 5m;
					nudReadPower3.Value = 5m;
					nudReadPower4.Value = 5m;
				}
			}));
		}

		public void btnClearTagList_Click(object sender, EventArgs e)
		{
			lstTagDisplay.Items.Clear();
			// The total row is keyed "00-00-Total Read". Clearing also resets both read counters
			// and both unique-EPC dictionaries, so the list and the counts stay consistent.
			ListViewItem totalItem = lstTagDisplay.Items.Add("");
			totalItem.Name = "00-00-Total Read";
			totalItem.SubItems.Add("");
			totalItem.SubItems.Add("Total Read");
			totalItem.SubItems.Add("");
			totalItem.SubItems.Add("");
			totalItem.SubItems.Add("0");
			totalItem.SubItems.Add("0");
			totalReadCount = 0;
			totalUniqueCount = 0;
			uniqueEPCs.Clear();
			antUniqueEPCs.Clear();
		}

		private void btnClearMessageList_Click(object sender, EventArgs e)
		{
			txtNotifications.Clear();
		}

		private void btnClearReaderList_Click(object sender, EventArgs e)
		{
			lstSensors.Items.Clear();
		}
	}
}
