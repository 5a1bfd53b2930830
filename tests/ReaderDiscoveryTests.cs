/*
 * Checks how the console lists readers. Heartbeats fill the lstSensors rows, and clicking a row
 * connects and fills the settings. Manual entries are saved to the SavedReaders setting, reloaded
 * and removed. Each row's Tag holds the JalraLiaProperties the helpers read, and columns 1, 2 and
 * 3 hold the address, model name and heartbeat count. AddReader answers the input prompt from a
 * second thread.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AsyncRFIDReader;
using rfid_console;
using Xunit;

namespace Tests
{
	[Collection("console")]
	public class ReaderDiscoveryTests
	{
		readonly ConsoleFixture fx;
		readonly ListView list;
		public ReaderDiscoveryTests(ConsoleFixture fx) { this.fx = fx; list = fx.Get<ListView>("lstSensors"); }

		// The row of a reader found by its heartbeat (manual entries are named "** ... **")
		int Row(string ip, string name = null) => fx.OnUi(() => list.Items.Cast<ListViewItem>().ToList()
			.FindIndex(i => i.SubItems[1].Text == ip && (name == null ? !i.Text.StartsWith("**") : i.Text == name)));
		JalraLiaProperties Props(int row) => fx.OnUi(() => (JalraLiaProperties)list.Items[row].Tag);
		string Cell(int row, int col) => fx.OnUi(() => list.Items[row].SubItems[col].Text);

		[Fact]
		public void HeartbeatsListBothReadersWithRisingCounts()
		{
			// Row returns -1 until a heartbeat has listed the reader.
			Assert.True(ConsoleFixture.WaitFor(() => Row("127.0.0.1") >= 0 && Row("127.0.0.2") >= 0), "readers not listed");
			int row = Row("127.0.0.2");
			int count = int.Parse(Cell(row, 3));
			// The count must rise past its first reading.
			Assert.True(ConsoleFixture.WaitFor(() => int.Parse(Cell(row, 3)) > count), "heartbeat count does not rise");
			Assert.Equal(Props(row).GetModelName(), Cell(row, 2));
		}

		[Fact]
		public void ClickingAReaderConnectsAndReadsItsSettingsBack()
		{
			Assert.True(ConsoleFixture.WaitFor(() => Row("127.0.0.1") >= 0));
			int row = Row("127.0.0.1");
			fx.SelectReader(row);
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text("lblSerialNumber") != "" && fx.Text("txtNetmask") != ""), fx.Text("messageResult"));
			Assert.Equal(Props(row).FindItem("ReaderName"), fx.Text("txtReaderName"));
			Assert.Equal("127.0.0.1", fx.Text("txtIPv4Address"));
			// The connected reader is the readerCollection entry at activeReaderIndex. Its type
			// and build must match the row's heartbeat values.
			var reader = fx.Get<AsyncReader[]>("readerCollection")[fx.Get<int>("activeReaderIndex")];
			Assert.Equal(Props(row).GetModelName(), reader.readerType);
			Assert.Equal(Props(row).FindItem("ReaderVersion"), reader.buildNumber);
			Assert.True(ConsoleFixture.WaitFor(() => fx.Get<bool[]>("connectedAntennasG").Any(c => c)), "no antenna reported connected");
		}

		[Fact]
		public void ManuallyAddedReaderIsSavedAndReloadedAndABadAddressRefused()
		{
			AddReader("127.0.0.x");
			Assert.Contains("The IP Address is not valid.", fx.Text("messageResult"));

			AddReader("127.0.0.3");
			// A manual entry is named with its address between '**' marks.
			Assert.True(Row("127.0.0.3", "** 127.0.0.3 **") >= 0);
			Assert.Contains("\"IPAddress\":\"127.0.0.3\"", (string)ConsoleFixture.Settings["SavedReaders"]);

			fx.Click("btnClearReaderList_Click");
			// Clearing the list drops the row; LoadReaderListManualEntries rebuilds it from the
			// saved setting, marked Manual = Yes.
			fx.Call("LoadReaderListManualEntries");
			int row = Row("127.0.0.3", "** 127.0.0.3 **");
			Assert.Equal("Yes", Props(row).FindItem("Manual"));

			fx.OnUi(() => list.Items[row].Selected = true);
			fx.Click("mniRemoveReader_Click");
			// Removing the row also removes the reader from the saved setting.
			Assert.DoesNotContain("127.0.0.3", (string)ConsoleFixture.Settings["SavedReaders"]);
		}

		// Right-click menu "Add Reader...", the address typed into its prompt.
		void AddReader(string ip)
		{
			// Answer is set to None so the prompt is left for the thread below; it goes back to OK
			// in the finally.
			fx.Answer = DialogResult.None;
			new Thread(() =>
			{
				// The thread waits for the prompt to open, because the click below is still
				// running while the prompt is shown.
				ConsoleFixture.WaitFor(() => fx.OnUi(() => Application.OpenForms.OfType<DialogRequestInput>().Any()));
				fx.OnUi(() =>
				{
					var dlg = Application.OpenForms.OfType<DialogRequestInput>().First();
					dlg.txtValue.Text = ip;
					dlg.DialogResult = DialogResult.OK;
				});
			}).Start();
			try { fx.Click("mniAddReader_Click"); }
			finally { fx.Answer = DialogResult.OK; }
		}
	}
}
