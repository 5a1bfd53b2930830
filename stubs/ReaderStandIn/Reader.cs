// Stands in for one reader (a device, not rebuilt): the command state behind its command port, answered in the
// format of stubs/PROTOCOL.md. What a Set stores, the matching Get returns: most pairs go through one generic store
// (its keys are the defaults below: Set<key> stores its args, Get<key> answers them), explicit cases cover the pairs
// whose shapes differ, what the reader measures or derives, tag access and the modes. Unknown commands answer Error.
// Reboot (and TestWDT, a watchdog reset) reloads the saved configuration, restarts Uptime and HBCount and returns to
// APP (AUT when AutoSens starts at power-up). Readers differ by position on the command line (Models).
// GetRegisterContents (MTI module register commands): an odd command id whose data is a 2-byte register reads back
// what command id - 1 last wrote there; any other command writes data[2..] to register data[0..1]. The random-data
// pulse times have no register: 0x84 stores its data whole and 0x85 (no data) reads it back. The response is
// [command id, data length, register lo, register hi, 0, command id, 0 (success), value (at least 4 bytes)].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ReaderStandIn
{
    partial class Reader
    {
        static readonly object G = new object();     // one lock for all readers, the shared tags and the streams
        static readonly Random Rnd = new Random();
        static readonly string[][] Models = {
            new[] { "JalraLia Enterprise", "SE24370", "B.21.05.01.51" }, new[] { "JalraLia Pro", "SP13350", "C.21.05.01.01" },
            new[] { "JalraLia-One Pro", "SO21330", "A.21.05.01.01" }, new[] { "JalraLia Pro", "S33111", "B.21.05.01.01" } };
        static readonly Dictionary<int, string> Regions = new Dictionary<int, string> {    // the library stand-in's codes
            { 0x01, "North America" }, { 0x02, "Europe" }, { 0x03, "China" }, { 0x04, "India" }, { 0x05, "Japan" }, { 0x06, "Korea" },
            { 0x07, "Australia" }, { 0x48, "Indonesia" }, { 0x49, "Malaysia" }, { 0x4A, "Singapore" }, { 0x4B, "Thailand" },
            { 0x4C, "Vietnam" }, { 0x4D, "Philippines" }, { 0xFE, "Custom" } };
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string> { { "SjcSetup", "SjcParameters" } };
        static readonly Dictionary<string, int> Take = new Dictionary<string, int> { { "InventoryFilter", 1 }, { "LinkParams", 1 }, { "CWSetting", 1 } };
        static readonly bool[] Antennas = { true, true, true, true };    // antenna ports with an antenna connected
        const byte BlMajor = 2, BlMinor = 5;
        const string BootstrapVersion = "V1.3";

        public readonly string Ip;
        readonly int N;
        readonly List<Tag> Tags;
        readonly byte[] Mac;
        string Version, OpMode = "APP", Target = "";     // Target: what the bootloader programs (app, bl, bs)
        JObject S, Saved;
        DateTime Booted = DateTime.Now;
        TimeSpan Clock;
        int Links, StopGen, Reading;
        uint Profile;
        ushort ModuleError;
        readonly List<uint[]> Errors = new List<uint[]>();  // when (s since power-on), code, data1 (module), data2 (count)

        public Reader(string ip, int n, List<Tag> tags)
        {
            Ip = ip; N = n; Tags = tags; Version = Models[n % 4][2];
            Mac = new byte[] { 0x02, 0x4A, 0x4C, 0, (byte)(n >> 8), (byte)(n + 1) };
            S = Defaults();
            Saved = (JObject)S.DeepClone();
        }

        JObject Defaults()
        {
            var d = new JObject();
            void D(string k, params object[] v) => d[k] = Arr(v);
            byte[] lo = { 127, 0, 0, 1 };
            D("ReaderName", "Reader " + (N + 1));
            D("ReaderType", $"{Models[N % 4][0]}, Model {Models[N % 4][1]}");
            D("IpV4Info", false, IPAddress.Parse(Ip).GetAddressBytes(), new byte[] { 255, 0, 0, 0 }, lo, lo, Port);
            D("HeartbeatConfig", lo, 3988, 1, 0);       // destination, port, interval in seconds, count
            D("SntpConfig", false, "pool.ntp.org");
            D("WiFiConfiguration", "", "");
            D("GPSConfiguration", new { location_enabled = true, elevation_enabled = true, heading_enabled = true, speed_enabled = true,
                gps_time_enabled = true, reader_time_enabled = false, include_in_data_stream = false, refresh_rate = 1 });
            D("IMUConfiguration", new { accelerometerEnabled = true, gyroscopeEnabled = true, magnetometerEnabled = true,
                thermometerEnabled = true, reader_time_enabled = false, includeInDataStream = false, refreshRate = 1 });
            D("LocatorSignalStatus", false);
            D("ActiveAntenna", 0);
            D("ReadGapTimes", 500, 10);                 // read (dwell) and gap time in ms
            D("ReadSequence", new byte[] { 0 }, 1);
            D("BootloaderInfo", 3986);
            D("TempNotificationSetup", 60, 10, 55.0, 65.0);
            D("NcSwitchStatus", new byte[4]);
            D("NoSwitchStatus", new byte[4]);
            D("PseSwitchStatus", new byte[] { 1, 1, 1, 1 });
            D("PoECounts", new byte[5]);
            D("GeneralPurposeOutputs", 0);
            D("24VStatus", false, false);
            D("InventoryFilter", null, false);
            D("PowerSetting", 4, new[] { 27.0, 27.0, 27.0, 27.0 }, new[] { 27.0, 27.0, 27.0, 27.0 });
            D("ModulePowerSetting", 27.0, 27.0);
            D("CWSetting", false, 0, 27.0);
            D("Gen2Params", new byte[] { 0x01, 0x42, 0xFC, 0x10, 0, 0, 0, 0 });
            D("LinkParams", 1, false);
            D("SearchMode", 1);
            D("HoppingFrequencies", 50, Enumerable.Range(0, 50).Select(i => (uint)(902750 + 500 * i)).ToArray());
            D("DRMState", false);
            D("SjcParameters", new { SJC_Enabled = true, RSSI_ReportingEnabled = false, CoarseScanStep = 4, CoarseScanSize = 8, FineScanCount = 4 });
            D("RegionCode", 0x01);
            D("SelectParameters", 0, 0);
            D("AFECMode", 0);
            D("EpicMode", 0, false);
            D("ExpressoModeParams", new { phase1Time = 1000, phase2StartQ = 4 });
            D("AutoSensProgram", "");
            D("AutoSensStartupState", false);
            D("ModuleEnabledState", true);
            D("ModuleStartupEnabledState", true);
            D("InventoryOptions", false, true);
            D("ReaderConfiguration", 5);
            d["R:0606-03"] = Tok(new byte[] { 200, 0 });    // frequency hop time register: 200 ms
            return d;
        }

        static JToken Tok(object x) => x as JToken ?? (x == null ? JValue.CreateNull() : JToken.FromObject(x));
        static JArray Arr(IEnumerable<object> v) => new JArray(v.Select(Tok));
        static byte[] Bytes(JToken t) => t == null || t.Type == JTokenType.Null ? null : t.ToObject<byte[]>();
        JArray V(string k) => (JArray)S[k];
        string Name => (string)V("ReaderName")[0];
        string Serial => "JL" + BitConverter.ToString(Mac, 3).Replace("-", "");
        DateTime Now => DateTime.Now + Clock;
        byte Reg(string k) => (byte?)S[k] ?? 0;
        double Temp() => Math.Round(31 + (Reading > 0 ? 6 : 0) + Rnd.NextDouble() - 0.5, 1);   // warmer while the RF is on
        double Rssi(Tag t, int ant) => Math.Round(-75 + (double)V("PowerSetting")[1][ant] - 2 * t.Index - 3 * N + Rnd.NextDouble() * 4 - 2, 1);
        static decimal Noise(double v, double r) => (decimal)Math.Round(v + (Rnd.NextDouble() - 0.5) * r, 6);
        static (string, object[]) Ok(params object[] o) => ("OK", o);
        static readonly (string, object[]) Fail = ("Error", new object[0]);

        (string, object[]) Run(string c, JArray a)
        {
            switch (c)
            {
                case "SetReaderName" when ((string)a[0] ?? "").Length is 0 or > 31:
                case "SetReaderType" when string.IsNullOrEmpty((string)a[0]):
                case "SetReadSequence" when (int)a[1] == 0 || (int)a[1] > Bytes(a[0]).Length || Bytes(a[0]).Take((int)a[1]).Any(x => x > 3 && x != 32 && x != 33):
                case "SetRegionCode" when !Regions.ContainsKey((int)a[0]):
                case "SetHeartbeatConfig" when Bytes(a[0])?.Length != 4:
                case "SetCustomerKey":      // the licence check stays in force: the reader accepts no key
                    return Fail;
                case "SetReaderType":       // the model is set; the type reads back as the heartbeat carries it
                    V("ReaderType")[0] = $"{Models.FirstOrDefault(m => m[1] == (string)a[0])?[0] ?? Models[N % 4][0]}, Model {a[0]}";
                    return Ok();
                case "SetIpV4Info":
                    S["IpV4Info"] = Arr(new object[] { (bool)a[0], Ip4(a[1]), Ip4(a[2]), Ip4(a[3]), Ip4(a[4]), (ushort)a[5] });
                    return Ok();
                case "SetAntennaPowerSetting":
                    {
                        int i = (int)a[0];
                        if (i >= 4 || (double)a[1] < 0 || (double)a[1] > 33 || (double)a[2] < 0 || (double)a[2] > 33) return Fail;
                        V("PowerSetting")[1][i] = a[1]; V("PowerSetting")[2][i] = a[2];
                        return Ok();
                    }
                case "SetSessionParameter":
                    {
                        byte[] g = Bytes(V("Gen2Params")[0]);
                        g[3] = (byte)(g[3] & 0xCF | ((int)a[0] & 3) << 4);
                        V("Gen2Params")[0] = Tok(g);
                        return Ok();
                    }
                case "SetHoppingFrequencies": S["HoppingFrequencies"] = Arr(new object[] { (int)a[1], a[0] }); return Ok();
                case "ClearInventoryFilter": S["InventoryFilter"] = Arr(new object[] { null, a[0] }); return Ok();
                case "GetRegionSetting": return Ok(Regions[(int)V("RegionCode")[0]]);
                case "SetReaderDateAndTime": Clock = DateTime.Parse((string)a[0], CultureInfo.InvariantCulture) - DateTime.Now; return Ok();
                case "GetReaderDateAndTime": return Ok(Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                case "SetConnectionInfo": S["Conn:" + a[0]] = a[1]; return Ok();
                case "GetConnectionInfo": return Ok((string)S["Conn:" + a[0]] ?? "HOST");   // until set: results go to the host link ("H..." form)
                case "Write5980Register": S["5980:" + a[0]] = a[1]; return Ok();
                case "Read5980Register": return Ok(Reg("5980:" + a[0]));
                case "WriteEthChipRegister": S["Eth:" + a[0]] = Reg("Eth:" + a[0]) & ~(int)a[1] | (int)a[2] & (int)a[1]; return Ok();
                case "ReadEthChipRegister": return Ok(Reg("Eth:" + a[0]));
                case "GetRegisterContents":
                    {
                        int id = (int)a[0];
                        byte[] d = Bytes(a[1]) ?? new byte[0];
                        int r = (id | 1) == 0x85 ? 0 : 2;     // register bytes: the pulse-time pair 0x84/0x85 has none
                        bool read = (id & 1) == 1 && d.Length == r;
                        string k = $"R:{(read ? id - 1 : id):X2}{BitConverter.ToString(d.Take(r).ToArray())}";
                        byte[] v = read ? Bytes(S[k]) ?? new byte[0] : d.Skip(r).ToArray();
                        if (!read) S[k] = Tok(v);
                        byte[] head = { (byte)id, (byte)d.Length, d.Length > 0 ? d[0] : (byte)0, d.Length > 1 ? d[1] : (byte)0, 0, (byte)id, 0 };
                        return Ok(head.Concat(v).Concat(new byte[Math.Max(0, 4 - v.Length)]).ToArray());
                    }
                case "GetHardwareId": return Ok($"JL-{Models[N % 4][1]}-R2");
                case "GetFirmwareId": case "GetFirmwareBuild": return Ok(Version);
                case "GetSerialNumber": return Ok(Serial);
                case "GetModuleHardwareId": return Ok("Module " + Version[0]);
                case "GetModuleFirmwareId": return Ok("3.2.1");
                case "GetModuleReaderId": return Ok("M" + Serial);
                case "GetReaderConfiguration":
                    return Ok(new { numberOfAntennas = Antennas.Length, numberOfEthernetPorts = 1, numberOfGPIs = 4, numberOfGPOs = 4, hasDCInput = true });
                case "GetBootloaderInfo": return Ok(V("BootloaderInfo")[0], BlMajor, BlMinor);
                case "GetGPIOSetup": return Ok((byte)((int)V("GeneralPurposeOutputs")[0] & 0x0F));    // no input is driven
                case "GetEpicStatus": return Ok(V("EpicMode")[0], V("EpicMode")[1], false, "", "");
                case "GetModuleTemperature": return Ok(Temp());
                case "GetPortReturnLoss": case "GetMTIPortReturnLoss":
                    return Ok((int)a[0] < 4 && Antennas[(int)a[0]] ? Math.Round(18 + Rnd.NextDouble(), 1) : 0.5);
                case "GetConnectedAntennas": return Ok(Antennas.Length, Antennas);
                case "GetMtiConnectedAntennas": return Ok(Antennas);
                case "GetPSEIVReadings":
                    {
                        byte[] p = Bytes(V("PseSwitchStatus")[0]).Reverse().ToArray();    // the console writes port N's switch in entry 4-N
                        return Ok(p.Select(x => x != 0 ? (uint)Rnd.Next(110, 130) : 0u).ToArray(), p.Select(x => x != 0 ? 48000000u : 0u).ToArray());
                    }
                case "GetGPSData" when Version[0] == 'C':   // a stationary GPS fix
                    return Ok(new { latitude = Noise(47.3769, 1e-4), longitude = Noise(8.5417, 1e-4), altitude = Noise(408, 2), heading = 0.0, speed = 0.0, gpsTime = DateTime.UtcNow });
                case "GetIMUData" when Version[0] == 'C':   // a reader at rest: 1 g down, no rotation
                    return Ok(new { readFailure = false, accelerometerX = Noise(0, .02), accelerometerY = Noise(0, .02), accelerometerZ = Noise(1, .02),
                        gyroscopeX = Noise(0, .1), gyroscopeY = Noise(0, .1), gyroscopeZ = Noise(0, .1),
                        magnetometerX = Noise(.2, .01), magnetometerY = Noise(0, .01), magnetometerZ = Noise(.45, .01), temperature = Temp() });
                case "GetGPSData": case "GetIMUData": return Fail;     // only C builds carry GPS and IMU
                case "GetErrorList":
                    return Ok((uint)Errors.Count, Errors.Select(e => e[0]).ToArray(), Errors.Select(e => (ushort)e[1]).ToArray(),
                        Errors.Select(e => (short)e[2]).ToArray(), Errors.Select(e => (short)e[3]).ToArray());
                case "ClearErrorList": Errors.Clear(); return Ok();
                case "GetModuleExtendedErrorCode": return Ok(ModuleError);
                case "ClearModuleExtendedErrorCode": ModuleError = 0; return Ok();
                case "GetProfileTime": return Ok(Profile);
                case "GetMemoryContents": return Ok(Enumerable.Range(0, (int)a[1]).Select(i => Peek((uint)a[0] + (uint)i)).ToArray());
                case "GetFirmwareStateInfo": return Ok(new[] { (byte)a[0], (byte)a[1], (byte)0 }.Concat(Encoding.ASCII.GetBytes(OpMode)).ToArray());
                case "DoHttpTest":
                    return Ok(((string)a[0]).StartsWith("GET ") ? $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n\r\n{Name} {Version} {OpMode}" : "HTTP/1.1 400 Bad Request\r\n\r\n");
                case "SendBogusJalraLiaMessage": return ("READER_RESPONSE_ERROR", new object[0]);   // the reader rejects a bogus message
                case "SaveCurrentConfiguration": Saved = (JObject)S.DeepClone(); return Ok();
                case "RestoreSavedConfiguration": S = (JObject)Saved.DeepClone(); return Ok();
                case "ResetToDefaultConfiguration": S = Defaults(); return Ok();
                case "Reboot": case "TestWDT": Reboot(); return Ok();
                case "EnterBootloaderMode": return Mode("UPD", "app");
                case "EnterBootloaderProgrammingMode": return Mode("BLU", "bl");
                case "EnterBootstrapProgrammingMode": return Mode("BLU", "bs");
                case "StopContinuousRead": StopGen++; if (OpMode == "AUT") OpMode = "APP"; return Ok();
                case "ReadTagData":
                    {
                        Tag t = Live(a[1]).FirstOrDefault();
                        ushort[] d = null;
                        byte e = t == null ? (byte)1 : t.Access((uint)a[0], (int)a[2], (int)a[3], (int)a[4], ref d, false);
                        return TagReply(e, d ?? new ushort[(int)a[4]]);
                    }
                case "WriteTagData":
                    {
                        ushort[] d = a[8].ToObject<ushort[]>();
                        return TagOp(Filter(a[1], a[2], a[3], a[4]), t => t.Access((uint)a[0], (int)a[5], (int)a[6], (int)a[7], ref d, true));
                    }
                case "LockTagData": return TagOp(a[1], t => t.Lock((uint)a[0], Enumerable.Range(2, 4).Select(i => (int)a[i]).ToArray()));
                case "KillTag": return TagOp(a[1], t => t.Kill((uint)a[0]));
                case "ReadRfMicronSensorData":
                    {
                        // Magnus sensor tags only: 1 = temperature code (°C = code / 20 - 40, the air 8 °C below the module),
                        // 2 = on-chip RSSI (0..31, from the tag's RSSI), 3 = sensor code (the tag's user word 0, 9 bits).
                        Tag t = Live(Filter(a[3], a[4], a[5], a[6])).FirstOrDefault(x => x.Magnus);
                        ushort[] d = null;
                        byte e = t == null ? (byte)1 : t.Access((uint)a[2], 2, 0, 0, ref d, false);
                        int fn = (int)a[0];
                        double v = t == null ? 0 : fn == 1 ? (Temp() - 8 + 40) * 20 : fn == 2 ? Math.Max(0, Math.Min(31, (Rssi(t, 0) + 80) / 1.5))
                            : t.Bank[3].FirstOrDefault() & 0x1FF;
                        return TagReply(e, Enumerable.Repeat((ushort)v, (int)a[9]).ToArray());
                    }
            }
            // The generic store: Set<key> stores its args, Get<key> answers them (Alias, Take: pairs that differ by name or count).
            string key = c.Length > 3 ? c.Substring(3) : "";
            if (c.StartsWith("Set") && S[key] is JArray old && old.Count == a.Count) { S[key] = a; return Ok(); }
            if (c.StartsWith("Get") && S[Alias.TryGetValue(key, out string k2) ? k2 : key] is JArray val)
                return Ok(val.Take(Take.TryGetValue(key, out int n) ? n : val.Count).ToArray<object>());
            if (c is "ResetI2CBus" or "Reprogram23880SRAM" or "ClearInputBuffer") return Ok();
            Log(1, 0);
            return Fail;
        }

        static byte[] Ip4(JToken t) => IPAddress.Parse((string)t).GetAddressBytes();

        static JObject Filter(JToken bank, JToken off, JToken len, JToken bits) =>
            new JObject { ["memoryBankId"] = bank, ["offsetFromStartOfMemoryBankInBits"] = off, ["lengthOfFilterInBits"] = len, ["dataBits"] = bits };

        // The tags a filter selects: live (not killed) while the RF module is enabled.
        IEnumerable<Tag> Live(JToken f) => Tags.Where(t => !t.Killed && (bool)V("ModuleEnabledState")[0] && (f == null || f.Type == JTokenType.Null
            || t.Matches((int)f["memoryBankId"], (int)f["offsetFromStartOfMemoryBankInBits"], (int)f["lengthOfFilterInBits"], Bytes(f["dataBits"]))));

        // Acts on every tag the filter selects, stopping at the first error; no tag is accessError 1.
        (string, object[]) TagOp(JToken f, Func<Tag, byte> op)
        {
            byte e = 1;
            foreach (Tag t in Live(f).ToList())
                if ((e = op(t)) != 0) break;
            return TagReply(e);
        }

        (string, object[]) TagReply(byte e, params object[] o)
        {
            if (e != 0) { ModuleError = e; Log(0x100u + e, 1); }
            return (e == 0 ? "OK" : "Error", o.Concat(new object[] { e }).ToArray());
        }

        void Log(uint code, uint module)
        {
            uint[] e = Errors.FirstOrDefault(x => x[1] == code);
            if (e != null) e[3]++;
            else if (Errors.Count < 32) Errors.Add(new uint[] { (uint)(DateTime.Now - Booted).TotalSeconds, code, module, 1 });
        }

        (string, object[]) Mode(string mode, string target)
        {
            OpMode = mode; Target = target; StopGen++;
            return Ok();
        }

        void Reboot()
        {
            S = (JObject)Saved.DeepClone();
            if ((uint)V("HeartbeatConfig")[3] != uint.MaxValue) V("HeartbeatConfig")[3] = 0;
            Booted = DateTime.Now;
            OpMode = (bool)V("AutoSensStartupState")[0] ? "AUT" : "APP";
            Target = "";
            StopGen++;
        }
    }
}
