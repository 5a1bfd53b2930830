// Stands in for one or more RFID readers (devices), each on its own loopback address:
//   mono bin/ReaderStandIn.exe <tagfile> 127.0.0.1 127.0.0.2 ...
// Each reader sends UDP heartbeats from its address (as its heartbeat settings say; by default to 127.0.0.1:3988
// every second), answers the reader library stand-in (stubs/RFIDReader) on TCP port 5000 of its address in the
// JSON-line format of stubs/PROTOCOL.md (several clients at once; a connection whose first request starts a stream
// carries that stream), and answers CodeUpdater on UDP port 3986 (Bootloader.cs). The tag file's tags are shared.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ReaderStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ReaderStandIn <tagfile> [127.0.0.x ...]");
                Environment.Exit(2);
            }
            List<Tag> tags = Tag.Load(args[0]);
            string[] ips = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "127.0.0.1" };
            for (int i = 0; i < ips.Length; i++) new Reader(ips[i], i, tags).Start();
            Console.WriteLine($"ReaderStandIn: {ips.Length} reader(s) on {string.Join(", ", ips)}, {tags.Count} tag(s)");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    partial class Reader
    {
        const int Port = 5000;
        static readonly JsonSerializerSettings Plain = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Parse(Ip), Port);
            listener.Start();
            var boot = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), 3986));
            Spawn(Heartbeats);
            Spawn(() => Bootloader(boot));
            Spawn(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); Spawn(() => Serve(c)); } });
        }

        static void Spawn(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();

        // One request a line, one reply a line; StartContinuousRead and ReadAccessDataStream turn the connection into a stream.
        void Serve(TcpClient c)
        {
            bool link = true;       // a command link until a stream starts on it
            lock (G) Links++;
            try
            {
                using (c)
                {
                    var r = new StreamReader(c.GetStream());
                    var w = new StreamWriter(c.GetStream()) { NewLine = "\n", AutoFlush = true };
                    for (string line; (line = r.ReadLine()) != null;)
                    {
                        JObject q = JsonConvert.DeserializeObject<JObject>(line, Plain);
                        string cmd = (string)q["cmd"];
                        JArray a = q["args"] as JArray ?? new JArray();
                        if (cmd == "StartContinuousRead" || cmd == "ReadAccessDataStream")
                        {
                            lock (G) Links--;
                            link = false;
                            Stream(cmd, a, w);
                            return;
                        }
                        w.WriteLine(Answer(cmd, a));
                    }
                }
            }
            catch (Exception) { }       // a closed connection or a line that is no request ends the connection
            finally { if (link) lock (G) Links--; }
        }

        string Answer(string cmd, JArray a)
        {
            var sw = Stopwatch.StartNew();
            (string status, object[] o) r;
            lock (G)
            {
                try { r = Run(cmd, a); }
                catch (Exception) { r = Fail; }    // arguments of the wrong shape
                Profile = (uint)(sw.Elapsed.TotalMilliseconds * 1000);    // µs, answered by the next GetProfileTime
            }
            return new JObject { ["status"] = r.status, ["out"] = Arr(r.o) }.ToString(Formatting.None);
        }

        void Stream(string cmd, JArray a, StreamWriter w)
        {
            if (cmd == "ReadAccessDataStream")
            {
                // One record per live tag with the asked words of the bank (args: antenna, password, bank, start, length).
                List<string> records;
                lock (G)
                    records = Live(V("InventoryFilter")[0]).Select(t =>
                    {
                        ushort[] d = null;
                        byte e = t.Access((uint)a[1], (int)a[2], (int)a[3], (int)a[4], ref d, false);
                        string field = e == 0 ? BitConverter.ToString(d.SelectMany(x => new[] { (byte)(x >> 8), (byte)x }).ToArray()) : "";
                        return JsonConvert.SerializeObject(new { @event = "access", epc = t.Epc, epcLength = t.EpcWords, field, error = e });
                    }).ToList();
                records.ForEach(w.WriteLine);
            }
            else
            {
                // A continuous read: every ~100 ms one read of each live tag on the antenna the read sequence dwells on.
                int gen;
                lock (G) { gen = StopGen; Reading++; }
                var sw = Stopwatch.StartNew();
                try
                {
                    while (true)
                    {
                        List<string> reads;
                        lock (G)
                        {
                            if (gen != StopGen) break;
                            reads = TagReads(sw.ElapsedMilliseconds);
                        }
                        reads.ForEach(w.WriteLine);
                        Thread.Sleep(100);
                    }
                }
                finally { lock (G) Reading--; }
            }
            w.WriteLine("{\"event\":\"end\"}");
        }

        // Each antenna of the sequence dwells for the read time, then the gap time passes without reads. The tags carry no
        // XPC (xpc1 0); the RSSI follows the antenna's read power, the tag and the reader, with noise.
        List<string> TagReads(long ms)
        {
            byte[] seq = Bytes(V("ReadSequence")[0]).Take((int)V("ReadSequence")[1]).Where(x => x < Antennas.Length && Antennas[x]).ToArray();
            long period = Math.Max(1, (int)V("ReadGapTimes")[0] + (int)V("ReadGapTimes")[1]);
            if (seq.Length == 0 || ms % period >= (int)V("ReadGapTimes")[0]) return new List<string>();
            int ant = seq[ms / period % seq.Length];
            return Live(V("InventoryFilter")[0]).Select(t => JsonConvert.SerializeObject(new { @event = "tag", epc = t.Epc, pc = t.Bank[1][1], xpc1 = 0,
                antenna = ant, rssi = Rssi(t, ant), time = Now.ToString("o") })).ToList();
        }

        void Heartbeats()
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), 0));
            while (true)
            {
                DateTime sent = DateTime.Now;
                byte[] beat;
                IPEndPoint to;
                lock (G)
                {
                    JArray hb = V("HeartbeatConfig");
                    to = new IPEndPoint(new IPAddress(Bytes(hb[0])), (int)hb[1]);
                    var p = new Dictionary<string, string>
                    {
                        ["ReaderName"] = Name, ["ReaderType"] = (string)V("ReaderType")[0], ["IPAddress"] = Ip,
                        ["Netmask"] = new IPAddress(Bytes(V("IpV4Info")[2])).ToString(), ["CommandPort"] = Port.ToString(),
                        ["MACAddress"] = BitConverter.ToString(Mac).Replace('-', ':'), ["ReaderVersion"] = Version, ["OpMode"] = OpMode,
                        ["Connected"] = Links > 0 ? "Y" : "N", ["Uptime"] = ((int)(DateTime.Now - Booted).TotalSeconds).ToString(),
                        ["IPv6Address"] = $"fe80::{Mac[0] ^ 2:x2}{Mac[1]:x2}:{Mac[2]:x2}ff:fe{Mac[3]:x2}:{Mac[4]:x2}{Mac[5]:x2}",
                        ["BootstrapVersion"] = BootstrapVersion
                    };
                    uint n = (uint)hb[3];       // 0xFFFFFFFF: the counter is off and the heartbeat carries none
                    if (n != uint.MaxValue) { hb[3] = n = n + 1 == uint.MaxValue ? 1 : n + 1; p["HBCount"] = n.ToString(); }
                    beat = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(p));
                }
                try { udp.Send(beat, beat.Length, to); } catch (SocketException) { }
                while (true)
                {
                    Thread.Sleep(100);
                    lock (G) if ((DateTime.Now - sent).TotalSeconds >= Math.Max(1, (uint)V("HeartbeatConfig")[2])) break;
                }
            }
        }
    }
}
