/*
 * Drives the console form through ConsoleFixture to test tag reading end to end. Most tests
 * connect and check readers with Readers, set controls by name on the UI thread, and start a read
 * through Read or direct handler calls. They then assert on the tag list, the notifications, a
 * recorded log file or a database count. The expected tags are the EPCs listed in the fixture's
 * tag file. Recording mode, list options and read mode are put back in finally blocks, so later
 * tests in the shared "console" collection start from standard mode with recording off.
 */
using System.Reflection;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AsyncRFIDReader;
using rfid_console;
using Xunit;

namespace Tests
{
	// Reading tags as a user does: readers connected and checked, then the Read Tags page's buttons, the plug-in tab, the View menu.
	[Collection("console")]
	public class ReadingTests
	{
		readonly ConsoleFixture fx;
		readonly ListView tags;
		readonly string[] epcs;
		public ReadingTests(ConsoleFixture fx)
		{
			this.fx = fx;
			tags = fx.Get<ListView>("lstTagDisplay");
			// Takes the first space-separated word of each non-blank line that does not start with
			// '#'. For example, "ABCD 1 2" gives "ABCD". These are the EPCs every read is compared
			// against.
			epcs = File.ReadAllLines(fx.Readers.TagFile).Where(l => l.Trim() != "" && !l.StartsWith("#")).Select(l => l.Split(' ')[0]).ToArray();
		}

		// Connects to the listed readers (a click on each row) and checks the ones given; returns the slots of those checked.
		int[] Readers(params string[] check)
		{
			var list = fx.Get<ListView>("lstSensors");
			var slots = fx.Get<AsyncReader[]>("readerCollection");
			var checkedSlots = new System.Collections.Generic.List<int>();
			foreach (string ip in new[] { "127.0.0.1", "127.0.0.2" })
			{
				// Re-run on every poll because rows come and go as readers are found. The IP is
				// matched in column 1, and rows whose text starts with "**" are skipped.
				Func<int> row = () => fx.OnUi(() => list.Items.Cast<ListViewItem>().ToList().FindIndex(i => i.SubItems[1].Text == ip && !i.Text.StartsWith("**")));
				Assert.True(ConsoleFixture.WaitFor(() => row() >= 0, 20000), ip + " not listed");
				// The MAC address from the row's property bag ties the list row to its connected
				// AsyncReader slot.
				string mac = fx.OnUi(() => ((JalraLiaProperties)list.Items[row()].Tag).FindItem("MACAddress"));
				Func<int> slot = () => Array.FindIndex(slots, 1, r => r.MACAddress == mac);
				bool clicked = false;
				Assert.True(ConsoleFixture.WaitFor(() =>
				{
					// Clicks the row on each poll until a slot holds that MAC. Once clicked, the
					// reader also has to be idle and shown in the IP box before the wait ends, so
					// the selection has taken effect.
					if (slot() < 0) { fx.SelectReader(row()); clicked = true; }
					return slot() > 0 && !slots[slot()].IsBusy() && (!clicked || fx.Text("txtIPv4Address") == ip);
				}, 30000), ip + " not connected: " + fx.Text("messageResult"));
				// Sets the check box on every listed row, so readers left out of check are
				// unchecked from earlier tests.
				fx.OnUi(() => list.Items[row()].Checked = check.Contains(ip));
				if (check.Contains(ip)) checkedSlots.Add(slot());
			}
			// Slots come back in the order of the fixed IP list, not the order of the arguments.
			return checkedSlots.ToArray();
		}

		/// <summary>
		/// WinForms controls may only be touched on their own thread, which is why each setter runs
		/// through fx.OnUi.
		/// </summary>
		void Set(string control, string text) => fx.OnUi(() => fx.Get<Control>(control).Text = text);
		void Check(string control, bool on) => fx.OnUi(() => fx.Get<CheckBox>(control).Checked = on);
		void Radio(string control) => fx.OnUi(() => fx.Get<RadioButton>(control).Checked = true);

		// Clicks a read button, waits for its caption to show the read running, then (unless stopAfter is set) clicks it again; waits for the read to complete.
		void Read(string handler, string button, string idle, string stopAfter = "0", int runMs = 1500)
		{
			// "0" means no stop time, so the read runs until this method clicks the button a
			// second time after runMs.
			Set("txtStopAfter", stopAfter);
			fx.Call(handler, fx.Get<Button>(button), EventArgs.Empty);
			// A caption containing "Stop" shows the read has started. A failed wait reports the
			// notification text.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text(button).Contains("Stop")), fx.Text("txtNotifications"));
			if (stopAfter == "0") { Thread.Sleep(runMs); fx.Call(handler, fx.Get<Button>(button), EventArgs.Empty); }
			// The read only counts as finished once the caption is back to idle and the button is
			// enabled again, allowing up to 20 s.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text(button) == idle && fx.OnUi(() => fx.Get<Button>(button).Enabled), 20000), fx.Text("txtNotifications"));
		}

