using System.IO;
using System.Linq;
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
		public static string HexFile(int baseHi, int endHi, int endLo)
		{
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, new[] {
				Rec(4, 0, (byte)(baseHi >> 8), (byte)baseHi), Rec(0, 0, 1, 2, 3, 4),
				Rec(4, 0, (byte)(endHi >> 8), (byte)endHi), Rec(0, endLo - 4, 5, 6, 7, 8), Rec(1, 0) });
			return path;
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
		}
	}
}
