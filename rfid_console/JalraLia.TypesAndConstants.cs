using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using RFID.Reader;

namespace rfid_console
{
	/// <summary>
	/// Nested types, constants and fields shared by the other parts of JalraLia.
	/// </summary>
	public partial class JalraLia
	{
		public class TagInfoData
		{
			public int totalCount;
			public int uniqueCount;
			public TagInfoData(int totalCount, int uniqueCount) { this.totalCount = totalCount; this.uniqueCount = uniqueCount; }
		}

		public enum ConcurrentReadState { Started, Stopping, Stopped, ClearingTagQueue, TagQueueCleared, ReadComplete }
		public enum ContinuousReadState { IDLE, RUNNING, USER_ISSUED_STOP, DWELL_TIME_STOP }
		// passed as the state object of the startup clock timer (StartupClockTimer_Tick)
		private enum WhichInventoryActive { SEQUENTIAL_READING, CONCURRENT_READING, OFF_LINE_SELECTS }

		// readerCollection slots; slot 0 is kept for a forced address (SetupCommunications)
		private const int MAX_NUMBER_OF_MANAGED_READERS = 16;
		// ms between tag list refreshes, the "approximately 4 Hz refresh window" of TagListUpdateTimer_Tick
		private const int TAGLIST_UPDATE_INTERVAL = 250;
		private const string DB_TIMESTAMP_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
		// tags per second; also scales the PSE currents (mA) to A
		private const double EXPRESSO_READ_RATE = 1000.0;
		// first module build with an IMU (the build View.cs tests for the IMU tab)
		private const string IMU_INITIAL_BUILD_NUMBER = "C.21.02.01.01";

		public ComboBox[] cbxSeq;				// the eight antenna sequence combos, set in JalraLia_Load
		private static Dictionary<string, TagDataCache> tagRSSIList = new Dictionary<string, TagDataCache>();	// commissioning inventory, by EPC
		private ConcurrentQueue<SensorInfo> sensorInfoQueue;	// reads waiting for TagListUpdateTimer_Tick
		private Splash splash;					// set on the splash thread, closed in JalraLia_Load
		private readonly object lockObject = new object();	// keeps TagListUpdateTimer_Tick ticks from overlapping
		private DateTime readStartTime, readCompleteTime;		// read start and read complete times
	}
}
