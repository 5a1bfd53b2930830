/*
 * Tests the RFID set-up and reader settings handlers against the reader at 127.0.0.1. Each test
 * fills controls, calls a click handler through fx.Run with a condition to wait for, and passes
 * control/text pairs where given. It then asserts on what the form shows afterward. Msg and Eng
 * read the two message boxes most conditions look for, and Clear empties them so text from earlier
 * steps can't satisfy a check.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	// The RFID Setup and Reader Settings jobs on reader 127.0.0.1: each Set, then the value the stand-in returns shown.
	[Collection("console")]
	public class RfSettingsTests
	{
		readonly ConsoleFixture fx;
		/// <summary>
		/// xUnit builds a new instance for each test, so the reader is selected again before every
		/// test.
		/// </summary>
		public RfSettingsTests(ConsoleFixture fx) { this.fx = fx; fx.Connect("127.0.0.1"); }

		string Msg => fx.Text("messageResult");
		string Eng => fx.Text("txtEngineeringMessages");
		/// <summary>
		/// The first overload sets a combo box's selected index and the second reads it, both on
		/// the UI thread.
		/// </summary>
		void Index(string combo, int i) => fx.OnUi(() => fx.Get<ComboBox>(combo).SelectedIndex = i);
		int Index(string combo) => fx.OnUi(() => fx.Get<ComboBox>(combo).SelectedIndex);
		void Clear() => fx.OnUi(() => { fx.Get<TextBox>("txtEngineeringMessages").Clear(); fx.Get<TextBox>("messageResult").Clear(); });

		[Fact]
		public void PowerPerAntennaIsSetAndReadBack()
		{
			decimal[] power = { 20.5m, 21m, 22m, 23.5m };
			string[] nuds = { "nudReadPower1", "nudReadPower2", "nudReadPower3", "nudReadPower4" };
			fx.OnUi(() => { for (int i = 0; i < 4; i++) fx.Get<NumericUpDown>(nuds[i]).Value = power[i]; });
			// The wait also requires the fourth power to read 23.5, so the boxes show the values
			// the reader returns and not just the success message.
			fx.Run("btnUpdatePowerSettings_Click", () => Msg.Contains("Set Antenna Power Settings succeeded") && fx.OnUi(() => fx.Get<NumericUpDown>("nudReadPower4").Value) == 23.5m);
			Assert.Equal(power, nuds.Select(n => fx.OnUi(() => fx.Get<NumericUpDown>(n).Value)));
			fx.OnUi(() => { foreach (string n in nuds) fx.Get<NumericUpDown>(n).Value = 27; });
			// Puts every antenna back to 27 for later tests.
			fx.Run("btnUpdatePowerSettings_Click", () => fx.OnUi(() => fx.Get<NumericUpDown>("nudReadPower4").Value) == 27);
		}

		[Fact]
		public void InventoryFilterIsSetReadBackAndCleared()
		{
			Index("cbxFilterMaskBank", 1);
			// A mask length of "x" is not a number, so the handler reports an exception and
			// nothing is set.
			fx.Run("btnApplyInventoryFilter_Click", () => Eng.Contains("Set Inventory Filter exception: "), ("txtFilterMaskLength", "x"));
			fx.Run("btnApplyInventoryFilter_Click", () => Eng.Contains("Set Inventory Filter succeeded") && fx.Text("txtFilterMask2") == "33",
				("txtFilterStartAddress", "32"), ("txtFilterMaskLength", "24"), ("txtFilterMask1", "3008"), ("txtFilterMask2", "33"));
			// Only two mask words were given, so the third box stays empty after the read-back.
			Assert.Equal(new[] { "32", "24", "3008", "" }, new[] { "txtFilterStartAddress", "txtFilterMaskLength", "txtFilterMask1", "txtFilterMask3" }.Select(fx.Text));
			Assert.Equal(1, Index("cbxFilterMaskBank"));
			// Bank index 0 makes the same button clear the filter.
			Index("cbxFilterMaskBank", 0);
			fx.Run("btnApplyInventoryFilter_Click", () => Eng.Contains("Clear Inventory Filter succeeded"));
		}

		[Fact]
		public void PreselectsHopTimeDrmAndSjcAreSetAndReadBack()
		{
			Clear();
			// what shows after the Set is what the reader answers: the boxes are changed back right after the click
			fx.OnUi(() => { Index("cbxInventoryMode", 4); Index("cbxNumberOfPreselects", 3); fx.Click("btnSetSelectParameters_Click"); Index("cbxInventoryMode", 0); });
			// The index returns to 4 only if the form shows what the reader answered after it was
			// reset to 0.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && Eng.Contains("Set Select Parameters succeeded") && Index("cbxInventoryMode") == 4), Eng);
			Assert.Equal(3, Index("cbxNumberOfPreselects"));
			// Puts inventory mode and preselects back to 0 for later tests.
			Index("cbxInventoryMode", 0); Index("cbxNumberOfPreselects", 0);
			fx.Run("btnSetSelectParameters_Click", () => Index("cbxInventoryMode") == 0);

			Index("cbxFreqHopTime", 3);
			// The message reports the hop time read back after each Set.
			fx.Run("btnSetHopTime_Click", () => Eng.Contains("Setting Frequency Hop Time succeeded") && Eng.Contains("Frequency Hop Time: 400"));
			Index("cbxFreqHopTime", 2);
			fx.Run("btnSetHopTime_Click", () => Eng.Contains("Frequency Hop Time: 200") && Index("cbxFreqHopTime") == 2);

			fx.Run("btnToggleDRM_Click", () => fx.Text("lblDrmState") != "" && Eng.Contains("Set DRM State succeeded"));
			string drm = fx.Text("lblDrmState");
			fx.Run("btnToggleDRM_Click", () => fx.Text("lblDrmState") != drm);
			// The button offers the opposite of the state shown.
			Assert.Equal(drm == "DRM Is On" ? "Turn DRM On" : "Turn DRM Off", fx.Text("btnToggleDRM"));
			// selecting a reader shows its own DRM state: on for 127.0.0.2, off for this one
			fx.Connect("127.0.0.2");
			fx.Run("btnToggleDRM_Click", () => fx.Text("lblDrmState") == "DRM Is On");
			fx.Connect("127.0.0.1");
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text("lblDrmState") == "DRM Is Off"), fx.Text("lblDrmState"));
			fx.Connect("127.0.0.2");
			fx.Run("btnToggleDRM_Click", () => fx.Text("lblDrmState") == "DRM Is Off");
			fx.Connect("127.0.0.1");

			var step = fx.Get<NumericUpDown>("nudSJC_CoarseStepSize");
			// Same pattern as the preselects: the step is reset to 0 right after the click, so 6
			// can only come from the reader's answer.
			fx.OnUi(() => { Index("cbxSJC_Active", 0); Index("cbxSJC_RSSI_Reporting", 1); step.Value = 6; fx.Click("btnSetSjcParameters_Click"); step.Value = 0; });
			Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && Eng.Contains("Set SJC Parameters succeeded") && fx.OnUi(() => step.Value) == 6), Eng);
			Assert.Equal(new[] { 0, 1 }, new[] { Index("cbxSJC_Active"), Index("cbxSJC_RSSI_Reporting") });
		}

		[Fact]
		public void RegionIsSetAndGotIncludingACustomRegion()
		{
			Clear();
			// FindStringExact gives the index of the region name, or -1 if the name is not in the
			// list.
			Func<string, int> at = name => fx.OnUi(() => fx.Get<ComboBox>("cbxRegionCode").FindStringExact(name));
			Index("cbxRegionCode", at("Europe"));
			fx.Run("btnSetRegionCode_Click", () => Eng.Contains("Region: Europe"));
			Index("cbxRegionCode", at("Indonesia"));
			fx.Run("btnSetRegionCode_Click", () => Eng.Contains("Region: Indonesia"));
			// Clearing the selection means only the Get can bring Indonesia back.
			Index("cbxRegionCode", -1);
			fx.Run("btnGetRegionCode_Click", () => Index("cbxRegionCode") == at("Indonesia"));
			Index("cbxRegionCode", at("North America"));
			fx.Run("btnSetRegionCode_Click", () => Eng.Contains("Region: North America"));
			// Clear ran first, so any "failed" would come from this sequence of calls.
			Assert.DoesNotContain("failed", Eng);
		}

		[Fact]
		public void BootloaderPortErrorsAndTemperatureAreShown()
		{
			// 70000 is outside 0 to 65535, so a dialog is shown. LastDialog may be null before any
			// dialog appears, hence the ?? "".
			fx.Run("btnSetBLPortNumber_Click", () => (fx.LastDialog ?? "").Contains("Please input an integer between 0 to 65535 only."), ("txtBLPortNumber", "70000"));
			fx.Run("btnSetBLPortNumber_Click", () => Msg.Contains("Set Bootloader Port Number succeeded"), ("txtBLPortNumber", "3990"));
			// The box is emptied first, so 3990 must come from the Get.
			fx.Run("btnGetBLPortNumber_Click", () => fx.Text("txtBLPortNumber") == "3990", ("txtBLPortNumber", ""));
			Assert.Equal("V2.5", fx.OnUi(() => fx.Get<Label>("lblBLVersionNumber").Text));
			// Puts the port back to 3986.
			fx.Run("btnSetBLPortNumber_Click", () => Msg.Contains("succeeded"), ("txtBLPortNumber", "3986"));

			fx.OnUi(() => fx.Get<TextBox>("txtErrorCount").Text = "");
			fx.Run("btnShowErrors_Click", () => fx.Text("txtErrorCount") != "");
			fx.Run("btnClearErrorList_Click", () => Msg.Contains("Clear Notifications succeeded"));
			// After the clear, the log is empty and the count reads 0.
			fx.Run("btnShowErrors_Click", () => Msg.Contains("No errors logged.") && fx.Text("txtErrorCount") == "0");

			fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text = "");
			fx.Run("btnCheckTemperature_Click", () => fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text) != "");
			// The temperature shown must parse as a number between 25 and 45.
			Assert.InRange(double.Parse(fx.OnUi(() => fx.Get<Label>("lblModuleTemp").Text)), 25, 45);
		}

		[Fact]
		public void RebootIsConfirmedAndSent()
		{
			Clear();
			// Cancel answers the confirmation, so nothing is sent. The finally block restores OK
			// for the confirmed reboot below.
			fx.Answer = DialogResult.Cancel;
			try { fx.Click("btnReboot_Click"); } finally { fx.Answer = DialogResult.OK; }
			Assert.DoesNotContain("Reboot", Msg);
			fx.Run("btnReboot_Click", () => Msg.Contains("Reboot succeeded"));
			Assert.Contains("Are you sure you want to reboot the device?", fx.LastDialog);
		}
	}
}
