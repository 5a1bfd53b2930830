// Stands in for the maker's reader library (not to be had): the enums, delegates and data classes of
// RFID.Reader that the console and AsyncReader use, with only the members they use.
using System;

namespace RFID.Reader
{
    // Shapes decided in notes/enums.md: the callers' different names for one outcome are aliases.
    public enum RFIDStatus
    {
        OK = 0, Success = OK, OPERATION_SUCCESS = OK, OPERATION_COMPLETE = OK, SENSOR_TAG_FOUND = OK,
        Error = 1, READER_RESPONSE_ERROR = 2,
        FirstValidRead = 3,
        SENSOR_TIMEOUT = 4, InventoryComplete = SENSOR_TIMEOUT, OPERATION_CANCELLED = SENSOR_TIMEOUT,
        SENSOR_TAG_READ_ENDED = 5
    }

    public enum MODULE_TYPE
    {
        M5E = 0, ELECTRON = M5E, MODULE_MERCURY5 = M5E,
        FUSION = 1, MODULE_MERCURY6 = FUSION, MERC_M7E = FUSION,
        ENTERPRISE = 2, MODULE_MERCURY6_0 = ENTERPRISE, MERC_M6E_NANO = ENTERPRISE,
        MODULE_M6E = 3, MODULE_THINGMAGIC_MICRO = 4, SIMULATOR = 5, NONE = 6
    }

    [Flags] public enum RFIDLockState { RFID_LOCK_STATE_UNCHANGED = 0, RFID_LOCKSTATE_LOCK = 1, RFID_LOCKSTATE_UNLOCK = 2 }

    public enum RFIDWriteMethod { WriteTagData, IndexedWriteTagData }

    public delegate void SensorDataReadHandler(SensorInfo sensorInfo, RFIDReader tagReader, object obj);
    public delegate void AccessDataStreamHandler(AccessInfo accessInfo, RFIDReader reader, object obj);
    // Nothing in the tree creates these two, so their shapes are this stand-in's own.
    public delegate void TagReadHandler(TagReadInfo tagReadInfo);
    public delegate void TagReadHandler2(TagReadInfo tagReadInfo, RFIDReader tagReader);

    public class SensorInfo { public RFIDStatus status; public object Tag; }

    public class TagReadInfo : SensorInfo
    {
        public string EPC; public string[] EPIC; public ushort PC; public ushort XPC1; public double RSSI;
        public int antennaNumber; public byte sensorStatus; public DateTime timeStamp;
    }

    public class GPSInfo : SensorInfo
    {
        public int antennaNumber; public DateTime timeStamp; public string unparsedGpsData = "";
        public double latitude, longitude, elevation;
    }

    public class IMUInfo : SensorInfo
    {
        public int antennaNumber; public DateTime timeStamp; public string unparsedIMUData = "";
        public decimal? accelerometerX, accelerometerY, accelerometerZ, gyroscopeX, gyroscopeY, gyroscopeZ, magnetometerX, magnetometerY, magnetometerZ;
        public double? thermometer;
    }

    public class ErrorInfo : SensorInfo { public string errorText; }

    public class AccessInfo { public RFIDStatus Status; public string EPC; public ushort EPCLength; public string TagField; public int ErrorCode; }

    public class TagFilter
    {
        public byte memoryBankId;
        public ushort offsetFromStartOfMemoryBankInBits;
        public ushort lengthOfFilterInBits;
        public byte[] dataBits = new byte[100];
    }

    public class TagObject
    {
        public ushort readerNumber; public int antennaNumber; public string EPC; public string XPC1; public double RSSI;
        public int count; public int BitError; public string firstRead; public string lastRead;
    }

    public class GPSData { public double latitude, longitude, altitude, heading, speed; public DateTime gpsTime; }

    public class GPSConfig
    {
        public bool location_enabled, elevation_enabled, heading_enabled, speed_enabled, gps_time_enabled, reader_time_enabled, include_in_data_stream;
        public ushort refresh_rate;
    }

    public class IMUData
    {
        public bool readFailure;
        public decimal? accelerometerX, accelerometerY, accelerometerZ, gyroscopeX, gyroscopeY, gyroscopeZ, magnetometerX, magnetometerY, magnetometerZ;
        public double? temperature;
    }

    public class IMUConfig
    {
        public bool accelerometerEnabled, gyroscopeEnabled, magnetometerEnabled, thermometerEnabled, reader_time_enabled, includeInDataStream;
        public ushort refreshRate;
    }

    public class ReaderConfig { public int numberOfAntennas, numberOfEthernetPorts, numberOfGPIs, numberOfGPOs; public bool hasDCInput; }

    public class SJC_Parameters
    {
        public bool SJC_Enabled, RSSI_ReportingEnabled; public int CoarseScanStep, CoarseScanSize, FineScanCount;
        public override string ToString() => $"SJC={SJC_Enabled}, RSSI={RSSI_ReportingEnabled}, CoarseStep={CoarseScanStep}, CoarseSize={CoarseScanSize}, FineCount={FineScanCount}";
    }

    public class ExpressoModeParameters
    {
        public ushort phase1Time; public byte phase2StartQ;
        public ExpressoModeParameters(ushort phase1Time, byte phase2StartQ) { this.phase1Time = phase1Time; this.phase2StartQ = phase2StartQ; }
    }
}
