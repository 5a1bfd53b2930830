/*
 * Exercises the GPS, IMU and AutoSens pages through the shared fixture. The GPS and IMU tests set
 * a refresh rate and check boxes and send them to the reader. They then set the form to other
 * values and call Reread, so only the reader's reply can bring back what was set, and a last Set
 * restores rate 1 and the other boxes. The AutoSens test sets program, connection, startup state
 * and clock. It then starts a read and uses the module temperature to tell reading from stopped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Tests.ReaderSetupTests;

namespace Tests
{
	// GPS and IMU on reader 127.0.0.2 (the model whose pages show them), AutoSens on 127.0.0.1 (the model that shows
	// its stop): each Set, then the values the stand-in returns shown; what a test sets is put back.
	[Collection("console")]
	public class GpsImuAutoSensTests
	{
		readonly ConsoleFixture fx;
		public GpsImuAutoSensTests(ConsoleFixture fx) { this.fx = fx; }

		string Msg => fx.Text("messageResult");
		string Eng => fx.Text("txtEngineeringMessages");
		bool Checked(string box) => fx.OnUi(() => fx.Get<CheckBox>(box).Checked);
		// Ticks (true) or clears the boxes and sets the refresh rate.
		void Set(string rate, decimal value, params (string box, bool on)[] boxes) =>
			fx.OnUi(() => { foreach (var b in boxes) fx.Get<CheckBox>(b.box).Checked = b.on; fx.Get<NumericUpDown>(rate).Value = value; });
		decimal Value(string nud) => fx.OnUi(() => fx.Get<NumericUpDown>(nud).Value);

		[Fact]
		public void GpsFixIsReadAndItsConfigurationSetAndReadBack()
		{
			fx.Connect("127.0.0.2");
			// txtLatitude is emptied before the click, so the wait only passes on a fresh fix.
			fx.Run("btnGetGPSInfo_Click", () => fx.Text("txtLatitude").StartsWith("47.37"), ("txtLatitude", ""));
			Assert.StartsWith("8.54", fx.Text("txtLongitude"));
			// The fix is shown both in the box and on the label.
			Assert.Equal(fx.Text("txtLatitude"), fx.OnUi(() => fx.Get<Label>("lblGPSLatitude").Text));

			Set("nudGPSRefreshRate", 5, ("chkLocation", false), ("chkRdrTime", true), ("chkGPSData", true));
			fx.Run("btnSetGPSConfig_Click", () => Msg.Contains("Set G P S Configuration succeeded") && fx.OnUi(() => fx.Get<Button>("btnSetGPSConfig").Enabled));
			Set("nudGPSRefreshRate", 1, ("chkLocation", true), ("chkRdrTime", false), ("chkGPSData", false));
			// The form now holds rate 1 and the opposite boxes, so rate 5 here can only come from
			// the reader.
			Reread(fx, () => Value("nudGPSRefreshRate") == 5);
			// chkElevation is never set by the test, yet it reads back ticked.
			Assert.Equal(new[] { false, true, true, true }, new[] { "chkLocation", "chkRdrTime", "chkGPSData", "chkElevation" }.Select(Checked));
			Set("nudGPSRefreshRate", 1, ("chkLocation", true), ("chkRdrTime", false), ("chkGPSData", false));
			fx.Run("btnSetGPSConfig_Click", () => fx.OnUi(() => fx.Get<Button>("btnSetGPSConfig").Enabled));
		}

		[Fact]
		public void ImuValuesAreReadAndItsConfigurationSetAndReadBack()
		{
			fx.Connect("127.0.0.2");
			fx.Run("btnGetIMUInfo_Click", () => fx.Text("txtAccelerometerZ") != "", ("txtAccelerometerZ", ""));
			// The invariant culture lets the dot-decimal text parse under any machine locale.
			Assert.InRange(double.Parse(fx.Text("txtAccelerometerZ"), CultureInfo.InvariantCulture), 0.95, 1.05);
			Assert.InRange(double.Parse(fx.Text("txtThermometer"), CultureInfo.InvariantCulture), 25, 45);
			Assert.False(fx.OnUi(() => fx.Get<Label>("lblIMUFailure").Visible));

			Set("nudImuRefreshRate", 3, ("chkMagnetometer", false), ("chkIMUReaderTime", true), ("chkImuDataStream", true));
			fx.Run("btnSetIMUConfig_Click", () => Msg.Contains("Set I M U Configuration succeeded") && fx.OnUi(() => fx.Get<Button>("btnSetIMUConfig").Enabled));
			Set("nudImuRefreshRate", 1, ("chkMagnetometer", true), ("chkIMUReaderTime", false), ("chkImuDataStream", false));
			// The form was set to 1, so rate 3 can only come back from the reader.
			Reread(fx, () => Value("nudImuRefreshRate") == 3);
			Assert.Equal(new[] { false, true, true, true }, new[] { "chkMagnetometer", "chkIMUReaderTime", "chkImuDataStream", "chkGyroscope" }.Select(Checked));
			Set("nudImuRefreshRate", 1, ("chkMagnetometer", true), ("chkIMUReaderTime", false), ("chkImuDataStream", false));
			fx.Run("btnSetIMUConfig_Click", () => fx.OnUi(() => fx.Get<Button>("btnSetIMUConfig").Enabled));
		}

		[Fact]
		public void AutoSensProgramStartupConnectionAndClockAreSetAndReadBackThenItStartsAndStops()
		{
			fx.Connect("127.0.0.1");
			fx.OnUi(() => fx.Get<TextBox>("txtEngineeringMessages").Clear());
			// The program is typed on one line without a final semicolon. It is shown back as one
			// statement per line, each ended by ';'.
			fx.Run("btnSetAutoSensProgram_Click", () => fx.Text("txtAutoSensProgram").Replace("\r", "") == "INVENTORY 5;\nWAIT 10;\n",
				("txtAutoSensProgram", "INVENTORY 5;WAIT 10"));
			// the program as shown, set again, reads back the same
			fx.Run("btnSetAutoSensProgram_Click", () => Eng.Split('\n').Count(l => l.StartsWith("AutoSens Program => ")) == 2);
			Assert.Equal("INVENTORY 5;\nWAIT 10;\n", fx.Text("txtAutoSensProgram").Replace("\r", ""));
			// The wait looks for the connection string in the engineering log.
			fx.Run("btnSetConnectionInfo_Click", () => Eng.Contains("Connection string: 127.0.0.9:4001"), ("txtConnectionIPAddress", "127.0.0.9"), ("txtConnInfoPortNumber", "4001"));
			fx.OnUi(() => fx.Get<CheckBox>("chkAutoSensStartupState").Checked = true);
			fx.Run("btnSetAutoSensStartupState_Click", () => Eng.Contains("Set Auto Sens Startup State succeeded"));
			fx.OnUi(() => { fx.Get<CheckBox>("chkAutoSensStartupState").Checked = false; fx.Get<TextBox>("txtConnectionIPAddress").Text = ""; });
			Reread(fx, () => Checked("chkAutoSensStartupState") && fx.Text("txtConnectionIPAddress") == "127.0.0.9");
			Assert.Equal("4001", fx.Text("txtConnInfoPortNumber"));
			fx.OnUi(() => { fx.Get<CheckBox>("chkAutoSensStartupState").Checked = false; fx.Get<TextBox>("txtEngineeringMessages").Clear(); });
			// The startup state goes back to off.
			fx.Run("btnSetAutoSensStartupState_Click", () => Eng.Contains("Set Auto Sens Startup State succeeded"));

			// The label is cleared so the wait sees the text that the Set fills in.
			fx.OnUi(() => fx.Get<Label>("lblCurrentDateTime").Text = "");
			fx.Run("btnSetDateTime_Click", () => fx.OnUi(() => fx.Get<Label>("lblCurrentDateTime").Text) != "");
			// The label carries a 'Current Setting: ' prefix, which is stripped before parsing.
			DateTime shown = DateTime.Parse(fx.OnUi(() => fx.Get<Label>("lblCurrentDateTime").Text).Replace("Current Setting: ", ""), CultureInfo.InvariantCulture);
			// The shown time may lag the test clock by up to 10 s or lead it by up to 1 s.
			Assert.InRange((DateTime.Now - shown).TotalSeconds, -1, 10);

			// The stand-in's module runs 6 °C warmer while its RF is on (reading).
			var tags = fx.Get<ListView>("lstTagDisplay");
			// Reads count as shown once the tag list has a row whose name ends in 'Antenna Total'.
			Func<bool> read = () => fx.OnUi(() => tags.Items.Cast<ListViewItem>().Any(i => i.Name.EndsWith("Antenna Total")));
			fx.Click("btnClearTagList_Click");
			fx.Click("btnStartAutoSens_Click");
			try
			{
				Assert.True(ConsoleFixture.WaitFor(() => Temperature() > 35), "the reader does not read");
				Assert.True(ConsoleFixture.WaitFor(read), "no reads shown");
			}
			finally { fx.Click("btnStopAutomode_Click"); }
			Assert.Contains("Tag Read Stopping ...", fx.Text("txtNotifications"));
			// The temperature falls below 34 only after the stop, so a reader that is still
			// reading fails here.
			Assert.True(ConsoleFixture.WaitFor(() => Temperature() < 34), "the reader goes on reading");
		}

		/// <summary>
		/// Empties the label, waits for the fixture to be idle, runs the check until the label
		/// fills, and parses the value with the invariant culture.
		/// </summary>
		double Temperature()
		{
			fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text = "");
			ConsoleFixture.WaitFor(() => fx.Idle());
			fx.Run("btnCheckTemperature_Click", () => fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text) != "");
			return double.Parse(fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text), CultureInfo.InvariantCulture);
		}
	}
}
