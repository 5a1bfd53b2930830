using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AsyncRFIDReader;
using Xunit;

namespace Tests
{
	// The Network page's Sets on reader 127.0.0.1, each read back from the stand-in into its fields.
	[Collection("console")]
	public class NetworkSettingsTests
	{
		readonly ConsoleFixture fx;
		public NetworkSettingsTests(ConsoleFixture fx) { this.fx = fx; }

		// Connects to the reader at ip (a click on its row) unless it is the selected one; waits for its settings.
		public static void Connect(ConsoleFixture fx, string ip)
		{
			var list = fx.Get<ListView>("lstSensors");
			Func<int> row = () => fx.OnUi(() => list.Items.Cast<ListViewItem>().ToList().FindIndex(i => i.SubItems[1].Text == ip && !i.Text.StartsWith("**")));
			Assert.True(ConsoleFixture.WaitFor(() => row() >= 0, 20000), ip + " not listed");
			if (fx.OnUi(() => list.SelectedItems.Count == 0 || list.SelectedItems[0].Index != row())) fx.SelectReader(row());
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text("txtIPv4Address") == ip && Idle(fx), 30000), fx.Text("messageResult"));
		}

		// The active reader runs no command and has none queued (looked at twice: IsBusy is false between two queued commands).
		public static bool Idle(ConsoleFixture fx)
		{
			var r = fx.Get<AsyncReader[]>("readerCollection")[fx.Get<int>("activeReaderIndex")];
			var queue = (ConcurrentQueue<Task>)typeof(AsyncReader).GetField("tasks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(r);
			Func<bool> idle = () => !r.IsBusy() && queue.IsEmpty;
			if (!idle()) return false;
			Thread.Sleep(50);
			return idle();
		}

		// Types into the boxes, clicks the handler, then waits until the reader is idle and cond holds.
		public static void Run(ConsoleFixture fx, string handler, Func<bool> cond, params (string box, string text)[] boxes)
		{
			foreach (var b in boxes) fx.OnUi(() => fx.Get<Control>(b.box).Text = b.text);
			fx.Click(handler);
			Assert.True(ConsoleFixture.WaitFor(() => Idle(fx) && cond()), fx.Text("messageResult") + fx.Text("txtEngineeringMessages"));
		}

		string Msg => fx.Text("messageResult");

		[Fact]
		public void Ipv4SettingsAreSetAndReadBack()
		{
			Connect(fx, "127.0.0.1");
			Run(fx, "btnSetIpv4Info_Click", () => Msg.Contains("Setting IPv4 info failed."), ("txtNetmask", "255.0.0.x"));
			Run(fx, "btnSetIpv4Info_Click", () => fx.Text("txtSensorPort") == "5000" && Msg.Contains("Set I Pv4 Settings succeeded"),
				("txtNetmask", "255.255.0.0"), ("txtGateway", "127.0.0.254"), ("txtDNSServer", "127.0.0.53"), ("txtSensorPort", "5000"));
			Assert.Equal(new[] { "127.0.0.1", "255.255.0.0", "127.0.0.254", "127.0.0.53" }, new[] { "txtIPv4Address", "txtNetmask", "txtGateway", "txtDNSServer" }.Select(fx.Text));
			Func<string, bool> radio = name => fx.OnUi(() => fx.Get<RadioButton>(name).Checked);
			foreach (var (mode, other) in new[] { ("radAutomaticIP", "radStaticIP"), ("radStaticIP", "radAutomaticIP") })
			{
				// the other mode is clicked right after the Set: what shows next is the reader's answer
				fx.OnUi(() => { fx.Get<RadioButton>(mode).Checked = true; fx.Click("btnSetIpv4Info_Click"); fx.Get<RadioButton>(other).Checked = true; });
				Assert.True(ConsoleFixture.WaitFor(() => Idle(fx) && fx.Text("txtSensorPort") == "5000" && radio(mode)), Msg);
			}
		}

		[Fact]
		public void HeartbeatSntpAndLocatorAreSetAndReadBack()
		{
			Connect(fx, "127.0.0.1");
			Run(fx, "btnSetHeartbeatInfo_Click", () => Msg.Contains("The heartbeat port number must be between 1024 and 65535."), ("txtHBPortNumber", "80"));
			Run(fx, "btnSetHeartbeatInfo_Click", () => fx.Text("txtHeartbeatCount") != "" && int.Parse(fx.Text("txtHeartbeatCount")) >= 500,
				("txtHBIP", "127.0.0.1"), ("txtHBPortNumber", "3988"), ("txtHBInterval", "1"), ("txtHeartbeatCount", "500"));
			Assert.Equal(new[] { "127.0.0.1", "3988", "1" }, new[] { "txtHBIP", "txtHBPortNumber", "txtHBInterval" }.Select(fx.Text));

			var sntp = fx.Get<CheckBox>("chkSntpEnabled");
			var server = fx.Get<TextBox>("txtSntpServer");
			fx.OnUi(() => { sntp.Checked = true; server.Text = " 127.0.0.9 "; fx.Click("btnSetSntpInfo_Click"); sntp.Checked = false; server.Text = ""; });
			Assert.True(ConsoleFixture.WaitFor(() => Idle(fx) && Msg.Contains("Set Sntp Settings succeeded") && fx.Text("txtSntpServer") == "127.0.0.9"), Msg);
			Assert.True(fx.OnUi(() => sntp.Checked));

			string state = fx.Text("txtLocatorSignalStatus");
			Run(fx, "btnToggleLocatorSignal_Click", () => fx.Text("txtLocatorSignalStatus") != state);
			Run(fx, "btnToggleLocatorSignal_Click", () => fx.Text("txtLocatorSignalStatus") == state);
			Assert.Equal(state == "On" ? "Turn Locator Off" : "Turn Locator On", fx.Text("btnToggleLocatorSignal"));
		}
	}
}
