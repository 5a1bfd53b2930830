using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using rfid_console;
using Xunit;

namespace Tests
{
	// The EPIC jobs on reader 127.0.0.1. The EPIC page's password gate stays in force, so its jobs are run through
	// their handlers; the customer-key checks (the reader's and the console codec's) refuse every key.
	[Collection("console")]
	public class EpicTests : IDisposable
	{
		readonly ConsoleFixture fx;
		/// <summary>
		/// A fresh GUID in the name gives each test instance its own file to write and delete.
		/// </summary>
		readonly string key = Path.Combine(Path.GetTempPath(), "rfid-test-key-" + Guid.NewGuid().ToString("N") + ".dat");
		public EpicTests(ConsoleFixture fx)
		{
			this.fx = fx;
			File.WriteAllText(key, "Customer SU123456\nCodec SC0001\n");
			fx.Connect("127.0.0.1");
			fx.OnUi(() => fx.Get<TextBox>("messageResult").Clear());
		}
		public void Dispose() => File.Delete(key);

		string Msg => fx.Text("messageResult");
		string Label(string name) => fx.OnUi(() => fx.Get<Label>(name).Text);

		[Fact]
		public void TheEpicPageRefusesATypedPassword()
		{
			var pages = fx.Get<TabControl>("tabctlConfigurationPages");
			fx.Answer = DialogResult.None;     // the password prompt is answered here
			try
			{
				// The tab change runs on a pool task because the modal prompt blocks the UI call
				// until it closes. The wait below fills the prompt and closes it, and the task
				// must then finish within 15 s.
				Task open = Task.Run(() => fx.OnUi(() => pages.SelectedTab = fx.Get<TabPage>("tpgEPIC")));
				Assert.True(ConsoleFixture.WaitFor(() => fx.OnUi(() =>
				{
					// Only a visible prompt that has no result yet is taken, so a prompt that is
					// already answered and closing is not filled a second time.
					var prompt = Application.OpenForms.OfType<DialogRequestPassword>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None);
					if (prompt == null) return false;
					prompt.txtPassword.Text = "letmein";
					prompt.DialogResult = DialogResult.OK;
					return true;
				})));
				Assert.True(open.Wait(15000));
			}
			finally { fx.Answer = DialogResult.OK; }
			// The typed password is refused: the selection stays on the first page and the saved
			// EPIC password stays empty.
			Assert.Equal(0, fx.OnUi(() => pages.SelectedIndex));
			Assert.Equal("", (string)ConsoleFixture.Settings["EPICPassword"]);
		}

		[Fact]
		public void TheReadTagsEpicPageFollowsItsSetUpBox()
		{
			var pages = fx.Get<TabControl>("tabctlEpicMultiSelect");
			var epic = fx.Get<TabPage>("tbEPIC");
			foreach (bool on in new[] { true, false, true })
			{
				fx.OnUi(() => fx.Get<CheckBox>("cbEPICEnabled").Checked = on);
				// The EPIC tab is removed from the multi-select pages and added back as the box
				// flips, and the EPICPowered setting follows. The true, false, true order checks
				// both removing and re-adding.
				Assert.Equal(on ? 1 : 0, fx.OnUi(() => pages.TabPages.Cast<TabPage>().Count(p => p == epic)));
				Assert.Equal(on, (bool)ConsoleFixture.Settings["EPICPowered"]);
			}
		}

		[Fact]
		public void AKeyFileUploadIsRefusedByTheReaderAndEpicIsToggledInTheReader()
		{
			fx.Run("btnUploadCustomerKeyToReader_Click", () => Msg.Contains("A non-blank customer key file name must be provided."), ("txtCustomerKey", ""));
			fx.Run("btnUploadCustomerKeyToReader_Click", () => Msg.Contains("The customer key file specified does not exist."), ("txtCustomerKey", key + ".none"));
			// A 513-character file is refused as too large; it is deleted before the real key is
			// uploaded.
			File.WriteAllText(key + ".big", new string('K', 513));
			fx.Run("btnUploadCustomerKeyToReader_Click", () => Msg.Contains("Invalid customer key file: too large."), ("txtCustomerKey", key + ".big"));
			File.Delete(key + ".big");
			// The status label is cleared so the wait below sees what the refused upload writes,
			// not an older text.
			fx.OnUi(() => fx.Get<Label>("lblCustomerKeyStatus").Text = "");
			fx.Run("btnUploadCustomerKeyToReader_Click", () => Msg.Contains("Set Customer Key failed") && Label("lblCustomerKeyStatus") == "Customer Key Not Loaded", ("txtCustomerKey", key));

			string state = Label("lblEpicActiveState");
			fx.OnUi(() => fx.Get<ComboBox>("cbxAfecMode").SelectedIndex = 2);
			// AFEC mode index 2 is chosen before the toggle. The wait looks for any change from
			// the state saved above rather than for a fixed text.
			fx.Run("btnToggleEpicActiveState_Click", () => Label("lblEpicActiveState") != state && Label("lblEpicActiveState") != "");
			Assert.Equal("EPIC Enabled in Reader", Label("lblEpicActiveState"));
			Assert.Equal("Disable EPIC in Reader", fx.Text("btnToggleEpicActiveState"));
			fx.OnUi(() => fx.Get<ComboBox>("cbxAfecMode").SelectedIndex = 0);
			// The combo is reset to 0, so index 2 after the re-read can only come from the reader.
			ReaderSetupTests.Reread(fx, () => fx.OnUi(() => fx.Get<ComboBox>("cbxAfecMode").SelectedIndex) == 2 && Label("lblEpicActiveState") == "EPIC Enabled in Reader");
			fx.OnUi(() => fx.Get<ComboBox>("cbxAfecMode").SelectedIndex = 0);
			fx.Run("btnToggleEpicActiveState_Click", () => Label("lblEpicActiveState") == "EPIC Disabled in Reader");
			Assert.Equal("Enable EPIC in Reader", fx.Text("btnToggleEpicActiveState"));
		}

		[Fact]
		public void TheConsoleCodecRefusesTheCustomerKey()
		{
			fx.OnUi(() => fx.Get<TextBox>("txtConsoleCustomerKeyFile").Text = key);
			fx.Click("btnLoadConsoleCustomerKey_Click");
			Assert.True(ConsoleFixture.WaitFor(() => Msg.Contains("Customer key file was not valid.")));
			Assert.Equal("Customer key file was not valid.", fx.Text("txtNotifications"));
			Assert.Equal("Console Customer Key Not Loaded", Label("lblConsoleCustKeyInfo"));
			// The refusal also leaves the console's _gValidCustomerKey field false.
			Assert.False(fx.Get<bool>("_gValidCustomerKey"));
		}
	}
}
