using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// One console and one reader stand-in at a time: they share UDP 3988 and the readers' loopback addresses.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// The reader stand-in program (stubs/ReaderStandIn) on the given loopback addresses, with the sample tags.
	public sealed class StandIn : IDisposable
	{
		public static readonly string Root = FindRoot();
		public readonly string TagFile = Path.Combine(Path.GetTempPath(), "rfid-test-tags-" + Guid.NewGuid().ToString("N") + ".txt");
		readonly string[] addresses;
		Process process;

		public StandIn(params string[] addresses)
		{
			this.addresses = addresses;
			Start();
		}

		// The readers start (again) with the sample tags as the file has them.
		public void Start()
		{
			File.Copy(Path.Combine(Root, "stubs/ReaderStandIn/tags.txt"), TagFile, true);
			process = Process.Start(new ProcessStartInfo("mono", $"\"{Root}/bin/ReaderStandIn.exe\" \"{TagFile}\" {string.Join(" ", addresses)}")
				{ UseShellExecute = false, RedirectStandardOutput = true });
			process.StandardOutput.ReadLine();     // its start line: listening
		}

		public void Stop()
		{
			try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
		}

		static string FindRoot()
		{
			string d = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(d, "RfidConsole.slnx"))) d = Path.GetDirectoryName(d);
			return d;
		}

		public static bool WaitFor(Func<bool> condition, int ms = 15000)
		{
			for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(100))
				if (condition()) return true;
			return condition();
		}

		public void Dispose()
		{
			Stop();
			File.Delete(TagFile);
		}
	}
}
