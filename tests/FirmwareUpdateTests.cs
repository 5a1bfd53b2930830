using System.IO;
using System.Linq;
using System.Windows.Forms;
using AsyncRFIDReader;
using Newtonsoft.Json;
using rfid_console;
using Xunit;

namespace Tests
{
	// The update paths as a user runs them on reader 1 (an Enterprise): the stand-in's bootloader erases, programs and
	// reports the CRC of what it programmed, and the reader returns to APP running the build the image carries.
	[Collection("console")]
	public class FirmwareUpdateTests
	{
		readonly ConsoleFixture fx;
		public FirmwareUpdateTests(ConsoleFixture fx) { this.fx = fx; }

		// An Enterprise application image (9D050000, 1A8000 long) with its build string; a bootloader image
		static string App(string build) => CodeUpdaterTests.HexFile(0x1D05, 0x1D1F, 0x8000, build);
		static readonly string Bootloader = CodeUpdaterTests.HexFile(0x1D00, 0x1D00, 0x8000);

		JalraLiaProperties Reader1 => fx.OnUi(() => fx.Get<ListView>("lstSensors").Items.Cast<ListViewItem>()
			.Select(i => (JalraLiaProperties)i.Tag).First(p => p.FindItem("IPAddress") == "127.0.0.1"));

		void SelectReader1()
		{
			var list = fx.Get<ListView>("lstSensors");
			Assert.True(ConsoleFixture.WaitFor(() => fx.OnUi(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == "127.0.0.1")), 20000));
			fx.OnUi(() => fx.Get<TextBox>("txtBLPortNumber").Text = "");
			fx.SelectReader(fx.OnUi(() => list.Items.Cast<ListViewItem>().ToList().FindIndex(i => i.SubItems[1].Text == "127.0.0.1")));
			Assert.True(ConsoleFixture.WaitFor(() => fx.Text("txtBLPortNumber") == "3986", 30000), fx.Text("messageResult"));
		}

		// Types the file name into its box and clicks the button
		void Start(string box, string file, string button)
		{
			fx.OnUi(() => fx.Get<TextBox>(box).Text = file);
			fx.Click(button);
		}

		bool Shows(string control, string text, int ms = 15000) => ConsoleFixture.WaitFor(() => fx.Text(control).Contains(text), ms);

		[Fact]
		public void ManualUpdatesProgramVerifyAndRestartTheReader()
		{
			SelectReader1();
			Start("txtAppFirmwareFilename", "/nonexistent.hex", "btnNext_Click");
			Assert.Contains("The firmware file you entered doesn't exist.", fx.LastDialog);
			Start("txtAppFirmwareFilename", Bootloader, "btnNext_Click");
			Assert.Contains("Address range of hex file is not valid for the Application firmware.", fx.LastDialog);

			Start("txtAppFirmwareFilename", App("B.24.03.10.01"), "btnNext_Click");
			Assert.True(Shows("messageResult", "Firmware update complete."), fx.Text("messageResult"));
			Assert.True(ConsoleFixture.WaitFor(() => Reader1.FindItem("ReaderVersion") == "B.24.03.10.01" && Reader1.FindItem("OpMode") == "APP"));
			Assert.True(fx.OnUi(() => fx.Get<Button>("btnNext").Enabled && fx.Get<ProgressBar>("progbarProgramming").Value == 6));

			Start("txtBLFirmwareFilename", Bootloader, "btnBLNext_Click");
			Assert.True(Shows("messageResult", "Firmware update complete."), fx.Text("messageResult"));
			Assert.Equal("Click \"Update Bootloader\" Button to Update Bootloader.", fx.Text("lblBLStatus"));

			// A record the reader refuses (bad checksum) stops the update in programming; the open update is then
			// verified against the reader's CRC and the application restarted from the menus.
			string[] lines = File.ReadAllLines(App("B.24.03.10.02"));
			lines[4] = lines[4].Substring(0, lines[4].Length - 2) + "00";
			Start("txtAppFirmwareFilename", CodeUpdaterTests.HexFile(0, 0, 0, "", lines), "btnNext_Click");
			Assert.True(Shows("messageResult", "Firmware update failed: Failed writing program to flash.", 20000), fx.Text("messageResult"));
			Assert.True(ConsoleFixture.WaitFor(() => Reader1.FindItem("OpMode") == "UPD"));
			fx.Click("mniVerifyFirmware_Click");
			Assert.True(Shows("messageResult", "Verify Application Firmware failed"), fx.Text("messageResult"));
			fx.Click("mniRestartApplication_Click");
			Assert.True(Shows("messageResult", "Restart Application succeeded"), fx.Text("messageResult"));
			Assert.True(ConsoleFixture.WaitFor(() => Reader1.FindItem("OpMode") == "APP"));
		}

		[Fact]
		public void UpdateAllRunsTheConfigurationsStepsToTheEnd()
		{
			SelectReader1();
			Start("txtUpdaterConfigFile", Config("JalraLia Pro", "B.24.03.11.01"), "btnUpdateAll_Click");
			Assert.Contains("Configuration file and reader type don't match.", fx.LastDialog);
			Assert.Equal("Checking configuration file ... Failed!", fx.Text("txtUpdateAllProgress"));

			Start("txtUpdaterConfigFile", Config("JalraLia Enterprise", "B.24.03.11.01"), "btnUpdateAll_Click");
			Assert.True(Shows("txtUpdateAllProgress", "Reader Update Completed Successfully", 60000), fx.Text("txtUpdateAllProgress"));
			Assert.Contains("BOOTLOADER update step complete", fx.Text("txtUpdateAllProgress"));
			Assert.Contains("Application Version 'B.24.03.11.01' verified.", fx.Text("txtUpdateAllProgress"));
			Assert.True(fx.OnUi(() => fx.Get<Button>("btnUpdateAll").Enabled));

			// A reader left in application update mode, when selected, offers the update and reloads the application first.
			fx.Get<AsyncReader[]>("readerCollection").First(r => r.ipAddress == "127.0.0.1").EnterApplicationProgrammingMode();
			Assert.True(ConsoleFixture.WaitFor(() => Reader1.FindItem("OpMode") == "UPD"));
			SelectReader1();
			Assert.True(Shows("txtUpdateAllProgress", "Reader Update Completed Successfully", 60000), fx.Text("txtUpdateAllProgress"));
			Assert.Contains("Corrupt Application firmware reloaded.", fx.Text("txtUpdateAllProgress"));
			Assert.Equal("APP", Reader1.FindItem("OpMode"));
		}

		// A .cfg beside its files: the bootloader, then the application with the given build
		static string Config(string readerType, string build)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, JsonConvert.SerializeObject(new
			{
				Title = "ElreNex Updater Configuration", ReaderType = readerType, ReleaseDate = "2024-03-11",
				FinalVersions = new { bootloader = "V2.5", application = build },
				Steps = new[] { new { code_type = "bootloader", file_location = Path.GetFileName(Bootloader) },
					new { code_type = "application", file_location = Path.GetFileName(App(build)) } }
			}));
			return path;
		}
	}
}
