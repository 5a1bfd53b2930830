using System;
using System.Linq;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	// The reader set-up jobs on reader 127.0.0.1 (Wi-Fi on 127.0.0.2, the model that shows it): each Set, then the
	// values the stand-in returns shown. Tests that change the reader's settings put back its defaults.
	[Collection("console")]
	public class ReaderSetupTests
	{
		readonly ConsoleFixture fx;
		public ReaderSetupTests(ConsoleFixture fx) { this.fx = fx; }

		string Msg => fx.Text("messageResult");
		string Eng => fx.Text("txtEngineeringMessages");
		void Index(string combo, int i) => fx.OnUi(() => fx.Get<ComboBox>(combo).SelectedIndex = i);
		int Index(string combo) => fx.OnUi(() => fx.Get<ComboBox>(combo).SelectedIndex);
		bool Checked(string box) => fx.OnUi(() => fx.Get<CheckBox>(box).Checked);
		/// <summary>
		/// Each box is set in its own UI call.
		/// </summary>
		void Check(bool on, params string[] boxes) { foreach (string b in boxes) fx.OnUi(() => fx.Get<CheckBox>(b).Checked = on); }
		/// <summary>
		/// Clicks a handler that answers with a dialog and checks the text of the last dialog
		/// shown.
		/// </summary>
		void Dialog(string handler, string text) { fx.Click(handler); Assert.Contains(text, fx.LastDialog); }
		// Clears the messages, types into the boxes, clicks and waits for the message.
		void Do(string handler, string message, params (string box, string text)[] boxes)
		{
			// Both boxes are emptied first, so a message from an earlier step cannot end the wait.
			fx.OnUi(() => { fx.Get<TextBox>("txtEngineeringMessages").Clear(); fx.Get<TextBox>("messageResult").Clear(); });
			fx.Run(handler, () => (Msg + Eng).Contains(message), boxes);
		}

		// What a click on the selected reader does (once the reader has answered what went before): the form is cleared
		// and the reader's settings are read again (the error count comes last).
		public static void Reread(ConsoleFixture fx, Func<bool> shown)
		{
			// Idle must hold at two checks 200 ms apart, so a short lull between replies is not
			// taken for the end.
			ConsoleFixture.WaitFor(() => { bool idle = fx.Idle(); System.Threading.Thread.Sleep(200); return idle && fx.Idle(); });
			fx.Call("ReadSensorSetup");
			// Waits for idle, a filled error count and the test's own check; on timeout the result
			// text becomes the failure message.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && fx.Text("txtErrorCount") != "" && shown()), fx.Text("messageResult"));
		}
		void Reread(Func<bool> shown) => Reread(fx, shown);

		void ResetDefaults() => Do("btnResetToDefaultConfig_Click", "Reset To Default Configuration succeeded");

		[Fact]
		public void AntennaSequenceWithDwellAndGapIsSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// 40 is under the 50 ms floor and is refused.
			Do("btnUpdateAntennaSequence_Click", "The read time must be a number >= 50 ms.", ("txtAntennaDwellTime", "40"));
			// Index 1 of numOfAntInSeq shows 2 antennas, and the sequence is antenna index 2, then
			// 0.
			Index("numOfAntInSeq", 1); Index("cbxSeq1", 2); Index("cbxSeq2", 0);
			Do("btnUpdateAntennaSequence_Click", "Set Antenna Read Sequence succeeded", ("txtAntennaDwellTime", "300"));
			// The same click also sets the read gap times.
			Assert.Contains("Set Read Gap Times succeeded", Msg);
			Reread(() => fx.Text("txtAntennaDwellTime") == "300" && fx.Text("numOfAntInSeq") == "2");
			Assert.Equal(new[] { 2, 0 }, new[] { "cbxSeq1", "cbxSeq2" }.Select(Index));
			ResetDefaults();
		}

		[Fact]
		public void Gen2ParametersAndSearchModeAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			string[] combos = { "cbxAlgorithm", "cbxStartQ", "cbxMinQ", "cbxMaxQ", "cbxLinkFreq", "cbxTarget", "cbxAction", "cbxTruncate", "cbxGen2Session", "cbxQTarget", "cbxSel", "cbxDR", "cbxM", "cbxTRext" };
			int[] set = { 1, 4, 2, 10, 3, 1, 2, 1, 2, 2, 3, 0, 1, 1 };
			for (int i = 0; i < combos.Length; i++) Index(combos[i], set[i]);
			// Min Q index 11 is above Max Q index 10 and is refused with a dialog.
			Index("cbxMinQ", 11);
			Dialog("btnSetGen2Params_Click", "Max Q must be larger than Min Q");
			Index("cbxMinQ", 2);
			// The wait checks Q target and the search mode reply; all fourteen combos must then
			// read back as set.
			fx.Run("btnSetGen2Params_Click", () => Index("cbxQTarget") == 2 && Msg.Contains("Set Search Mode succeeded"));
			Assert.Equal(set, combos.Select(Index));
			ResetDefaults();
		}

		[Fact]
		public void LinkModesSensitiveFastAndExpressoAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// Index 2 sends Expresso parameters, which need a valid tag population and a dwell
			// time over 100 ms.
			Index("cbxLinkParameters", 2);
			fx.OnUi(() => fx.Get<TextBox>("txtTagPop").Text = "0");
			Dialog("btnSetLinkParameters_Click", "Invalid value for the estimated tag population.");
			fx.OnUi(() => { fx.Get<TextBox>("txtTagPop").Text = "300"; fx.Get<TextBox>("txtAntennaDwellTime").Text = "50"; });
			Dialog("btnSetLinkParameters_Click", "Value must be greater than 100 milliseconds");
			Do("btnSetLinkParameters_Click", "Set Expresso Mode Parameters succeeded", ("txtAntennaDwellTime", "200"));
			Index("cbxLinkParameters", 0);
			// The form is at index 0, so index 2 and a population of 300 must come from the
			// reader.
			Reread(() => Index("cbxLinkParameters") == 2 && fx.Text("txtTagPop") == "300");
			Index("cbxLinkParameters", 1);
			Do("btnSetLinkParameters_Click", "Set Rf Mode succeeded");
			Index("cbxLinkParameters", 0);
			Reread(() => Index("cbxLinkParameters") == 1);
			// Index 0 is sent as the last Set.
			Index("cbxLinkParameters", 0);
			Do("btnSetLinkParameters_Click", "Set Rf Mode succeeded");
		}

		[Fact]
		public void GpiosAnd24VAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// Outputs 1 and 3 are on, and 2 and 4 are off.
			Check(true, "chkGPO1", "chkGPO3"); Check(false, "chkGPO2", "chkGPO4");
			Do("btnUpdateGPOs_Click", "Set G P O State succeeded");
			Check(true, "chk24VState", "chkActivateOnStartup");
			fx.Run("btnUpdate24V_Click", () => Checked("chk24VState"));
			// Everything is cleared, so the re-read must tick outputs 1 and 3, 24 V and
			// activate-on-startup again.
			Check(false, "chkGPO1", "chkGPO3", "chk24VState", "chkActivateOnStartup");
			Reread(() => Checked("chkGPO3") && Checked("chkActivateOnStartup"));
			Assert.Equal(new[] { true, false, true, false, true }, new[] { "chkGPO1", "chkGPO2", "chkGPO3", "chkGPO4", "chk24VState" }.Select(Checked));
			ResetDefaults();
		}

		[Fact]
		public void PoeSwitchesPseReadingsAndTemperatureAlertsAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// Production view is clicked only when it is not already checked.
			fx.OnUi(() => { if (!fx.Get<ToolStripMenuItem>("mniProductionView").Checked) fx.Get<ToolStripMenuItem>("mniProductionView").PerformClick(); });
			// Each update reads all the switches back, so each group is ticked just before its update.
			Check(true, "chkNC2", "chkNC3", "chkNC4"); Check(false, "chkNC1");
			Do("btnUpdateNCSetup_Click", "Set Nc Switches succeeded");
			Check(true, "chkNO2"); Check(false, "chkNO1", "chkNO3", "chkNO4");
			Do("btnUpdateNOSetup_Click", "Set No Switches succeeded");
			Check(true, "chkPSE2", "chkPSE3", "chkPSE4"); Check(false, "chkPSE1");
			Do("btnUpdatePseSetup_Click", "Set Pse Switches succeeded");
			// The check marks are cleared before the Get. The wait then needs a PSE current and
			// chkPSE4 out of the indeterminate state.
			fx.Call("ClearPOECheckMarks");
			fx.Run("btnGetPOESetup_Click", () => fx.Text("txtPSE_I1") != "" && fx.OnUi(() => fx.Get<CheckBox>("chkPSE4").CheckState) != CheckState.Indeterminate);
			Assert.Equal(new[] { false, true, false, true, false, false, true }, new[] { "chkNC1", "chkNC2", "chkNO1", "chkNO2", "chkNO3", "chkPSE1", "chkPSE4" }.Select(Checked));
			// port 1 switched off reads nothing; port 4 reads like the others
			Assert.Equal(new[] { "0.000", "0.0", "48.0" }, new[] { "txtPSE_I1", "txtPSE_V1", "txtPSE_V4" }.Select(fx.Text));
			Assert.InRange(double.Parse(fx.Text("txtPSE_I4")), 0.11, 0.13);

			string[] boxes = { "txtNotificationInterval", "txtAlertInterval", "txtWarningThreshold", "txtAlertThreshold" };
			// A non-number in any of the four boxes is refused with a dialog.
			fx.OnUi(() => fx.Get<TextBox>("txtWarningThreshold").Text = "warm");
			Dialog("btnUpdateTempAlerts_Click", "One of the Temperature Notification settings was not a valid number.");
			fx.Run("btnUpdateTempAlerts_Click", () => fx.Text("txtWarningThreshold") == "50.50",
				("txtNotificationInterval", "30"), ("txtAlertInterval", "5"), ("txtWarningThreshold", "50.5"), ("txtAlertThreshold", "70"));
			// The thresholds read back with two decimals (50.5 as 50.50, 70 as 70.00), and the
			// intervals read back as typed.
			Assert.Equal(new[] { "30", "5", "50.50", "70.00" }, boxes.Select(fx.Text));
			ResetDefaults();
		}

		[Fact]
		public void NameTypeAndConfigurationAreSetSavedRestoredAndReset()
		{
			fx.Connect("127.0.0.1");
			var list = fx.Get<ListView>("lstSensors");
			// The selected row's properties come from heartbeats, so the name and type checks wait
			// up to 5 s.
			Func<JalraLiaProperties> props = () => fx.OnUi(() => (JalraLiaProperties)list.SelectedItems[0].Tag);
			Func<string, bool> named = name => ConsoleFixture.WaitFor(() => props().FindItem("ReaderName") == name, 5000);

			// A name of a single space counts as empty.
			Do("btnSetReaderName_Click", "The reader name cannot be empty.", ("txtReaderName", " "));
			Do("btnSetReaderName_Click", "Set Reader Name succeeded", ("txtReaderName", "Dock door 7"));
			Assert.True(named("Dock door 7"), "the heartbeat does not carry the new name");
			Do("btnSaveCurrentConfiguration_Click", "Save Current Configuration succeeded");
			Index("cbxReaderType", 4);
			Do("btnSetReaderType_Click", "Set Reader Type succeeded");
			// Reader type index 4 shows up in the heartbeat as a type ending in SP13350.
			Assert.True(ConsoleFixture.WaitFor(() => props().FindItem("ReaderType").EndsWith("SP13350"), 5000));
			Do("btnSetReaderName_Click", "Set Reader Name succeeded", ("txtReaderName", "Changed"));
			Do("btnRestoreSavedConfig_Click", "Restore Saved Configuration succeeded");
			// Restore brings back the saved name and the model SE24370, undoing the type and name
			// changes.
			Assert.True(named("Dock door 7") && ConsoleFixture.WaitFor(() => props().GetModelName() == "SE24370", 5000));
			ResetDefaults();
			// The defaults name the reader Reader 1, and saving again leaves the saved
			// configuration at the defaults.
			Assert.True(named("Reader 1"));
			Do("btnSaveCurrentConfiguration_Click", "Save Current Configuration succeeded");

			// The count box is emptied first, so the wait needs a fresh reply.
			fx.Run("btnGetReaderConfig_Click", () => fx.Text("txtCfgNumAntennas") == "4", ("txtCfgNumAntennas", ""));
			Assert.Equal(new[] { "1", "4", "4", "Yes" }, new[] { "txtCfgNumEthernetPorts", "txtCfgNumGPIs", "txtCfgNumGPOs", "txtHasDCInput" }.Select(fx.Text));
		}

		[Fact]
		public void WiFiIsSetOrClearedOnTheModelThatShowsIt()
		{
			fx.Connect("127.0.0.2");
			Assert.True(fx.OnUi(() => fx.Get<GroupBox>("gbxConfigureWiFi").Visible));
			// A password without an access point is refused.
			Do("btnConnectWiFi_Click", "The access point cannot be empty when a password is entered.", ("txtSSID", ""), ("txtPassword", "secret"));
			// 64 characters is one over the 63 allowed.
			Do("btnConnectWiFi_Click", "The access point name cannot be longer than 63 characters.", ("txtSSID", new string('a', 64)));
			Do("btnConnectWiFi_Click", "Set Wi Fi Configuration succeeded", ("txtSSID", "Warehouse"));
			// The wait cursor is off once the Set is done.
			Assert.False(fx.OnUi(() => Application.UseWaitCursor));
			// An empty access point and password clear the Wi-Fi settings.
			Do("btnConnectWiFi_Click", "Set Wi Fi Configuration succeeded", ("txtSSID", ""), ("txtPassword", ""));
			Assert.Contains("Clearing the current WiFi Settings", Msg);
		}
	}
}
