using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AsyncRFIDReader;
using Xunit;

namespace Tests
{
	public class CodeUpdaterTests
	{
		// Intel HEX line with its checksum
		static string Rec(int type, int addr, params byte[] data)
		{
			var b = new byte[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type }.Concat(data).ToList();
			b.Add((byte)-b.Sum(x => x));
			return ":" + string.Concat(b.Select(x => x.ToString("X2")));
		}

		// An image from physical base hi:0000 to end hi2:lo2, as the linker would place it
		// (with a version string the reader stand-in takes as the application's build), or the given lines
		public static string HexFile(int baseHi, int endHi, int endLo, string version = "", params string[] lines)
		{
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, lines.Length > 0 ? lines : new[] {
				Rec(4, 0, (byte)(baseHi >> 8), (byte)baseHi), Rec(0, 0, 1, 2, 3, 4), Rec(0, 0x10, version.Select(c => (byte)c).ToArray()),
				Rec(4, 0, (byte)(endHi >> 8), (byte)endHi), Rec(0, endLo - 4, 5, 6, 7, 8), Rec(1, 0) });
			return path;
		}

		// XModem CRC-16 bit by bit: polynomial 0x1021, start value 0
		static ushort Crc(IEnumerable<byte> data)
		{
			ushort c = 0;
			foreach (byte b in data)
				for (int k = 0, x = c ^ b << 8; k < 8; k++) c = (ushort)(x = (x & 0x8000) != 0 ? x << 1 ^ 0x1021 : x << 1);
			return c;
		}

		// A bootloader on a loopback port, the updater connected to it
		static UdpClient Bootloader(CodeUpdater updater)
		{
			var bl = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			bl.Client.ReceiveTimeout = 5000;
			updater.sIPAddress = "127.0.0.1";
			updater.port = (ushort)((IPEndPoint)bl.Client.LocalEndPoint).Port;
			Assert.True(updater.Connect());
			return bl;
		}

		// Runs an updater call: each packet it sends is kept as sent and answered with the next reply.
		static List<byte[]> Exchange(UdpClient bl, System.Func<bool> call, bool expected, params byte[][] replies)
		{
			var packets = new List<byte[]>();
			var run = Task.Run(call);
			foreach (byte[] reply in replies)
			{
				var from = new IPEndPoint(IPAddress.Any, 0);
				packets.Add(bl.Receive(ref from));
				bl.Send(reply, reply.Length, from);
			}
			Assert.Equal(expected, run.Result);
			return packets;
		}

		// A packet's body (SOH and EOT dropped, DLE escapes undone), whose last two bytes are the CRC of the rest
		static byte[] Body(byte[] p)
		{
			Assert.Equal(new byte[] { 1, 4 }, new[] { p[0], p.Last() });
			var body = new List<byte>();
			for (int i = 1; i < p.Length - 1; i++) body.Add(p[p[i] == 0x10 ? ++i : i]);
			Assert.Equal(Crc(body.Take(body.Count - 2)), body[body.Count - 2] | body[body.Count - 1] << 8);
			return body.ToArray();
		}

		[Fact]
		public void OpenFileAcceptsApplicationImageAndRefusesWrongAddressRange()
		{
			var updater = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION);
			Assert.True(updater.OpenFile(HexFile(0x1D05, 0x1D0F, 0x8000)), updater.ErrorMessage);
			updater.CloseFile();

