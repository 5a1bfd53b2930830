// Stands in for the maker's reader library (not to be had): RFIDEngineeringReader carries each call over
// TCP to the reader at its IP and command port, in the JSON-line format of stubs/PROTOCOL.md, and returns
// what the reader answers. Nothing is made up on this side.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RFID.Reader;

namespace RFID.RFIDEngineeringReader
{
    public class RFIDEngineeringReader : RFIDReader
    {
        const int TimeoutMs = 5000;
        readonly object linkLock = new object();
        string ipAddress;
        ushort port;
        Link link, stream;
        SensorDataReadHandler sensorCallback;
        TagReadHandler tagCallback;
        TagReadHandler2 tagCallback2;
        AccessDataStreamHandler accessCallback;

        public RFIDEngineeringReader(string ipAddress, ushort port) { SetIPv4CommLink(ipAddress, port); }
        public RFIDEngineeringReader(string ipAddress, ushort port, SensorDataReadHandler cb, object dummy) : this(ipAddress, port) { sensorCallback = cb; }
        public RFIDEngineeringReader(string ipAddress, ushort port, TagReadHandler cb) : this(ipAddress, port) { tagCallback = cb; }
        public RFIDEngineeringReader(string ipAddress, ushort port, TagReadHandler2 cb) : this(ipAddress, port) { tagCallback2 = cb; }

        public byte BaudRate { get; set; }

        #region Link

        // One TCP connection to the reader: requests go out as JSON lines, replies and events come back as JSON lines.
        sealed class Link : IDisposable
        {
            readonly TcpClient client = new TcpClient();
            readonly StreamReader reader;
            readonly StreamWriter writer;

            public Link(string ip, ushort port, int receiveTimeout)
            {
                // a plain connect: an asynchronous one waits for a thread-pool thread, and under Mono the console's
                // workers hold the pool for seconds after its start
                client.Connect(ip, port);
                client.ReceiveTimeout = receiveTimeout;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
            }

            public bool Connected => client.Connected;
            public string LocalAddress => ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
            public void Send(string cmd, object[] args) => writer.WriteLine(JsonConvert.SerializeObject(new { cmd, args }));
            public JObject Next() => JsonConvert.DeserializeObject<JObject>(reader.ReadLine() ?? throw new IOException("The reader closed the connection"),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            public void Dispose() => client.Close();
        }

        // One request and its reply on the command link (opened on first use); o receives the reply's out values.
        // A failure drops the link, so the next call connects again.
        RFIDStatus Ask(string cmd, out JArray o, params object[] args)
        {
            lock (linkLock)
            {
                try
                {
                    if (link == null) link = new Link(ipAddress, port, TimeoutMs);
                    link.Send(cmd, args);
                    JObject reply = link.Next();
                    o = reply["out"] as JArray;
                    return (RFIDStatus)Enum.Parse(typeof(RFIDStatus), (string)reply["status"]);
                }
                catch { link?.Dispose(); link = null; throw; }
            }
        }

        // Out value i of a reply, or keep when the reply has none.
        static T O<T>(JArray o, int i, T keep = default) => o != null && i < o.Count ? o[i].ToObject<T>() : keep;

        RFIDStatus Do(string cmd, params object[] args) => Ask(cmd, out _, args);
        RFIDStatus Get<T>(string cmd, out T v, params object[] args) { RFIDStatus s = Ask(cmd, out JArray o, args); v = O<T>(o, 0); return s; }
        RFIDStatus Ref<T>(string cmd, ref T v, params object[] args) { RFIDStatus s = Ask(cmd, out JArray o, args); v = O(o, 0, v); return s; }

        Link OpenStream(string cmd, int receiveTimeout, params object[] args) { Link s = new Link(ipAddress, port, receiveTimeout); s.Send(cmd, args); return s; }

        public void SetIPv4CommLink(string ip, ushort port) { lock (linkLock) { link?.Dispose(); link = null; ipAddress = ip; this.port = port; } }

        // The stand-in reaches readers over IPv4 only.
        public void SetIPv6Address(string ipv6) { }

        public void Shutdown() { lock (linkLock) { link?.Dispose(); link = null; } stream?.Dispose(); }

