/*
 * Runs the console's Commission Tags and Advanced page jobs end to end. Inventory connects and
 * lists the tags, Select picks one and waits for its reads, and each test then edits text boxes,
 * clicks handlers and checks the messages box, the fields or the inventory list. All control
 * access goes through fx.OnUi. Until waits for a condition and for the active reader to go idle,
 * and reports the messages text when it times out. Tests that change a tag write the old values
 * back; the kill test calls fx.FreshTags instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AsyncRFIDReader;
using rfid_console;
using Xunit;

namespace Tests
{
	// The Commission Tags jobs on the sample tags, through the console's handlers and AsyncReader to the stand-in.
	// Each test puts back what it writes; the kill test leaves its tag killed.
	[Collection("console")]
	public class TagAccessTests
	{
		/// <summary>
		/// EPCs as the inventory list shows them: 24 hex digits, no dashes.
		/// </summary>
		const string Tag1 = "E2801160600002054C0F0C01", Tag2 = "300833B2DDD9014000000001", Magnus = "E28240310000000000005A5A", Tag4 = "AAAABBBBCCCCDDDDEEEE0004";
		readonly ConsoleFixture fx;
		public TagAccessTests(ConsoleFixture fx) { this.fx = fx; }

		/// <summary>
		/// Re-reads the active reader on every call, so a test that switches readers is still
		/// checked against the current one.
		/// </summary>
		bool Busy => fx.Get<AsyncReader[]>("readerCollection")[fx.Get<int>("activeReaderIndex")].IsBusy();
		string Messages => fx.Text("txtWriteTagsMessages");
		// Types into boxes: control, text, control, text ...
		void Set(params string[] pairs) { for (int i = 0; i < pairs.Length; i += 2) fx.OnUi(() => fx.Get<Control>(pairs[i]).Text = pairs[i + 1]); }
		/// <summary>
		/// Splits the first 24 hex digits into six 4-digit words and zeroes boxes 7 and 8. For
		/// Tag1, txtEPC1 gets "E280" and txtEPC6 gets "0C01". A shorter string makes Substring
		/// throw.
		/// </summary>
		void SetEpc(string epc) { for (int i = 0; i < 8; i++) Set("txtEPC" + (i + 1), i < 6 ? epc.Substring(4 * i, 4) : "0000"); }
		string[] Listed => fx.OnUi(() => fx.Get<ListBox>("lstTagInventory").Items.Cast<object>().Select(i => i.ToString()).ToArray());
		/// <summary>
		/// The idle check keeps the next click from reaching a reader still working through its
		/// queued jobs.
		/// </summary>
		void Until(Func<bool> done) => Assert.True(ConsoleFixture.WaitFor(() => done() && !Busy), Messages);

		// Connects to the reader at 127.0.0.1 (a click on its row), opens the Production view's Commission Tags page and
		// inventories the tags.
		void Inventory()
		{
			fx.Connect("127.0.0.1");
			fx.OnUi(() =>
			{
				// Clicks only when the item is unchecked, so repeated calls across tests leave the
				// Production view as it is.
				if (!fx.Get<ToolStripMenuItem>("mniProductionView").Checked) fx.Get<ToolStripMenuItem>("mniProductionView").PerformClick();
				fx.Get<TabControl>("tabctlTopLevel").SelectedTab = fx.Get<TabPage>("tpgCommissionTags");
				fx.Get<TabControl>("tabctlCommissioning").SelectedTab = fx.Get<TabPage>("tpgTagData");
			});
			fx.Click("btnInventoryTags_Click");
			// Tag2 is the marker that the inventory reply has reached the list.
			Until(() => Listed.Contains(Tag2));
		}

		// Selects a listed tag as a click on it does; the read chain ends with the user words.
		void Select(string item)
		{
			fx.OnUi(() => fx.Get<ListBox>("lstTagInventory").SelectedIndex = Array.IndexOf(Listed, item));
			// The last user word box or either failure message ends the wait, so failed reads
			// don't time out.
			Until(() => fx.Text("txtUM8") != "" || Messages.Contains("invalid") || Messages.Contains("attempts"));
		}

		// Ticks the given write boxes only, clicks Write Selected Fields and waits for a reply per field.
		void Write(params string[] boxes)
		{
			foreach (string c in new[] { "chkUpdateKillPwd", "chkUpdateAccessPwd", "chkUpdatePC", "chkUpdateEPC", "chkUpdateUserData" })
				fx.OnUi(() => fx.Get<CheckBox>(c).Checked = boxes.Contains(c));
			fx.Click("btnUpdateTagData_Click");
			// Each ticked box yields one "Write " line, failed or not, so the count must equal the
			// number of boxes passed.
			Until(() => Messages.Split('\n').Count(l => l.StartsWith("Write ")) == boxes.Length);
		}

		[Fact]
		public void InventoryListsEachTagWithItsTid()
		{
			Inventory();
			var tids = fx.Get<System.Collections.Generic.Dictionary<string, string>>("tagTIDs");
			// TIDs are keyed by the listed EPC and held as dashed byte strings; the dictionary is
			// read on the UI thread.
			Assert.Equal("E2-80-68-94-20-00-50-03-12-B2-C0-E4", fx.OnUi(() => tids[Tag2]));
			Assert.Contains(Magnus, Listed);
		}

		[Fact]
		public void SelectingAMagnusTagFillsItsFieldsAndReadsItsSensor()
		{
			Inventory();
			Select(Magnus);
			Until(() => Messages.Contains("Sensor Code Bytes: 160"));
			Assert.Equal(new[] { "E282", "4031", "2000", "0000", "0000", "1234" }, Enumerable.Range(1, 6).Select(i => fx.Text("txtTID" + i)));
			Assert.Equal(new[] { "00000000", "00000000", "3400", "E282", "5A5A", "00A0" }, new[] { "txtKillPassword", "txtAccessPassword", "txtEpcPC", "txtEPC1", "txtEPC6", "txtUM1" }.Select(fx.Text));
			Assert.Equal("-1", fx.Text("txtErrorsCorrected"));
			Assert.Contains("Temperature Bytes: ", Messages);
		}

		[Fact]
		public void UserDataOffsetIsHex()
		{
			Inventory();
			Set("txtUserDataOffset", "XY");
			Select(Tag2);
			Assert.Contains("User Data offset was invalid.", Messages);
			// Word 0x0A onward is past the eight user words: the stand-in refuses the read (a decimal parse of "A" would throw).
			Set("txtUserDataOffset", "A");
			Select(Tag1);
			Set("txtUserDataOffset", "");
			// The offset is cleared before the assertion so a failure does not leave it set for
			// later tests.
			Assert.Contains("Unable to read tag field User Memory after 5 attempts.", Messages);
		}

		[Fact]
		public void UserWordsAreWrittenFromTheUserDataOffset()
		{
			Inventory();
			// Hex offset 4 makes txtUM1 show user word 4 and txtUM8 show word 11.
			Set("txtUserDataOffset", "4");
			try
			{
				Select(Tag4);
				Assert.Equal("090A", fx.Text("txtUM1"));
				Set("txtUM1", "CAFE");
				Write("chkUpdateUserData");
				// Selecting another tag first forces a fresh read, because setting SelectedIndex
				// to its current value starts nothing.
				Select(Tag1);
				Select(Tag4);
				Assert.Equal(new[] { "CAFE", "0B0C", "1718" }, new[] { "txtUM1", "txtUM2", "txtUM8" }.Select(fx.Text));
				Set("txtUM1", "090A");
				Write("chkUpdateUserData");
			}
			finally { Set("txtUserDataOffset", ""); }
		}

		[Fact]
		public void WrittenFieldsAreReadBack()
		{
			Inventory();
			Select(Tag1);
			// A change in the CRC box later shows that the renamed tag was read again.
			string crc = fx.Text("txtEpcCRC");
			Set("txtKillPassword", "11112222", "txtAccessPassword", "A1B2C3D4", "txtUM1", "CAFE");
			SetEpc("E2801160600002054C0F0C02");
			Write("chkUpdateKillPwd", "chkUpdateAccessPwd", "chkUpdateEPC", "chkUpdateUserData");
			Assert.DoesNotContain("failed", Messages);
			// After the write the tag is listed under a dashed key of eight words, the last two
			// being the zeroed boxes 7 and 8.
			string key = "E2-80-11-60-60-00-02-05-4C-0F-0C-02-00-00-00-00";
			Assert.Contains(key, Listed);
			Until(() => fx.Text("txtEpcCRC") != crc);
			Select(Tag2);
			Select(key);
			Assert.Equal(new[] { "11112222", "A1B2C3D4", "0C02", "CAFE" }, new[] { "txtKillPassword", "txtAccessPassword", "txtEPC6", "txtUM1" }.Select(fx.Text));
			Set("txtKillPassword", "00000000", "txtAccessPassword", "00000000", "txtUM1", "0000");
			SetEpc(Tag1);
			Write("chkUpdateKillPwd", "chkUpdateAccessPwd", "chkUpdateEPC", "chkUpdateUserData");
			Assert.DoesNotContain("failed", Messages);
		}

		[Fact]
		public void ALockedEpcRefusesAWriteWithoutTheAccessPassword()
		{
			Inventory();
			Select(Tag2);
			// Authenticates with the given password, applies the chosen EPC lock index, requires
			// that the last message is success, then clears the password box.
			Action<string, int> locks = (password, epcLock) =>
			{
				Set("txtAuthenticatingAccessPassword", password);
				fx.OnUi(() => fx.Get<ComboBox>("cbxEpcLock").SelectedIndex = epcLock);
				fx.Click("btnUpdateTagLocks_Click");
				Until(() => Messages.Contains("Lock tag data "));
				Assert.EndsWith("Lock tag data succeeded." + Environment.NewLine, Messages);
				Set("txtAuthenticatingAccessPassword", "");
			};
			locks("12345678", 1);
			SetEpc(Tag2);
			Write("chkUpdateEPC");
			// With the EPC locked and no access password given, the write must fail with error
			// code 4.
			Assert.Contains("Write EPC Data failed. Error Code: 4", Messages);
			locks("12345678", 2);
			// Puts the lock combo back to index 0 for later tests.
			fx.OnUi(() => fx.Get<ComboBox>("cbxEpcLock").SelectedIndex = 0);
		}

		[Fact]
		public void AKilledTagNoLongerAnswers()
		{
			Inventory();
			Select(Tag4);
			fx.Answer = DialogResult.None;     // the kill password prompt is answered here
			try
			{
				// The handler waits on modal password prompts, so it runs off the test thread
				// while the loop below answers them: blank, non-hex, then a valid password.
				Task kill = Task.Run(() => fx.Click("btnKillTag_Click"));
				foreach (string password in new[] { "", "XYZ", "87654321" })
					Assert.True(ConsoleFixture.WaitFor(() => fx.OnUi(() =>
					{
						// Takes the shown prompt not yet answered; setting DialogResult closes a
						// modal form and lets the handler go on.
						var prompt = Application.OpenForms.OfType<DialogRequestPassword>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None);
						if (prompt == null) return false;
						prompt.txtPassword.Text = password;
						prompt.DialogResult = DialogResult.OK;
						return true;
					})));
				Assert.True(kill.Wait(15000));
			}
			finally { fx.Answer = DialogResult.OK; }
			Until(() => Messages.Contains("Kill Tag succeeded."));
			Assert.Contains("The Kill Password cannot be blank.", Messages);
			Assert.Contains("The Kill Password must be from 1 to 8 hex digits [0-9A-F].", Messages);
			fx.Click("btnInventoryTags_Click");
			Until(() => Listed.Contains(Tag2));
			Assert.DoesNotContain(Tag4, Listed);
			// The tag stays killed, so the fixture resets the tag set.
			fx.FreshTags();
		}

		[Fact]
		public void FecWordsAreComputedAndAReadWithErrorsIsCorrected()
		{
			Inventory();
			Select(Tag1);
			Set("txtFEC_01", "3014", "txtFEC_02", "256B", "txtFEC_03", "9C00", "txtFEC_04", "DEAD", "txtFEC_05", "B000", "txtFEC_06", "0000");
			// Encoding fills txtFEC_11 to txtFEC_16 from the six data words.
			fx.Click("btnEncodeEPC_Click");
			string word = string.Concat(Enumerable.Range(1, 6).Select(i => fx.Text("txtFEC_1" + i)));
			Assert.Equal("3014256B9C00DEADB1532ECA", word);
			SetEpc(word);
			Write("chkUpdateEPC");
			// Later reads get simulated bit errors; the count is reset to 0 right after the read.
			fx.OnUi(() => fx.Get<NumericUpDown>("nudSimulatedErrorCount").Value = 3);
			Select(Tag2);
			Select("30-14-25-6B-9C-00-DE-AD-B1-53-2E-CA-00-00-00-00");
			fx.OnUi(() => fx.Get<NumericUpDown>("nudSimulatedErrorCount").Value = 0);
			// The boxes show the read with the simulated errors (those that fall in the 96 bits); the decoder corrects them
			// all and gives back the written word.
			byte[] read = Enumerable.Range(0, 12).Select(i => Convert.ToByte(fx.Text("txtEPC" + (i / 2 + 1)).Substring(i % 2 * 2, 2), 16)).ToArray();
			// Counts the bits that differ from the written word: the set bits of each XOR, summed
			// over the twelve bytes.
			int errors = read.Select((b, i) => Convert.ToString(b ^ Convert.ToByte(word.Substring(2 * i, 2), 16), 2).Count(c => c == '1')).Sum();
			Assert.Equal(errors.ToString(), fx.Text("txtErrorsCorrected"));
			byte[] decoded, symbols; int corrected;
			// Decoding the erroneous bytes independently must give back the written word.
			new FEC_BCH(96, 4, 68).decode(read, out decoded, out corrected, out symbols);
			Assert.Equal(word, BitConverter.ToString(decoded).Replace("-", ""));
			SetEpc(Tag1);
			Write("chkUpdateEPC");
		}

		[Fact]
		public void AccessDataStreamAndClipboardWords()
		{
			Inventory();
			fx.OnUi(() => fx.Get<TabControl>("tabctlTopLevel").SelectedTab = fx.Get<TabPage>("tabAdvanced"));
			fx.OnUi(() => fx.Get<ComboBox>("cbxAccessDataBank").SelectedIndex = 3);
			Set("txtAccessDataStart", "1", "txtDataLength", "2");
			fx.Click("btnReadAccessData_Click");
			// Bank index 3, start word 1, length 2; the stream ends with a completion line.
			Until(() => fx.Text("txtAccessDataStream").Contains("Completed with error code 0000"));
			// Two words read back as four dashed bytes under Tag2.
			Assert.Contains("EPC: " + Tag2 + Environment.NewLine + "  Data: 22-22-33-33", fx.Text("txtAccessDataStream"));
			fx.OnUi(() => fx.Get<TabControl>("tabctlTopLevel").SelectedTab = fx.Get<TabPage>("tpgCommissionTags"));
			// Word i is 0x1000 × i in four hex digits: "1000" for box 1, "8000" for box 8.
			for (int i = 1; i <= 8; i++) Set("txtEPC" + i, (0x1000 * i).ToString("X4"));
			fx.Click("copyToolStripMenuItem_Click");
			// Copy joins all eight EPC words with no separators.
			Assert.Equal("10002000300040005000600070008000", fx.OnUi(() => Clipboard.GetText()));
			fx.OnUi(() => Clipboard.SetText("3400-0001-0002-0003-0004-0005-0006-0007-0008"));
			// The paste fills the user boxes from the dash-separated groups after the first, so
			// txtUM1 gets "0001" and txtUM8 gets "0008".
			fx.Click("pasteUserDataToolStripMenuItem_Click");
			Assert.Equal(new[] { "0001", "0008" }, new[] { "txtUM1", "txtUM8" }.Select(fx.Text));
		}
	}
}
