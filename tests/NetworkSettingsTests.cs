using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	// The Network page's Sets on reader 127.0.0.1, each read back from the stand-in into its fields.
	[Collection("console")]
	public class NetworkSettingsTests
	{
		readonly ConsoleFixture fx;
		public NetworkSettingsTests(ConsoleFixture fx) { this.fx = fx; }

		string Msg => fx.Text("messageResult");

		[Fact]
		public void Ipv4SettingsAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// 255.0.0.x is not a valid netmask and yields the failure message.
			fx.Run("btnSetIpv4Info_Click", () => Msg.Contains("Setting IPv4 info failed."), ("txtNetmask", "255.0.0.x"));
			fx.Run("btnSetIpv4Info_Click", () => fx.Text("txtSensorPort") == "5000" && Msg.Contains("Set I Pv4 Settings succeeded"),
				("txtNetmask", "255.255.0.0"), ("txtGateway", "127.0.0.254"), ("txtDNSServer", "127.0.0.53"), ("txtSensorPort", "5000"));
			// The IPv4 address itself stays as connected and reads back unchanged.
			Assert.Equal(new[] { "127.0.0.1", "255.255.0.0", "127.0.0.254", "127.0.0.53" }, new[] { "txtIPv4Address", "txtNetmask", "txtGateway", "txtDNSServer" }.Select(fx.Text));
			Func<string, bool> radio = name => fx.OnUi(() => fx.Get<RadioButton>(name).Checked);
			foreach (var (mode, other) in new[] { ("radAutomaticIP", "radStaticIP"), ("radStaticIP", "radAutomaticIP") })
			{
				// the other mode is clicked right after the Set: what shows next is the reader's answer
				fx.OnUi(() => { fx.Get<RadioButton>(mode).Checked = true; fx.Click("btnSetIpv4Info_Click"); fx.Get<RadioButton>(other).Checked = true; });
				Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && fx.Text("txtSensorPort") == "5000" && radio(mode)), Msg);
			}
		}

		[Fact]
		public void HeartbeatSntpAndLocatorAreSetAndReadBack()
		{
			fx.Connect("127.0.0.1");
			// Port 80 is below the allowed range and is refused.
			fx.Run("btnSetHeartbeatInfo_Click", () => Msg.Contains("The heartbeat port number must be between 1024 and 65535."), ("txtHBPortNumber", "80"));
			fx.Run("btnSetHeartbeatInfo_Click", () => fx.Text("txtHeartbeatCount") != "" && int.Parse(fx.Text("txtHeartbeatCount")) >= 500,
				("txtHBIP", "127.0.0.1"), ("txtHBPortNumber", "3988"), ("txtHBInterval", "1"), ("txtHeartbeatCount", "500"));
			Assert.Equal(new[] { "127.0.0.1", "3988", "1" }, new[] { "txtHBIP", "txtHBPortNumber", "txtHBInterval" }.Select(fx.Text));

			var sntp = fx.Get<CheckBox>("chkSntpEnabled");
			var server = fx.Get<TextBox>("txtSntpServer");
			// The server is typed with spaces around it, and the form is cleared in the same UI
			// call.
			fx.OnUi(() => { sntp.Checked = true; server.Text = " 127.0.0.9 "; fx.Click("btnSetSntpInfo_Click"); sntp.Checked = false; server.Text = ""; });
			// The server reads back trimmed, as 127.0.0.9.
			Assert.True(ConsoleFixture.WaitFor(() => fx.Idle() && Msg.Contains("Set Sntp Settings succeeded") && fx.Text("txtSntpServer") == "127.0.0.9"), Msg);
			Assert.True(fx.OnUi(() => sntp.Checked));

			string state = fx.Text("txtLocatorSignalStatus");
			// Two toggles bring the locator back to its starting state, whichever state that was,
			// and the button then offers the opposite.
			fx.Run("btnToggleLocatorSignal_Click", () => fx.Text("txtLocatorSignalStatus") != state);
			fx.Run("btnToggleLocatorSignal_Click", () => fx.Text("txtLocatorSignalStatus") == state);
			Assert.Equal(state == "On" ? "Turn Locator Off" : "Turn Locator On", fx.Text("btnToggleLocatorSignal"));
		}
	}
}
