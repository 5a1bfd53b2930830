/*
 * Runs the console's Advanced and Certification commands and its hopping-table file load and save
 * against the stood-in readers, through the shared ConsoleFixture. Most checks use fx.Run, which
 * types into boxes, calls a form handler on the UI thread, and polls until the reader is idle and
 * a message, label or box shows the expected text. Boxes keep their text between runs, so a run
 * sets only what it changes, and invalid input is tried before valid input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	// The Advanced tab (past its warning) and the Certification page's radio tests on reader 127.0.0.1.
	[Collection("console")]
	public class EngineeringTests
	{
		readonly ConsoleFixture fx;
		public EngineeringTests(ConsoleFixture fx) { this.fx = fx; fx.Connect("127.0.0.1"); Clear(); }

		string Eng => fx.Text("txtEngineeringMessages");
		string Label(string name) => fx.OnUi(() => fx.Get<Label>(name).Text);
		void Index(string combo, int i) => fx.OnUi(() => fx.Get<ComboBox>(combo).SelectedIndex = i);
		void Clear() => fx.OnUi(() => fx.Get<TextBox>("txtEngineeringMessages").Clear());
		void Page(string page) => fx.OnUi(() => fx.Get<TabControl>("tabctlTopLevel").SelectedTab = fx.Get<TabPage>(page));
		void View(string item) => fx.OnUi(() => fx.Get<ToolStripMenuItem>(item).PerformClick());

		[Fact]
		public void AdvancedTabWarnsThenModuleCommandsAnswer()
		{
			// With the flag cleared, selecting the tab shows the warning again; the fixture's
			// timer answers it OK, after which the flag must be set.
			typeof(JalraLia).GetField("advancedTabOkForSession", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(fx.Form, false);
			Page("tabAdvanced");
			Assert.True(ConsoleFixture.WaitFor(() => fx.Get<bool>("advancedTabOkForSession")), "no warning accepted");
			Assert.Contains("Advanced Features", fx.LastDialog);

			fx.Run("btnReadMtiRegister_Click", () => Eng.Contains("Improperly formatted command code. Please enter a hex byte"), ("txtMtiCommandCode", "zz"));
			// Items are dash-separated hex bytes counted from 0, so "zz" in "10-zz" is item #1.
			fx.Run("btnReadMtiRegister_Click", () => Eng.Contains("Item #1 was not a valid hex byte. Please enter a hex byte"), ("txtMtiCommandCode", "66"), ("txtItemIndex", "10-zz"));
			fx.Run("btnReadMtiRegister_Click", () => Label("lblMtiRegisterContents").StartsWith("66-04"), ("txtItemIndex", "10-20-AB-CD"));
			// The expected contents include AB-CD, sent with the 66 command just before, so this
			// run depends on that one.
			fx.Run("btnReadMtiRegister_Click", () => Label("lblMtiRegisterContents") == "67-02-10-20-00-67-00-AB-CD-00-00", ("txtMtiCommandCode", "67"), ("txtItemIndex", "10-20"));

			// Index 0 is refused the same way as no selection.
			Index("cbxSubsystemID", 0);
			fx.Run("btnGetFirmwareInfo_Click", () => Eng.Contains("Please select a subsystem for your info request."));
			// Cleared so that the same message can only come from this run.
			Clear(); Index("cbxSubsystemID", -1);
			fx.Run("btnGetFirmwareInfo_Click", () => Eng.Contains("Please select a subsystem for your info request."), ("txtSubcommandID", "05"));
			Index("cbxSubsystemID", 2);
			fx.Run("btnGetFirmwareInfo_Click", () => Label("lblFirmwareStateInfo") == "02-05-00-41-50-50", ("txtSubcommandID", "05"));

			// The combo is moved to 0 after the Set, so the last check shows that the Get put the
			// reader's rate back into it.
			Index("cbxNewBaudRate", 2);
			fx.Run("btnSetBaudRate_Click", () => Eng.Contains("Set Baud Rate succeeded"));
			Index("cbxNewBaudRate", 0);
			fx.Run("btnGetBaudRate_Click", () => Eng.Contains("Baud Rate: 460800"));
			Assert.Equal(2, fx.OnUi(() => fx.Get<ComboBox>("cbxNewBaudRate").SelectedIndex));

			fx.Run("btnGetMemoryContents_Click", () => Eng.Contains("Bad Address"), ("txtStartAddress", "0xZZ"));
			// Emptied first; the read at 0x1F00 fills it with 16 dash-separated values.
			fx.Run("btnGetMemoryContents_Click", () => fx.Text("txtMemoryContents").Split('-').Length == 16, ("txtStartAddress", "0x1F00"), ("txtMemoryContents", ""));
			fx.Run("btnGetProfileTime_Click", () => fx.Text("txtProfileTime") != "", ("txtProfileTime", ""));
		}

		[Fact]
		public void RegistersAndHttpTest()
		{
			fx.Run("btnWrite5980Register_Click", () => Eng.Contains("Improperly formatted value. Please enter a hex value"), ("txt5980Register", "1C"), ("txt5980ValueToWrite", "G"));
			fx.Run("btnWrite5980Register_Click", () => Eng.Contains("Write5980 Register succeeded"), ("txt5980ValueToWrite", "A5"));
			fx.Run("btnRead5980Register_Click", () => Label("lbl5980ValueRead") == "A5");
			// Only an idle reader is awaited, since the condition is always true.
			fx.Run("btnReprogram23880_Click", () => true);
			fx.Run("btnWriteEthChipRegister_Click", () => Eng.Contains("Improperly formatted data mask. Please enter a hex value"),
				("txtEthChipRegister", "12"), ("txtEthChipWriteValue", "FF"), ("txtEthChipWriteMask", "x"));
			fx.Run("btnWriteEthChipRegister_Click", () => Eng.Contains("Write Ethernet Register succeeded"), ("txtEthChipWriteMask", "0F"));
			// Written as FF under the mask 0F, the register reads back as F.
			fx.Run("btnReadEthChipRegister_Click", () => Label("lblEthRegReadValue") == "F");

			// Covers every message since the constructor cleared the box.
			Assert.DoesNotContain("failed", Eng);

			// The request goes to the reader selected in the list (here with the keyboard, which connects nothing)
			var list = fx.Get<ListView>("lstSensors");
			var reader2 = fx.OnUi(() => list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "127.0.0.2" && !i.Text.StartsWith("**")));
			// Setting Selected in code bypasses listSensors_MouseClick, the fixture's way to
			// connect, so the connection stays with 127.0.0.1.
			fx.OnUi(() => { list.SelectedItems.Clear(); reader2.Selected = true; });
			fx.Run("btnSendHttpMessage_Click", () => fx.Text("txtHttpResponse").Contains("HTTP/1.1 200 OK"), ("txtHttpRequest", "GET /status HTTP/1.1"), ("txtHttpResponse", ""));
			var props = fx.OnUi(() => (JalraLiaProperties)reader2.Tag);
			// The response must carry the row's name and version properties followed by APP.
			Assert.Contains(props.FindItem("ReaderName") + " " + props.FindItem("ReaderVersion") + " APP", fx.Text("txtHttpResponse"));
		}

		[Fact]
		public void CertificationPageTestsTheRadio()
		{
			// The Certification view must be on for its page to be used; the standard view is
			// restored at the end.
			View("mniCertificationView");
			Page("tpgCertification");
			fx.Run("btnSetRandomDataPulseTime_Click", () => Eng.Contains("Pulse on time is not a valid number. (Value must be between 0 and 65535.)"), ("txtRandPulseOnTime", "70000"));
			fx.Run("btnSetRandomDataPulseTime_Click", () => Eng.Contains("Command 0x84 succeeded"), ("txtRandPulseOnTime", "1000"), ("txtRandPulseOffTime", "2000"));
			// The read-back pulse times land in the MTI label, which starts with 85.
			fx.Run("btnGetRandomDataPulseTime_Click", () => Label("lblMtiRegisterContents").StartsWith("85-"));
			fx.Run("btnTransmitRandomData_Click", () => Eng.Contains("The duration you specified is not a valid number: 'x'"), ("txtXmitRandomDataDuration", "x"));
			fx.Run("btnTransmitRandomData_Click", () => Eng.Contains("Command 0x8B succeeded"), ("txtXmitRandomDataDuration", "5000"));
			fx.Run("btnStopModulation_Click", () => Eng.Contains("Modulation stopped."));

			fx.Run("btnSetTestFrequency_Click", () => Eng.Contains("The frequency that you specified is not a valid number: '9x'"), ("txtFrequencyToSet", "9x"));
			fx.Run("btnSetTestFrequency_Click", () => Eng.Contains("Set Test Frequency succeeded"), ("txtFrequencyToSet", "915250"));
			// Returning to the region mode logs a second "Set Test Frequency succeeded", so two
			// lines must start with it.
			fx.Run("btnSetToRegionOpMode_Click", () => Eng.Split('\n').Count(l => l.StartsWith("Set Test Frequency succeeded")) == 2);

			fx.OnUi(() => { fx.Get<NumericUpDown>("nudPortNum").Value = 1; fx.Get<NumericUpDown>("nudPowerLevel").Value = 27.5m; });
			fx.Run("btnSetPortTestConfiguration_Click", () => Eng.Contains("Command 0x80 succeeded"));
			// Turning CW on disables its button, and turning it off enables the button again.
			fx.Run("btnTurnCWOn_Click", () => Eng.Contains("CW Setting is On") && !fx.OnUi(() => fx.Get<Button>("btnTurnCWOn").Enabled));
			fx.Run("btnTurnCWOff_Click", () => Eng.Contains("CW Setting is Off") && fx.OnUi(() => fx.Get<Button>("btnTurnCWOn").Enabled));

			Index("cbxPortLossAntennaNumber", 1);
			// Emptied so the wait ends only with a new value, which must lie between 18 and 19.
			fx.Run("btnGetReturnLoss_Click", () => fx.Text("txtPortReturnLoss") != "", ("txtPortReturnLoss", ""));
			Assert.InRange(double.Parse(fx.Text("txtPortReturnLoss")), 18, 19);

			// the mode read back after the Set replaces what the box shows
			fx.OnUi(() => { Index("cbxAfecMode", 2); fx.Click("btnSetEpicMode_Click"); Index("cbxAfecMode", 0); });
			// The box was set to 0 in the same UI call as the click, before any reply could be
			// handled, so the wait needs index 2 again.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && Eng.Contains("Set Afec Mode succeeded") && fx.OnUi(() => fx.Get<ComboBox>("cbxAfecMode").SelectedIndex) == 2), Eng);
			// Without this, the earlier "CW Setting is On" and "Off" lines would satisfy the
			// toggle checks.
			Clear();
			fx.Run("btnCwOnOff_Click", () => Eng.Contains("CW Setting is On"));
			fx.Run("btnCwOnOff_Click", () => Eng.Contains("CW Setting is Off"));
			Assert.DoesNotContain("failed", Eng);
			Assert.DoesNotContain("exception", Eng);
			View("mniStandardView");
		}

		// The table group is for the M5E module: the forced reader (slot 0) is taken as one.
		[Fact]
		public void HoppingTableLoadsFromAndSavesToAFile()
		{
			string load = Path.GetTempFileName(), save = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			string[] freqs = { "902750", "915250", "927250" };
			File.WriteAllLines(load, freqs);
			// The forced address fills reader slot 0 until the finally block empties the boxes
			// again.
			fx.OnUi(() => { fx.Get<TextBox>("txtForcedIPAddress").Text = "127.0.0.2"; fx.Get<TextBox>("txtForcedPortNumber").Text = "5000"; });
			try
			{
				FileDialog(load, "btnUpdateFrequencyTable_Click");
				// The loaded frequencies are sent to the reader, and their count shows as 3.
				Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && Eng.Contains("Set Test Frequency succeeded") && fx.Text("txtNumFreqs") == "3"), Eng);
				Assert.Equal(freqs, fx.OnUi(() => fx.Get<ListBox>("lstHoppingFrequencies").Items.Cast<object>().Select(o => o.ToString()).ToArray()));
				FileDialog(save, "mniSaveToFile_Click");
				Assert.Equal(freqs, File.ReadAllLines(save));
			}
			finally { fx.OnUi(() => { fx.Get<TextBox>("txtForcedIPAddress").Text = ""; fx.Get<TextBox>("txtForcedPortNumber").Text = ""; }); }
			File.Delete(load); File.Delete(save);
		}

		// Types the file name into the console's open or save dialog and clicks its Open/Save button.
		void FileDialog(string file, string handler)
		{
			// None keeps the fixture's timer from closing the file dialog before its button is
			// clicked.
			fx.Answer = DialogResult.None;
			Func<Form> dialog = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.GetType().Name == "DialogForm");
			new Thread(() =>
			{
				// This runs off the UI thread, because fx.Click below blocks until the handler
				// returns, which happens only once the dialog closes.
				ConsoleFixture.WaitFor(() => fx.OnUi(() => dialog() != null));
				fx.OnUi(() =>
				{
					var all = Controls(dialog()).ToList();
					// The editable ComboBox of exactly that type takes the file name, and derived
					// combo boxes are skipped.
					all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = file;
					all.OfType<Button>().First(b => b.Text.Contains("Open") || b.Text.Contains("Save")).PerformClick();
				});
			}).Start();
			// Answer goes back to OK even if the handler throws.
			try { fx.Click(handler); } finally { fx.Answer = DialogResult.OK; }
		}

		/// <summary>
		/// Every descendant of c, each one listed before its own children.
		/// </summary>
		static System.Collections.Generic.IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
	}
}