        public bool isConnected() => link?.Connected == true;

        public string GetLocalIpAddress() { lock (linkLock) return link?.LocalAddress ?? ""; }

        public void SetSensorReadCallback(SensorDataReadHandler cb) => sensorCallback = cb;
        public void SetTagReadCallback(TagReadHandler cb) => tagCallback = cb;
        public void SetTagReadCallback(TagReadHandler2 cb) => tagCallback2 = cb;
        public void SetAccessDataStreamCallback(AccessDataStreamHandler cb) => accessCallback = cb;

        #endregion Link

        #region Streams

        // Tag events arrive on their own connection until the reader ends the inventory (after StopContinuousRead).
        public void StartContinuousRead()
        {
            Link s = stream = OpenStream(nameof(StartContinuousRead), 0);
            new Thread(() =>
            {
                try
                {
                    for (JObject e; (string)(e = s.Next())["event"] == "tag";)
                    {
                        TagReadInfo info = new TagReadInfo { status = RFIDStatus.OK, EPC = (string)e["epc"], PC = (ushort)e["pc"], XPC1 = (ushort)e["xpc1"],
                                                             antennaNumber = (int)e["antenna"], RSSI = (double)e["rssi"], timeStamp = (DateTime)e["time"] };
                        sensorCallback?.Invoke(info, this, null);
                        tagCallback?.Invoke(info);
                        tagCallback2?.Invoke(info, this);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }   // a closed connection ends the read too
                s.Dispose();
                sensorCallback?.Invoke(new SensorInfo { status = RFIDStatus.SENSOR_TIMEOUT }, this, null);
            }) { IsBackground = true }.Start();
        }

        public void StopContinuousRead() => Do(nameof(StopContinuousRead));
        public void StopContinuousRead(byte resumeTime) => Do(nameof(StopContinuousRead), resumeTime);

        // One callback per record, then a last one whose status is not OK: the console reports it as "Completed with error code 0000".
        public void ReadAccessDataStream(byte antennaId, uint accessPassword, byte dataBank, ushort startWord, ushort wordLength)
        {
            using (Link s = OpenStream(nameof(ReadAccessDataStream), TimeoutMs, antennaId, accessPassword, dataBank, startWord, wordLength))
                for (JObject e; (string)(e = s.Next())["event"] == "access";)
                    accessCallback?.Invoke(new AccessInfo { Status = (int)e["error"] == 0 ? RFIDStatus.OK : RFIDStatus.Error, EPC = (string)e["epc"],
                                                            EPCLength = (ushort)e["epcLength"], TagField = (string)e["field"], ErrorCode = (int)e["error"] }, this, null);
            accessCallback?.Invoke(new AccessInfo { Status = RFIDStatus.InventoryComplete }, this, null);
        }

        #endregion Streams

        #region Reader and module identity, configuration

        public RFIDStatus GetHardwareId(ref string s) => Ref(nameof(GetHardwareId), ref s);
        public RFIDStatus GetFirmwareId(ref string s) => Ref(nameof(GetFirmwareId), ref s);
        public RFIDStatus GetSerialNumber(ref string s) => Ref(nameof(GetSerialNumber), ref s);
        public RFIDStatus GetFirmwareBuild(out string s) => Get(nameof(GetFirmwareBuild), out s);
        public RFIDStatus GetModuleHardwareId(ref string s) => Ref(nameof(GetModuleHardwareId), ref s);
        public RFIDStatus GetModuleFirmwareId(ref string s) => Ref(nameof(GetModuleFirmwareId), ref s);
        public RFIDStatus GetModuleReaderId(ref string s) => Ref(nameof(GetModuleReaderId), ref s);
        public RFIDStatus GetReaderName(out string s) => Get(nameof(GetReaderName), out s);
        public RFIDStatus SetReaderName(string s) => Do(nameof(SetReaderName), s);
        public RFIDStatus GetReaderType(out string s) => Get(nameof(GetReaderType), out s);
        public RFIDStatus SetReaderType(string s) => Do(nameof(SetReaderType), s);
        public RFIDStatus GetReaderConfiguration(out ReaderConfig c) => Get(nameof(GetReaderConfiguration), out c);
        public RFIDStatus SetReaderConfiguration(byte b) => Do(nameof(SetReaderConfiguration), b);
        public RFIDStatus GetReaderDateAndTime(out string dt) => Get(nameof(GetReaderDateAndTime), out dt);
        public RFIDStatus SetReaderDateAndTime(string dt) => Do(nameof(SetReaderDateAndTime), dt);
        public RFIDStatus SaveCurrentConfiguration() => Do(nameof(SaveCurrentConfiguration));
        public RFIDStatus RestoreSavedConfiguration() => Do(nameof(RestoreSavedConfiguration));
        public RFIDStatus ResetToDefaultConfiguration() => Do(nameof(ResetToDefaultConfiguration));
        public override RFIDStatus Reboot() => Do(nameof(Reboot));
        public RFIDStatus ClearInputBuffer() => Do(nameof(ClearInputBuffer));

        #endregion

        #region Network, heartbeat, SNTP, WiFi, bootloader

        public RFIDStatus GetIpV4Info(ref bool usingDhcp, ref byte[] ip, ref byte[] netmask, ref byte[] gateway, ref byte[] dns, ref ushort sensorPort)
        {
            RFIDStatus s = Ask(nameof(GetIpV4Info), out JArray o);
            usingDhcp = O(o, 0, usingDhcp); ip = O(o, 1, ip); netmask = O(o, 2, netmask); gateway = O(o, 3, gateway); dns = O(o, 4, dns); sensorPort = O(o, 5, sensorPort);
            return s;
        }
        public RFIDStatus SetIpV4Info(bool usingDhcp, string ip, string netmask, string gateway, string dns, ushort sensorPort) => Do(nameof(SetIpV4Info), usingDhcp, ip, netmask, gateway, dns, sensorPort);
        public RFIDStatus GetHeartbeatConfig(ref byte[] ip, ref uint port, ref uint interval, ref uint count)
        {
            RFIDStatus s = Ask(nameof(GetHeartbeatConfig), out JArray o);
            ip = O(o, 0, ip); port = O(o, 1, port); interval = O(o, 2, interval); count = O(o, 3, count);
            return s;
        }
        public RFIDStatus SetHeartbeatConfig(byte[] ip, ushort port, uint interval, uint count) => Do(nameof(SetHeartbeatConfig), ip, port, interval, count);
        public RFIDStatus GetSntpConfig(out bool enabled, out string server) { RFIDStatus s = Ask(nameof(GetSntpConfig), out JArray o); enabled = O<bool>(o, 0); server = O<string>(o, 1); return s; }
        public RFIDStatus SetSntpConfig(bool enabled, string server) => Do(nameof(SetSntpConfig), enabled, server);
        public RFIDStatus SetWiFiConfiguration(string ssid, string password) => Do(nameof(SetWiFiConfiguration), ssid, password);
        public RFIDStatus GetConnectionInfo(byte n, out string s) => Get(nameof(GetConnectionInfo), out s, n);
        public RFIDStatus SetConnectionInfo(byte n, string s) => Do(nameof(SetConnectionInfo), n, s);
        public RFIDStatus DoHttpTest(string request, out string response) => Get(nameof(DoHttpTest), out response, request);
        public RFIDStatus GetBootloaderInfo(out ushort port, out int major, out int minor)
        {
            RFIDStatus s = Ask(nameof(GetBootloaderInfo), out JArray o);
            port = O<ushort>(o, 0); major = O<int>(o, 1); minor = O<int>(o, 2);
            return s;
        }
        public RFIDStatus SetBootloaderInfo(ushort port) => Do(nameof(SetBootloaderInfo), port);
        public RFIDStatus EnterBootloaderMode() => Do(nameof(EnterBootloaderMode));
        public RFIDStatus EnterBootloaderProgrammingMode() => Do(nameof(EnterBootloaderProgrammingMode));
        public RFIDStatus EnterBootstrapProgrammingMode() => Do(nameof(EnterBootstrapProgrammingMode));
        public RFIDStatus GetFirmwareStateInfo(byte cmd, byte subcmd, out byte[] resp) => Get(nameof(GetFirmwareStateInfo), out resp, cmd, subcmd);

        #endregion

        #region GPS, IMU, locator, temperature, errors

        public RFIDStatus GetGPSData(out GPSData d) => Get(nameof(GetGPSData), out d);
        public RFIDStatus GetGPSConfiguration(out GPSConfig c) => Get(nameof(GetGPSConfiguration), out c);
        public RFIDStatus SetGPSConfiguration(GPSConfig c) => Do(nameof(SetGPSConfiguration), c);
        public RFIDStatus GetIMUData(out IMUData d) => Get(nameof(GetIMUData), out d);
        public RFIDStatus GetIMUConfiguration(out IMUConfig c) => Get(nameof(GetIMUConfiguration), out c);
        public RFIDStatus SetIMUConfiguration(IMUConfig c) => Do(nameof(SetIMUConfiguration), c);
        public RFIDStatus GetLocatorSignalStatus(ref bool on) => Ref(nameof(GetLocatorSignalStatus), ref on);
        public RFIDStatus SetLocatorSignalStatus(bool on) => Do(nameof(SetLocatorSignalStatus), on);
        public RFIDStatus GetTempNotificationSetup(ref ushort notifInterval, ref ushort alertInterval, ref double warn, ref double alert)
        {
            RFIDStatus s = Ask(nameof(GetTempNotificationSetup), out JArray o);
            notifInterval = O(o, 0, notifInterval); alertInterval = O(o, 1, alertInterval); warn = O(o, 2, warn); alert = O(o, 3, alert);
            return s;
        }
        public RFIDStatus SetTempNotificationSetup(ushort notifInterval, ushort alertInterval, double warn, double alert) => Do(nameof(SetTempNotificationSetup), notifInterval, alertInterval, warn, alert);
        public RFIDStatus GetModuleTemperature(ref double t) => Ref(nameof(GetModuleTemperature), ref t);
        public RFIDStatus GetErrorList(ref uint n, ref uint[] codes, ref ushort[] counts, ref short[] modules, ref short[] severities)
        {
            RFIDStatus s = Ask(nameof(GetErrorList), out JArray o);
            n = O(o, 0, n); codes = O(o, 1, codes); counts = O(o, 2, counts); modules = O(o, 3, modules); severities = O(o, 4, severities);
            return s;
        }
        public RFIDStatus ClearErrorList() => Do(nameof(ClearErrorList));
        public RFIDStatus GetModuleExtendedErrorCode(int which, out ushort code) => Get(nameof(GetModuleExtendedErrorCode), out code, which);
        public RFIDStatus ClearModuleExtendedErrorCode() => Do(nameof(ClearModuleExtendedErrorCode));

        #endregion

        #region PoE, GPIO, 24 V

        public RFIDStatus GetNcSwitchStatus(ref byte[] v) => Ref(nameof(GetNcSwitchStatus), ref v);
        public RFIDStatus SetNcSwitchStatus(byte[] v) => Do(nameof(SetNcSwitchStatus), v);
        public RFIDStatus GetNoSwitchStatus(ref byte[] v) => Ref(nameof(GetNoSwitchStatus), ref v);
        public RFIDStatus SetNoSwitchStatus(byte[] v) => Do(nameof(SetNoSwitchStatus), v);
        public RFIDStatus GetPseSwitchStatus(ref byte[] v) => Ref(nameof(GetPseSwitchStatus), ref v);
        public RFIDStatus SetPseSwitchStatus(byte[] v) => Do(nameof(SetPseSwitchStatus), v);
        public RFIDStatus GetPSEIVReadings(ref uint[] currents, ref uint[] voltages) { RFIDStatus s = Ask(nameof(GetPSEIVReadings), out JArray o); currents = O(o, 0, currents); voltages = O(o, 1, voltages); return s; }
        public RFIDStatus GetPoECounts(ref byte[] counts) => Ref(nameof(GetPoECounts), ref counts);
        public RFIDStatus GetGPIOSetup(ref byte v) => Ref(nameof(GetGPIOSetup), ref v);
        public RFIDStatus SetGeneralPurposeOutputs(byte v) => Do(nameof(SetGeneralPurposeOutputs), v);
        public RFIDStatus Get24VStatus(ref bool a, ref bool b) { RFIDStatus s = Ask(nameof(Get24VStatus), out JArray o); a = O(o, 0, a); b = O(o, 1, b); return s; }
        public RFIDStatus Set24VStatus(bool a, bool b) => Do(nameof(Set24VStatus), a, b);

        #endregion

        #region Antennas, power, RF, Gen2, region

        public RFIDStatus GetActiveAntenna(ref uint a) => Ref(nameof(GetActiveAntenna), ref a);
        public RFIDStatus SetActiveAntenna(uint a) => Do(nameof(SetActiveAntenna), a);
        public RFIDStatus GetReadGapTimes(ref ushort read, ref ushort gap) { RFIDStatus s = Ask(nameof(GetReadGapTimes), out JArray o); read = O(o, 0, read); gap = O(o, 1, gap); return s; }
        public RFIDStatus SetReadGapTimes(ushort read, ushort gap) => Do(nameof(SetReadGapTimes), read, gap);
        public RFIDStatus GetReadSequence(ref byte[] seq, ref byte len) { RFIDStatus s = Ask(nameof(GetReadSequence), out JArray o); seq = O(o, 0, seq); len = O(o, 1, len); return s; }
        public RFIDStatus SetReadSequence(byte[] seq, byte len) => Do(nameof(SetReadSequence), seq, len);
        // Both overloads send one request; the reader answers numberOfAntennas, readPowers, writePowers.
        public RFIDStatus GetPowerSetting(out int numberOfAntennas, ref double[] readPowers, ref double[] writePowers)
        {
            RFIDStatus s = Ask(nameof(GetPowerSetting), out JArray o);
            numberOfAntennas = O<int>(o, 0); readPowers = O(o, 1, readPowers); writePowers = O(o, 2, writePowers);
            return s;
        }
        public RFIDStatus GetPowerSetting(ref double[] readPowers, ref double[] writePowers) => GetPowerSetting(out _, ref readPowers, ref writePowers);
        public RFIDStatus SetAntennaPowerSetting(uint antenna, double readPower, double writePower) => Do(nameof(SetAntennaPowerSetting), antenna, readPower, writePower);
        public RFIDStatus GetModulePowerSetting(ref double read, ref double write) { RFIDStatus s = Ask(nameof(GetModulePowerSetting), out JArray o); read = O(o, 0, read); write = O(o, 1, write); return s; }
        public RFIDStatus SetModulePowerSetting(double read, double write) => Do(nameof(SetModulePowerSetting), read, write);
        public RFIDStatus GetConnectedAntennas(out int maxAntennas, out bool[] connected, MODULE_TYPE moduleType)
        {
            RFIDStatus s = Ask(nameof(GetConnectedAntennas), out JArray o, moduleType);
            maxAntennas = O<int>(o, 0); connected = O<bool[]>(o, 1);
            return s;
        }
        public RFIDStatus GetMtiConnectedAntennas(out bool[] connected) => Get(nameof(GetMtiConnectedAntennas), out connected);
        public RFIDStatus GetPortReturnLoss(ref double loss, uint antenna) => Ref(nameof(GetPortReturnLoss), ref loss, antenna);
        public RFIDStatus GetMTIPortReturnLoss(ref double loss, uint antenna) => Ref(nameof(GetMTIPortReturnLoss), ref loss, antenna);
        public RFIDStatus GetCWSetting(ref bool on) => Ref(nameof(GetCWSetting), ref on);
        public RFIDStatus SetCWSetting(bool on, byte portId, double powerLevel) => Do(nameof(SetCWSetting), on, portId, powerLevel);
        public RFIDStatus GetGen2Params(ref byte[] p) => Ref(nameof(GetGen2Params), ref p);
        public RFIDStatus SetGen2Params(byte[] p) => Do(nameof(SetGen2Params), p);
        public RFIDStatus SetSessionParameter(byte s) => Do(nameof(SetSessionParameter), s);
        public RFIDStatus GetLinkParams(ref byte v) => Ref(nameof(GetLinkParams), ref v);
        public RFIDStatus SetLinkParams(byte v, bool b) => Do(nameof(SetLinkParams), v, b);
        public RFIDStatus GetSearchMode(out byte v) => Get(nameof(GetSearchMode), out v);
        public RFIDStatus SetSearchMode(byte v) => Do(nameof(SetSearchMode), v);
        public RFIDStatus GetHoppingFrequencies(int which, ref int count, ref uint[] freqs)
        {
            RFIDStatus s = Ask(nameof(GetHoppingFrequencies), out JArray o, which);
            count = O(o, 0, count); freqs = O(o, 1, freqs);
            return s;
        }
        public RFIDStatus SetHoppingFrequencies(uint[] freqs, byte count) => Do(nameof(SetHoppingFrequencies), freqs, count);
        public RFIDStatus GetDRMState(out bool on) => Get(nameof(GetDRMState), out on);
        public RFIDStatus SetDRMState(bool on) => Do(nameof(SetDRMState), on);
        public RFIDStatus GetSjcSetup(out SJC_Parameters p) => Get(nameof(GetSjcSetup), out p);
        public RFIDStatus SetSjcParameters(SJC_Parameters p) => Do(nameof(SetSjcParameters), p);
        public RFIDStatus GetRegionCode(out byte code) => Get(nameof(GetRegionCode), out code);
        public RFIDStatus SetRegionCode(byte code) => Do(nameof(SetRegionCode), code);
        public RFIDStatus GetRegionSetting(out string name) => Get(nameof(GetRegionSetting), out name);
        public RFIDStatus GetSelectParameters(out byte inventoryMode, out byte preselectCount)
        {
            RFIDStatus s = Ask(nameof(GetSelectParameters), out JArray o);
            inventoryMode = O<byte>(o, 0); preselectCount = O<byte>(o, 1);
            return s;
        }
        public RFIDStatus SetSelectParameters(byte inventoryMode, byte preselectCount) => Do(nameof(SetSelectParameters), inventoryMode, preselectCount);
        public RFIDStatus GetExpressoModeParams(out ExpressoModeParameters p) => Get(nameof(GetExpressoModeParams), out p);
        public RFIDStatus SetExpressoModeParams(ExpressoModeParameters p) => Do(nameof(SetExpressoModeParams), p);
        public RFIDStatus SetModuleEnabledState(bool on) => Do(nameof(SetModuleEnabledState), on);
        public RFIDStatus SetModuleStartupEnabledState(bool on) => Do(nameof(SetModuleStartupEnabledState), on);

        #endregion

        #region Inventory and tag access

        public void SetInventoryOptions(bool useFastTid, bool includeTimestamps) => Do(nameof(SetInventoryOptions), useFastTid, includeTimestamps);
        public RFIDStatus GetInventoryFilter(out TagFilter f) => Get(nameof(GetInventoryFilter), out f);
        public RFIDStatus SetInventoryFilter(TagFilter f, bool b) => Do(nameof(SetInventoryFilter), f, b);
        public RFIDStatus ClearInventoryFilter(bool b) => Do(nameof(ClearInventoryFilter), b);
        public RFIDStatus ReadTagData(uint accessPassword, TagFilter filter, byte bank, ushort startWord, ushort wordLength, ref ushort[] data, out byte accessError)
        {
            RFIDStatus s = Ask(nameof(ReadTagData), out JArray o, accessPassword, filter, bank, startWord, wordLength);
            data = O(o, 0, data); accessError = O<byte>(o, 1);
            return s;
        }
        public RFIDStatus WriteTagData(uint accessPassword, byte filterBank, ushort filterOffsetBits, ushort filterLengthBits, byte[] filterBits, byte bank, ushort startWord,
                                       ushort wordLength, ushort[] data, RFIDWriteMethod writeMethod, byte moduleWriteRetries, bool doInitialSetup, bool doPreselects, out byte accessError)
            => Get(nameof(WriteTagData), out accessError, accessPassword, filterBank, filterOffsetBits, filterLengthBits, filterBits, bank, startWord,
                   wordLength, data, writeMethod, moduleWriteRetries, doInitialSetup, doPreselects);
        public RFIDStatus LockTagData(uint accessPassword, TagFilter filter, RFIDLockState kill, RFIDLockState access, RFIDLockState epc, RFIDLockState user, out byte accessError)
            => Get(nameof(LockTagData), out accessError, accessPassword, filter, kill, access, epc, user);
        public RFIDStatus KillTag(uint killPassword, TagFilter filter, out byte accessError) => Get(nameof(KillTag), out accessError, killPassword, filter);
        public RFIDStatus ReadRfMicronSensorData(byte functionId, byte tagModel, uint accessPassword, byte maskBank, ushort maskStartBit, ushort maskBitLength, byte[] mask,
                                                 byte bank, ushort startWord, ushort wordLength, ref ushort[] data, out byte accessError)
        {
            RFIDStatus s = Ask(nameof(ReadRfMicronSensorData), out JArray o, functionId, tagModel, accessPassword, maskBank, maskStartBit, maskBitLength, mask, bank, startWord, wordLength);
            data = O(o, 0, data); accessError = O<byte>(o, 1);
            return s;
        }

        #endregion

        #region EPIC, AutoSens, AFEC

        public RFIDStatus SetEpicMode(byte mode, bool enabled) => Do(nameof(SetEpicMode), mode, enabled);
        public RFIDStatus GetEpicStatus(out byte mode, out bool enabled, out bool keyLoaded, out string customerId, out string codecId)
        {
            RFIDStatus s = Ask(nameof(GetEpicStatus), out JArray o);
            mode = O<byte>(o, 0); enabled = O<bool>(o, 1); keyLoaded = O<bool>(o, 2); customerId = O<string>(o, 3); codecId = O<string>(o, 4);
            return s;
        }
        public RFIDStatus SetCustomerKey(string customerKeyFile) => Do(nameof(SetCustomerKey), customerKeyFile);
        public RFIDStatus GetAFECMode(out byte m) => Get(nameof(GetAFECMode), out m);
        public RFIDStatus SetAFECMode(byte m) => Do(nameof(SetAFECMode), m);
        public RFIDStatus GetAutoSensProgram(out string p) => Get(nameof(GetAutoSensProgram), out p);
        public RFIDStatus SetAutoSensProgram(string p) => Do(nameof(SetAutoSensProgram), p);
        public RFIDStatus GetAutoSensStartupState(out bool b) => Get(nameof(GetAutoSensStartupState), out b);
        public RFIDStatus SetAutoSensStartupState(bool b) => Do(nameof(SetAutoSensStartupState), b);

        #endregion

        #region Engineering: registers, memory, tests

        public RFIDStatus GetRegisterContents(byte commandId, byte[] data, out byte[] response) => Get(nameof(GetRegisterContents), out response, commandId, data);
        public RFIDStatus Read5980Register(byte reg, out byte value) => Get(nameof(Read5980Register), out value, reg);
        public RFIDStatus Write5980Register(byte reg, byte value) => Do(nameof(Write5980Register), reg, value);
        public RFIDStatus Reprogram23880SRAM() => Do(nameof(Reprogram23880SRAM));
        public RFIDStatus ReadEthChipRegister(byte reg, out byte value) => Get(nameof(ReadEthChipRegister), out value, reg);
        public RFIDStatus WriteEthChipRegister(byte reg, byte mask, byte value) => Do(nameof(WriteEthChipRegister), reg, mask, value);
        public RFIDStatus GetMemoryContents(uint start, byte count, out byte[] contents) => Get(nameof(GetMemoryContents), out contents, start, count);
        public RFIDStatus TestWDT() => Do(nameof(TestWDT));
        public RFIDStatus GetProfileTime(ref uint t) => Ref(nameof(GetProfileTime), ref t);
        public RFIDStatus ResetI2CBus() => Do(nameof(ResetI2CBus));
        public RFIDStatus SendBogusJalraLiaMessage(byte code, int x) => Do(nameof(SendBogusJalraLiaMessage), code, x);

        #endregion
    }
}