		/// <summary>
		/// A reader's rows carry its slot number as their text. The per-antenna total rows are left
		/// out, so only tag rows remain.
		/// </summary>
		ListViewItem[] Rows(int slot) => fx.OnUi(() => tags.Items.Cast<ListViewItem>().Where(i => i.Text == slot.ToString() && !i.Name.EndsWith("Antenna Total")).ToArray());
		int Cell(ListViewItem item, int col) => fx.OnUi(() => int.Parse(item.SubItems[col].Text));

		// A logged read saves its mode as the setting; off again for the reads that follow.
		void RecordingOff()
		{
			// The radio button alone does not clear the saved TagRecordSetting, so it is reset to
			// 0 and saved as well.
			Radio("radRecordingOff");
			ConsoleFixture.Settings["TagRecordSetting"] = 0;
			ConsoleFixture.Settings.Save();
		}

		/// <summary>
		/// Each call makes a new uniquely named temp folder so Directory.GetFiles(...).Single()
		/// sees only this read's file. The caller deletes it.
		/// </summary>
		string Record(RadioButton mode)
		{
			string dir = Path.Combine(Path.GetTempPath(), "rfid-reads-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Set("txtTagSaveFolder", dir);
			fx.OnUi(() => mode.Checked = true);
			return dir;
		}

		// The read's state when Started is raised: a tag-list tick from then on must not take the read for a finished one.
		JalraLia.ContinuousReadState stateAtStarted;
		/// <summary>
		/// This overload is hooked to ConcurrentReadStateChanged and the next to
		/// ContinuousReadStateChanged. Both record the form's state only on Started.
		/// </summary>
		void OnStarted(object sender, JalraLia.ConcurrentReadState e) { if (e == JalraLia.ConcurrentReadState.Started) stateAtStarted = fx.Form.continuousReadState; }
		void OnStarted(object sender, JalraLia.ContinuousReadReportingState e) { if (e == JalraLia.ContinuousReadReportingState.Started) stateAtStarted = fx.Form.continuousReadState; }

		[Fact]
		public void ContinuousReadListsTheTagsAndStopsAfterTheSetTime()
		{
			int slot = Readers("127.0.0.1")[0];
			Set("txtReaderDwellTime", "0");
			Radio("radStdMode");
			// With detailed view, PC and XPC off, column 2 holds the bare EPC and column 3 the
			// RSSI, as the assertions below expect.
			Check("chkDetailedView", false); Check("chkDispPC", false); Check("chkDispXpc1", false);
			string dir = Record(fx.Get<RadioButton>("radRecordAll"));
			fx.Click("btnClearTagList_Click");
			fx.Form.ContinuousReadStateChanged += OnStarted;
			// With stopAfter "2", Read does not click again, and the read stops by itself. The
			// finally block unhooks the handler and turns recording off even if the read fails.
			try { Read("btnReadContinous_Click", "btnReadContinuous", "Read", stopAfter: "2"); }
			finally { RecordingOff(); fx.Form.ContinuousReadStateChanged -= OnStarted; }
			Assert.Equal(JalraLia.ContinuousReadState.RUNNING, stateAtStarted);

			Assert.Equal("2", fx.Text("txtTagReadTime"));
			var rows = Rows(slot);
			// Every EPC in the tag file appears exactly once for this reader, in any order.
			Assert.Equal(epcs.OrderBy(e => e), rows.Select(r => fx.OnUi(() => r.SubItems[2].Text)).OrderBy(e => e));
			Assert.All(rows, r => Assert.Matches(@"^-\d+(\.\d)?$", fx.OnUi(() => r.SubItems[3].Text)));  // RSSI
			// The first row of the list holds the grand total in column 4, and it must equal the
			// sum of the per-tag counts.
			int total = Cell(fx.OnUi(() => tags.Items[0]), 4);
			Assert.Equal(total, rows.Sum(r => Cell(r, 4)));
			// All reads recorded: the header, then one line a read; the file is closed when the read completes.
			Assert.Null(fx.Get<StreamWriter>("tagReadLogFile"));
			var lines = File.ReadAllLines(Directory.GetFiles(dir).Single());
			Assert.Equal("Elapsed Time (sec), Reader #, Antenna #, EPC, RSSI (dBm)", lines[1]);
			// Under "record all", each read adds one line after the two leading lines. For
			// example, a total of 40 means a 42-line file.
			Assert.Equal(total, lines.Length - 2);
			Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}, " + slot + @", \d+, [0-9A-F]+, -\d+\.\d$", lines[2]);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void ContinuousReadWritesEachReadToTheSavedDatabase()
		{
			// What a saved database set-up leaves in the settings (DSN and table of .ci/db-setup.sh), read when the console starts.
			ConsoleFixture.Settings["OdbcDsn"] = "RfidConsole";
			ConsoleFixture.Settings["DbTableName"] = "rfid;tag_reads";
			ConsoleFixture.Settings["DbFields"] = "reader;antenna;epc;timestamp";
			ConsoleFixture.Settings["DbWritingEnabled"] = true;
			// The DBConnection is put into the form's private dbConnection field so the read
			// writes through it and the test can count through the same instance.
			var db = new DBConnection();
			fx.OnUi(() => typeof(JalraLia).GetField("dbConnection", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(fx.Form, db));
			int slot = Readers("127.0.0.1")[0];
			Set("txtReaderDwellTime", "0");
			Radio("radStdMode");
			fx.Click("btnClearTagList_Click");
			// Counts this reader's rows for the first EPC over antennas 0 to 3.
			Func<int> rowsInDb = () => Enumerable.Range(0, 4).Sum(antenna => db.CountTestRecords(slot, antenna, epcs[0]));
			db.OpenConnection();
			// The table may already hold rows from earlier runs, so only the increase is compared.
			int before = rowsInDb();
			try { Read("btnReadContinous_Click", "btnReadContinuous", "Read", stopAfter: "2"); }
			finally { ConsoleFixture.Settings.Reset(); }
			// The tag list's read counts for the first EPC must match, one database row per read.
			int reads = Rows(slot).Where(r => fx.OnUi(() => r.SubItems[2].Text) == epcs[0]).Sum(r => Cell(r, 4));
			Assert.True(reads > 0);
			db.OpenConnection();
			Assert.Equal(reads, rowsInDb() - before);
			db.CloseConnection();
		}

		[Fact]
		public void ConcurrentReadListsReadsFromBothReadersAndRecordsFirstReads()
		{
			int[] slots = Readers("127.0.0.1", "127.0.0.2");
			Set("txtReaderDwellTime", "0");
			Check("chkDispPC", false); Check("chkDispXpc1", false);
			string dir = Record(fx.Get<RadioButton>("radFirstReads"));
			fx.Click("btnClearTagList_Click");
			// stopAfter defaults to "0" here, so Read stops the concurrent read by a second click
			// after 1500 ms.
			try { Read("btnReadConcurrently_Click", "btnReadConcurrently", "Start Concurrent Read"); }
			finally { RecordingOff(); }

			Assert.All(slots, s => Assert.Equal(epcs.Length, Rows(s).Length));
			// each reader's antenna counts the tags new to it, though the other reader read them first
			Assert.All(slots, s => Assert.Equal(epcs.Length, fx.OnUi(() => int.Parse(tags.Items.Cast<ListViewItem>().Single(i => i.Text == s.ToString() && i.Name.EndsWith("Antenna Total")).SubItems[5].Text))));
			Assert.Contains("Concurrent Read Stopped.", fx.Text("txtNotifications"));
			var lines = File.ReadAllLines(Directory.GetFiles(dir).Single()).Skip(2).ToArray();
			// First reads are recorded once per tag per reader. For example, three tags on two
			// readers give six lines.
			Assert.Equal(2 * epcs.Length, lines.Length);
			// Column 1 of each line is the reader slot, and each reader contributes one line per
			// tag.
			Assert.All(slots, s => Assert.Equal(epcs.Length, lines.Count(l => l.Split(',')[1].Trim() == s.ToString())));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void OnlyWriteToFileRecordsTheFirstReadOfEachTagWithItsReader()
		{
			int[] slots = Readers("127.0.0.1", "127.0.0.2");
			Set("txtReaderDwellTime", "0");
			Check("chkDispPC", false); Check("chkDispXpc1", false); Check("chkOnlyWriteToFile", true);
			string dir = Record(fx.Get<RadioButton>("radFirstReads"));
			try { Read("btnReadConcurrently_Click", "btnReadConcurrently", "Start Concurrent Read"); }
			finally { RecordingOff(); Check("chkOnlyWriteToFile", false); }

			var lines = File.ReadAllLines(Directory.GetFiles(dir).Single()).Skip(2).ToArray();
			// Column 3 of each line holds the EPC, and each reader's set must be exactly the tag
			// file's set.
			Assert.All(slots, s => Assert.Equal(epcs.OrderBy(e => e), lines.Where(l => l.Split(',')[1].Trim() == s.ToString()).Select(l => l.Split(',')[3].Trim()).OrderBy(e => e)));
			Assert.Equal(2 * epcs.Length, lines.Length);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void ReadBeforeSelectRunsItsPostSelectsAfterTheRead()
		{
			Readers("127.0.0.1");
			RecordingOff();
			// With stopAfter "1", the read ends by itself, and the post-selects are expected to
			// start only after it stops.
			Radio("radReadB4Select");
			try { Read("btnReadContinous_Click", "btnReadContinuous", "Read", stopAfter: "1"); }
			finally { Radio("radStdMode"); }
			string notes = fx.Text("txtNotifications");
			Assert.True(notes.IndexOf("Tag Read Stopped.") < notes.IndexOf("Post-Select 1 Started"), notes);
			Assert.Contains("Post-Selects Finished.", notes);
		}

		[Fact]
		public void SelectBeforeReadRunsItsPreSelectsThenReadsUntilStopped()
		{
			Readers("127.0.0.1");
			RecordingOff();
			Radio("radSelectB4Read");
			// There is no stop time here, so the read is stopped by a click after 3 s.
			try { Read("btnReadContinous_Click", "btnReadContinuous", "Read", runMs: 3000); }
			finally { Radio("radStdMode"); }
			string notes = fx.Text("txtNotifications");
			Assert.True(notes.IndexOf("Pre-Selects Finished.") < notes.IndexOf("Tag Read Started"), notes);
			Assert.Contains("Tag Read Stopped.", notes);
			// Splitting on the phrase and skipping the first piece leaves one piece per
			// occurrence, so the pre-selects ran exactly once.
			Assert.Single(notes.Split(new[] { "Pre-Selects Starting" }, StringSplitOptions.None).Skip(1));
		}

		[Fact]
		public void ListOptionsShowPcAndXpcLiveRowsAndClear()
		{
			int slot = Readers("127.0.0.1")[0];
			Set("txtReaderDwellTime", "0");
			RecordingOff();
			// Detailed view adds rows while the read runs, so the wait below passes before the
			// read is stopped.
			Check("chkDetailedView", true); Check("chkDispPC", true); Check("chkDispXpc1", true);
			try
			{
				fx.Click("btnClearTagList_Click");
				Set("txtStopAfter", "0");
				fx.Click("btnReadContinous_Click");
				Assert.True(ConsoleFixture.WaitFor(() => Rows(slot).Length == epcs.Length), "no live rows");  // detailed view: rows while reading
				fx.Click("btnReadContinous_Click");
				Assert.True(ConsoleFixture.WaitFor(() => fx.Text("btnReadContinuous") == "Read", 20000));
				// With XPC display on, column 3 is labeled XPC1 instead of RSSI.
				Assert.Equal("XPC1", fx.OnUi(() => tags.Columns[3].Text));
				foreach (var r in Rows(slot))
				{
					string epc = fx.OnUi(() => r.SubItems[2].Text), xpc = fx.OnUi(() => r.SubItems[3].Text);
					Assert.Matches("^[0-9A-F]{2}-[0-9A-F]{2}-", epc);  // PC word before the EPC
					// The first six characters are two hex pairs and their dashes. For example,
					// "30-00-ABCD" leaves "ABCD", which must be a listed EPC.
					Assert.Contains(epc.Substring(6), epcs);
					Assert.Matches("^[0-9A-F]{2}-[0-9A-F]{2}$", xpc);
				}
			}
			finally { Check("chkDetailedView", false); Check("chkDispPC", false); Check("chkDispXpc1", false); }
			Assert.Equal("RSSI", fx.OnUi(() => tags.Columns[3].Text));
			fx.Click("btnClearTagList_Click");
			// Clearing leaves only the total row, whose column 2 reads "Total Read".
			Assert.Equal(new[] { "Total Read" }, fx.OnUi(() => tags.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToArray()));
		}

		[Fact]
		public void NegativeStopAfterIsRefusedWithTheCodesMessage()
		{
			Readers("127.0.0.1");
			fx.Click("btnClearMessageList_Click");
			Set("txtStopAfter", "-5");
			fx.Click("btnReadContinous_Click");
			// The concurrent handler is called directly with null sender and arguments. It must
			// refuse "-5" just as the continuous one does.
			fx.Call("btnReadConcurrently_Click", null, null);
			// Splitting on the message gives one more piece than it has occurrences, so exactly
			// two means each handler refused once.
			Assert.Equal(2, fx.Text("txtNotifications").Split(new[] { "The Read Stop Time must be 0 (or blank) or a positive number." }, StringSplitOptions.None).Length - 1);
			// Unchanged captions show that neither read was started.
			Assert.Equal("Read", fx.Text("btnReadContinuous"));
			Assert.Equal("Start Concurrent Read", fx.Text("btnReadConcurrently"));
			Set("txtStopAfter", "0");
		}

		[Fact]
		public void PluginTabStartsAndStopsAConcurrentReadAndShowsItsCounts()
		{
			Readers("127.0.0.1", "127.0.0.2");
			RecordingOff();
			Check("chkDispXpc1", false);
			Set("txtStopAfter", "0");
			var top = fx.Get<TabControl>("tabctlTopLevel");
			var page = fx.OnUi(() => top.TabPages["tpgSimpleReadTags"]);
			Assert.NotNull(page);
			Func<string, Control> c = name => fx.OnUi(() => page.Controls[name]);
			var start = (Button)c("btnSimpleCRead");
			// The plug-in tab is selected before its button is clicked, as a user would do.
			fx.OnUi(() => top.SelectedTab = page);
			// The handler is removed right after the click, so the assertion needs Started to be
			// raised while PerformClick runs.
			fx.Form.ConcurrentReadStateChanged += OnStarted;
			fx.OnUi(() => start.PerformClick());
			fx.Form.ConcurrentReadStateChanged -= OnStarted;
			Assert.Equal(JalraLia.ContinuousReadState.RUNNING, stateAtStarted);
			// The plug-in button and the main concurrent button must both show the read as
			// running.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text("btnReadConcurrently") == "Stop Concurrent Read" && fx.OnUi(() => start.Text) == "Stop"));
			Assert.True(ConsoleFixture.WaitFor(() => fx.OnUi(() => int.Parse(c("lblSimpleTotalCount").Text)) > 0));
			fx.OnUi(() => start.PerformClick());
			Assert.True(ConsoleFixture.WaitFor(() => fx.OnUi(() => start.Text == "Start" && start.Enabled), 20000));
			// After the read stops, the plug-in's total matches the grand total in the tag list's
			// first row.
			Assert.Equal(fx.OnUi(() => tags.Items[0].SubItems[4].Text), fx.OnUi(() => c("lblSimpleTotalCount").Text));
			Assert.Equal(epcs.Length.ToString(), fx.OnUi(() => c("lblSimpleUniqueCount").Text));
			// Returning to the first tab leaves the form as the other tests expect it.
			fx.OnUi(() => top.SelectedIndex = 0);
		}

		[Fact]
		public void EachViewShowsItsPages()
		{
			var top = fx.Get<TabControl>("tabctlTopLevel");
			Func<string, string, bool> has = (ctl, page) => fx.OnUi(() => fx.Get<TabControl>(ctl).TabPages.Contains(fx.Get<TabPage>(page)));
			// Each menu click starts from the first tab, so the tab in view never affects which
			// pages are shown.
			Action<string> view = item => fx.OnUi(() => { top.SelectedIndex = 0; fx.Get<ToolStripMenuItem>(item).PerformClick(); });
			var production = new[] { ("tabctlTopLevel", "tpgProduction"), ("tabctlCommissioning", "tpgLockDataBanks"), ("tabctlCommissioning", "tpgKillTag"),
				("tabctlCommissioning", "tpgFEC"), ("tabctlConfigurationPages", "tpgPoE"), ("tabctlRfidSetup", "tpgTempNotification"), ("tabctlConfigurationPages", "tpgUpdates") };

			view("mniProductionView");
			// The production view shows these pages and the certification page too.
			Assert.All(production, p => Assert.True(has(p.Item1, p.Item2), p.Item2));
			Assert.True(has("tabctlTopLevel", "tpgCertification"));
			view("mniCertificationView");
			Assert.True(has("tabctlTopLevel", "tpgCertification"));
			// The certification view keeps its own page but removes every production page.
			Assert.All(production, p => Assert.False(has(p.Item1, p.Item2), p.Item2));
			view("mniStandardView");
			Assert.False(has("tabctlTopLevel", "tpgCertification"));
			view("mniProductionView");
			view("mniViewStandardTabs");  // also run at start-up when the inventory application setting is on
			Assert.All(production, p => Assert.False(has(p.Item1, p.Item2), p.Item2));
			// After the standard-tabs item, the menu marks standard view as chosen and production
			// view as not chosen.
			Assert.True(fx.OnUi(() => fx.Get<ToolStripMenuItem>("mniStandardView").Checked && !fx.Get<ToolStripMenuItem>("mniProductionView").Checked));
		}
	}
}
