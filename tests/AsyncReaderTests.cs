using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncRFIDReader;
using RFID.Reader;
using Xunit;

namespace Tests
{
	// AsyncReader as the console uses it, against one stood-in reader.
	public class AsyncReaderTests : IDisposable
	{
		readonly StandIn standIn = new StandIn("127.0.0.9");
		readonly ConcurrentQueue<SensorInfo> reads = new ConcurrentQueue<SensorInfo>();
		readonly AsyncReader reader;
		string[] tags;

		public AsyncReaderTests()
		{
			reader = new AsyncReader((info, r, o) => reads.Enqueue(info), null);
			reader.SetIPv4CommLink("127.0.0.9", 5000);
			// Tag lines in file order, with blank lines and '#' comments left out, so tags[0] and
			// tags[1] are the first two tags served.
			tags = File.ReadAllLines(standIn.TagFile).Where(l => l.Length > 0 && l[0] != '#').ToArray();
		}

		public void Dispose() { reader.Close(); standIn.Dispose(); }

		// Waits for the first reply a call raises through an event of the reader; it must be OK.
		static T Reply<T>(Action<AsyncReader.DeliverDataCallback<T>> subscribe, Action call, RFIDStatus expected = RFIDStatus.OK)
		{
			T value = default;
			RFIDStatus got = RFIDStatus.FirstValidRead;
			var done = new ManualResetEventSlim();
			// Only the first reply counts: the handler stays subscribed, and any later reply finds
			// done already set.
			subscribe((status, v, caller) => { if (!done.IsSet) { got = status; value = v; done.Set(); } });
			call();
			// After ten seconds without a reply the test fails before any status is compared.
			Assert.True(done.Wait(10000), "no reply");
			Assert.Equal(expected, got);
			return value;
		}

		/// <summary>
		/// Matches the EPC from bit 32 of bank 1, just past the CRC and PC words, at 4 bits per hex
		/// digit: "3000ABCD" makes a 32-bit filter of the bytes 30 00 AB CD.
		/// </summary>
		static TagFilter EpcFilter(string epc) => new TagFilter { memoryBankId = 1, offsetFromStartOfMemoryBankInBits = 32,
			lengthOfFilterInBits = (ushort)(epc.Length * 4), dataBits = Enumerable.Range(0, epc.Length / 2).Select(i => Convert.ToByte(epc.Substring(i * 2, 2), 16)).ToArray() };

		static string Epc(string line) => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];

		[Fact]
		public void SettingsSetAreReadBack()
		{
			reader.SetReaderName("Dock door 3");
			Assert.Equal("Dock door 3", Reply<string>(h => reader.GetReaderNameReply += h, reader.GetReaderName));

			var powers = new PowerSettings { numberOfAntennas = 4, readPower = new[] { 20.5, 21, 22, 23 }, writePower = new[] { 20.5, 21, 22, 23 } };
			reader.SetAntennaPowerSettings(powers);
			Assert.Equal(powers.readPower, Reply<PowerSettings>(h => reader.GetPowerSettingsReply += h, reader.GetPowerSettings).readPower);
		}

		[Fact]
		public void ContinuousReadDeliversTheTagsUntilStopped()
		{
			reader.StartContinuousRead(false, false);
			// Delivered EPCs carry dashes, which are removed before comparing with the tag file's
			// hex.
			Assert.True(StandIn.WaitFor(() => tags.All(t => reads.OfType<TagReadInfo>().Any(r => r.EPC.Replace("-", "") == Epc(t)))), "not every tag was read");
			reader.StopContinuousRead();
			Assert.True(StandIn.WaitFor(() => reads.Any(r => r.status == RFIDStatus.SENSOR_TIMEOUT)), "the read did not end");
		}

		[Fact]
		public void TagWriteIsReadBackAndAWrongPasswordIsRefused()
		{
			// Two words at word 2 of user memory, written with password 0.
			var user = new TagData { bank = 3, startWord = 2, dataWordLength = 2 };
			user.data[0] = 0xBEEF; user.data[1] = 0x0042;
			Reply<TagData>(h => reader.WriteTagDataReply += h,
				() => reader.WriteTagData(0, EpcFilter(Epc(tags[0])), user, 2, RFIDWriteMethod.WriteTagData, 2, true, true));
			TagData read = Reply<TagData>(h => reader.ReadTagDataReply += h,
				() => reader.ReadTagData(0, EpcFilter(Epc(tags[0])), new TagData { bank = 3, startWord = 2, dataWordLength = 2 }));
			Assert.Equal(new ushort[] { 0xBEEF, 0x0042 }, read.data.Take(2));

			// the second tag has an access password; a wrong one is refused with an access error
			TagData refused = Reply<TagData>(h => reader.WriteTagDataReply += h,
				() => reader.WriteTagData(0x11111111, EpcFilter(Epc(tags[1])), user, 1, RFIDWriteMethod.WriteTagData, 1, true, true), RFIDStatus.Error);
			// Reply has already required the Error status; accessError gives the tag's own reason.
			Assert.NotEqual(0, refused.accessError);
		}

		[Fact]
		public void ChinaCustomModeRunsToTheEndWithNobodyListeningForItsReplies()
		{
			var faults = new ConcurrentQueue<string>();
			reader.EngineeringValueReplyException += (ex, caller) => faults.Enqueue(caller + ": " + ex.Message);
			reader.ProgramChinaCustomMode();
			// Waiting for the reply of a later command gives the mode's replies time to be handled
			// before the faults are checked.
			Reply<string>(h => reader.GetReaderNameReply += h, reader.GetReaderName);
			Assert.Empty(faults);
		}

		[Fact]
		public void UpdateThatCannotReachTheBootloaderIsReportedAsFailed()
		{
			// A reader already in application update mode; its bootloader address (127.0.0.10) has nobody answering.
			reader.readerType = "SE24370";
			var steps = new[] { new FirmwareUpdaterStateMachine.UpdaterStep { code_type = "application", file_location = CodeUpdaterTests.HexFile(0x1D05, 0x1D1F, 0x8000) } };
			var updater = new FirmwareUpdaterStateMachine(reader, "127.0.0.10", new FirmwareUpdaterStateMachine.UpdaterConfigInfo { Steps = steps }, true);
			var progress = new ConcurrentQueue<string>();
			updater.OnProgressInfoSent += (state, info) => progress.Enqueue(state + " " + info);
			var run = System.Threading.Tasks.Task.Run(() => updater.Run());
			var heartbeat = new RFID.Notifications.HeartbeatProperties { ["OpMode"] = "UPD" };
			// Each poll feeds an "UPD" heartbeat and then lets Run finish for up to 500 ms; after
			// 30 s the failure message lists the progress seen.
			Assert.True(StandIn.WaitFor(() => { updater.ProcessHeartbeatMessage(heartbeat); return run.Wait(500); }, 30000), string.Join("\n", progress));
			// The unreachable bootloader shows up as a fatal error in the READY_TO_CONNECT state.
			Assert.Contains(progress, p => p.StartsWith("READY_TO_CONNECT Fatal Error(2)."));
			Assert.StartsWith("UPDATE_ERROR Reader Update Failed.", progress.Last());
		}
	}
}