			var wrongStart = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION);
			Assert.False(wrongStart.OpenFile(HexFile(0x1D00, 0x1D0F, 0x8000)));
			Assert.Equal("Address range of hex file is not valid for the Application firmware.", wrongStart.ErrorMessage);

			// an enterprise reader needs the longer image
			var enterprise = new CodeUpdater(CodeUpdater.UpdaterType.APPLICATION) { bReaderIsEnterprise = true };
			Assert.False(enterprise.OpenFile(HexFile(0x1D05, 0x1D0F, 0x8000)));

			// a line that is no hex record is refused like a bad range
			Assert.False(updater.OpenFile(HexFile(0, 0, 0, "", Rec(4, 0, 0x1D, 0x05), ":10zz")));
			Assert.NotEqual("", updater.ErrorMessage);
		}

		[Fact]
		public void PacketsAreFramedWithDleStuffingAndCarryTheirXModemCrc()
		{
			var updater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);
			using (var bl = Bootloader(updater))
			{
				// READ_BL_VERSION 01 and its CRC 0x1021 low byte first: the 01 and the 10 each get a DLE
				Assert.Equal(new byte[] { 1, 0x10, 1, 0x21, 0x10, 0x10, 4 }, Exchange(bl, updater.GetBootloaderVersion, true, new byte[] { 1, 0x10, 1, 2, 5, 0, 0, 4 })[0]);
				Assert.Equal("2.5", updater.BLMajorNumber + "." + updater.BLMinorNumber);

				// The file's records go as they are, ten to a PROGRAM_FLASH packet; ten lines end with a packet of the command alone.
				string[] lines = new[] { Rec(4, 0, 0x1D, 0x00) }.Concat(Enumerable.Range(0, 8).Select(i => Rec(0, i * 4, 0x10, 1, 4, (byte)i))).Concat(new[] { Rec(1, 0) }).ToArray();
				Assert.True(updater.OpenFile(HexFile(0, 0, 0, "", lines)), updater.ErrorMessage);
				var packets = Exchange(bl, updater.ProgramFlash, true, new byte[] { 1, 3, 4 }, new byte[] { 1, 3, 4 }).Select(Body).ToList();
				Assert.Equal(new byte[] { 3 }.Concat(lines.SelectMany(l => Enumerable.Range(0, l.Length / 2).Select(i => System.Convert.ToByte(l.Substring(1 + 2 * i, 2), 16)))), packets[0].Take(packets[0].Length - 2));
				Assert.Equal(3, packets[1].Length);
			}
		}

		[Fact]
		public void EachConnectGoesToTheAddressAndPortSetThen()
		{
			var updater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);
			using (var first = Bootloader(updater))
			using (var second = Bootloader(updater))
			{
				Exchange(second, updater.GetBootloaderVersion, true, new byte[] { 1, 0x10, 1, 2, 5, 0, 0, 4 });
				Assert.Equal(0, first.Available);
			}
		}

		[Fact]
		public void VerifyAsksForTheCrcOfTheImageAndComparesTheAnswer()
		{
			var updater = new CodeUpdater(CodeUpdater.UpdaterType.BOOTLOADER);
			Assert.True(updater.OpenFile(HexFile(0x1D00, 0x1D00, 0x100)), updater.ErrorMessage);
			// the image 9D000000..9D000100: 01 02 03 04 at 0, 05 06 07 08 at FC, erased (FF) between
			byte[] image = Enumerable.Repeat((byte)0xFF, 0x100).ToArray();
			new byte[] { 1, 2, 3, 4 }.CopyTo(image, 0);
			new byte[] { 5, 6, 7, 8 }.CopyTo(image, 0xFC);
			ushort crc = Crc(image);
			using (var bl = Bootloader(updater))
			{
				// READ_CRC 04: start, length and the expected CRC, low bytes first; the answer is compared
				byte[] request = Body(Exchange(bl, updater.VerifyProgram, true, new byte[] { 1, 0x10, 4, (byte)crc, (byte)(crc >> 8), 0, 0, 4 })[0]);
				Assert.Equal(new byte[] { 4, 0, 0, 0, 0x9D, 0, 1, 0, 0, (byte)crc, (byte)(crc >> 8) }, request.Take(11));
				Exchange(bl, updater.VerifyProgram, false, new byte[] { 1, 0x10, 4, (byte)~crc, 0, 0, 0, 4 });
				Assert.StartsWith("Firmware CRC incorrect", updater.ErrorMessage);

				// a bootstrap update is checked by the bootloader itself, which answers 0001
				updater.Type = CodeUpdater.UpdaterType.BOOTSTRAP;
				Assert.True(updater.OpenFile(HexFile(0x1FC0, 0x1FC0, 0x100)), updater.ErrorMessage);
				Exchange(bl, updater.VerifyProgram, true, new byte[] { 1, 0x10, 4, 0x10, 1, 0, 0, 0, 4 });
			}
		}
	}
}
