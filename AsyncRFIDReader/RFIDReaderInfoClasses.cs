using System;
using System.Linq;
using System.Net;
using RFID.Reader;

namespace AsyncRFIDReader
{
    /// <summary>
    /// The class is intended as a container for reader error codes.
    /// It holds the raw bits as returned by the reader, but in the 
    /// proper data types. 
    /// </summary>
    public class ReaderError
    {
        /// <summary>
        /// Time of the error.  This value is the number of seconds that
        /// have elapsed since the reader has been powered on.
        /// </summary>
        public UInt32 when;

        /// <summary>
        /// The 10-bit error code. 
        /// </summary>
        public UInt16 code;

        /// <summary>
        /// Any additional information provided that is error code dependent.
        /// </summary>
        public Int16 data1;

        /// <summary>
        /// Additional information provided that is error code dependent. E.g 
        /// If there is an issue with the temperature sensors
        /// data1 would contain the sensor with the error.
        /// </summary>
        public Int16 data2;


        public ReaderError(UInt32 when, UInt16 code, Int16 data1, Int16 data2)
        {
            this.when = when;
            this.code = code;
            this.data1 = data1;
            this.data2 = data2;
        }

        public override string ToString()
        {
            // {0:00000000} pads the seconds to eight digits, so 42 prints as 00000042. X4 prints
            // the data fields as hex; a negative Int16 such as -1 prints as FFFF.
            return string.Format("When: {0:00000000}, Code: {1}, Data 1: {2:X4}, Data 2: {3:X4}", when, code, data1, data2);
        }
    }


    /// <summary>
    /// This container class is intended to hold values of reader errors.
    /// Not all errors contain additional information.  Therefore, arrays
    /// are not used as the length of the information array would differ
    /// for each error type.
    /// </summary>
    public class ErrorList
    {
        /// <summary>
        /// The maximum number of errors that can be reported at one time. 
        /// </summary>
        public const int MaxErrorCount = 32;
        /// <summary>
        /// errorCount is read-only outside the constructor and always equals errors.Length when the
        /// list is first built.
        /// </summary>
        public UInt32 errorCount { get; private set; }

        /// <summary>
        /// The errors where each index is equal to an error code from ErrorCode enum.
        /// </summary>
        public ReaderError[] errors;


        /// <summary>
        /// Constructor for the error list. 
        /// </summary>
        /// <param name="errorCount">Number of errors with information.</param>
        /// <param name="when">Time of the error measured in seconds from when the reader powered on.</param>
        /// <param name="code">The code of the error as described in the ErrorCode enum.</param>
        /// <param name="data1">Extra information about the error such as a sensor number.</param>
        /// <param name="data2">Extra information about the error.</param>
        public ErrorList(UInt32 errorCount, UInt32[] when, UInt16[] code, Int16[] data1, Int16[] data2)
        {
            this.errorCount = errorCount;
            // The array is sized by errorCount alone. Each of the four input arrays must hold at
            // least errorCount entries, or the loop below throws IndexOutOfRangeException. When
            // errorCount is 0 the result is an empty array and the inputs are never read.
            this.errors = new ReaderError[errorCount];

            // Entry i is built from index i of each input array, so the four arrays must be in the
            // same order.
            for (int i = 0; i < errorCount; i++)
                this.errors[i] = new ReaderError(when[i], code[i], data1[i], data2[i]);
        }
    }


    /// <summary>
    /// Class for conveniance in storing hopping table values.  The table
    /// can store up to 100 entries though not all entries are used.  Use numberOfFreqs
    /// to find the total number of entries in the table.
    /// </summary>
    public class HoppingTable
    {
        public byte numberOfFreqs { get; set; }
        /// <summary>
        /// Always 100 slots. Only the first numberOfFreqs entries hold values, and numberOfFreqs is
        /// not checked against 100.
        /// </summary>
        public UInt32[] frequencies = new UInt32[100];
    }


    /// <summary>
    /// This container class is intended to hold temperature notification settings for US temperature
    /// range readers.  The settings allow configuration on when to report warnings that the reader
    /// is reaching the edge of its operational temperature range.  All temperatures are in degrees Celsius.
    /// </summary>
    public class TemperatureNotificationSettings
    {
        /// <summary>
        /// The minimum time between warning notifications.  All units are in seconds.  
        /// Default is 900 (15mins).
        /// The default warning if the warning is not changed is every 15 minutes.  The
        /// permitted range is 60 s to 3600 s (1hr). 
        /// </summary>
        public ushort notificationInterval = 0;

        /// <summary>
        /// The minimum time between alert notifications.  The default alert if the
        /// alert is not changed is every second.  The permitted range is 1 s to 3600 s.
        /// </summary>
        public ushort alertInterval = 0;

        /// <summary>
        /// The temperature threshold at which point the reader will report that it is approaching the
        /// limits of its temperature specifications and warning that the reader may
        /// be shut down.
        /// Default (if not specified when reader was ordered) is -35C for cold temperatures and 65C for hot temperatures. 
        /// </summary>
        public double warningThreshold = 0.0;

        /// <summary>
        /// The temperature threshold at which the reader will report that it is approaching
        /// the limits of its temperature specification and must immediately shut down.
        /// Default (if not specified when reader was ordered) is -40C for cold temperature and 70C for hot temperature.
        /// This value must be equal or more extreme than the warning threshhold.
        /// </summary>
        public double alertThreshold = 0.0;
    }


    /// <summary>
    /// A container class for holding power settings for the antennas of a reader.
    /// The only variable number in this class is the number of valid entries in 
    /// the read and write power arrays.
    /// </summary>
    public class PowerSettings
    {
        /// <summary>
        /// numberOfAntennas gives how many leading entries of readPower and writePower are valid.
        /// The arrays have four slots, so values above 4 have no matching storage.
        /// </summary>
        public int numberOfAntennas = 0;

        public double[] readPower = new double[4];
        public double[] writePower = new double[4];
        public double moduleReadPower = 0.0;
        public double moduleWritePower = 0.0;
    }


    /// <summary>
    /// This container class is used for holding IPv4 settings.  A variable number of bytes are
    /// required depending on the property.  For address properties, 4 bytes are used.
    /// Netmask and Gateway fields are each 4 bytes.  Port number is 2 bytes. 
    /// </summary>
    public class IPv4Settings
    {
        public IPAddress IPv4Address;
        public IPAddress ipv4Netmask;
        public IPAddress ipv4Gateway;
        public IPAddress ipv4DnsServer;
        /// <summary>
        /// The address fields start out null until they are assigned.
        /// </summary>
        public bool usingDHCP = false;
        public UInt16 sensorPort = 0;
    }


    /// <summary>
    /// This container class is used for holding heartbeat settings.  
    /// </summary>
    public class HeartbeatSettings
    {
        /// <summary>
        /// The IPv4 address where the heartbeat messages will be sent. 
        /// This will be in little endian format.
        /// </summary>
        public IPAddress ipAddress;

        /// <summary>
        /// The port number where the heartbeat messages will be sent. 
        /// This is a 16 bit unsigned number.  The reader uses port 3988
        /// as its default setting.
        /// </summary>
        public UInt32 portNumber = 3988;
        
        /// <summary>
        /// The time in seconds between heartbeat messages being sent.
        /// Default is 30 seconds.  Allowed range is 5 to 3600 seconds.
        /// </summary>
        public UInt32 interval = 30;
        /// <summary>
        /// The heartbeat message count that gets incremented each time a
        /// heartbeat message is sent.  If set to -1 (0xFFFF), the counter
        /// is disabled and the reader/cradle will not send the message
        /// count with the heartbeat.  The max count stored on the
        /// reader/cradle is 0xFFFFFFFE. 
        /// </summary>
        public int hbCount = -1;
    }


    /// <summary>
    /// This container class is used for holding SNTP settings.  
    /// </summary>
    public class SntpSettings
    {
        /// <summary>
        /// Set to true if the reader should use the SNTP server.
        /// </summary>
        public bool sntpEnabled = false;

        /// <summary>
        /// The name of the SNTP server. This is not case sensitive.
        /// The length of this value should always be 32. 
        /// </summary>
        public string sntpServer = "";
    }


    /// <summary>
    /// Bootloader info is returned when you connect to a bootloader port (currently 3984).  
    /// An application may choose to connect to this port if it is attempting to determine
    /// illegal traffic or a watchdog reset.
    /// </summary>
    public class BootloaderInfo
    {
        /// <summary>
        /// The port argument always replaces the 3984 field initializer, so that default only
        /// applies if this assignment is removed.
        /// </summary>
        public BootloaderInfo(UInt16 port, int major, int minor)
        {
            this.portNumber = port;
            this.major = major;
            this.minor = minor;
        }
        public int major;
        public int minor;
        public UInt16 portNumber = 3984;
    }


    /// <summary>
    /// This class is for holding data about a particular tag.   The size of the
    /// data array should be 100 to accomodate all possible data sizes from EPC tags
    /// up to 200 bytes long.  The location and size vairables should have
    /// byte based values.  As of 6.4.14.6 build of the reader, the reader 
    /// transmits its byte based information inverted which is technically correct 
    /// according to the LLRP standard. As such values should be converted since 
    /// after that build of the reader, the firmware has fixed the issue. 
    /// This is important since the bank data contains the PC, and EPC codes which
    /// is word based.
    /// Note:  RFID.Reader does NOT support library initiated tag accesses.  
    /// TagData class passed by reference must indicate where the tag data should be written,
    /// and the length of the data.
    /// </summary>
    public class TagData
    {
        /// <summary>
        /// A value of 0, indicates memory bank defined by LLRP Reserved memory.
        /// A value of 1, indicates memory bank defined by LLRP EPC memory.
        /// A value of 2, indicates memory bank defined by LLRP TID memory.
        /// A value of 3, indicates memory bank defined by LLRP User memory.
        /// </summary>
        public byte bank = 0;
        /// <summary>
        /// An unsigned 16 bit integer from which read/write operations should start to read/write
        /// data.  The most typical option is 0 which indicates the first location in the memory
        /// bank.  When the bank = 0, (and the start of the data is not already being used elsewhere,
        /// this is the reserved memory area within the tag), 0 = kill, 2 = access passwords, etc...
        /// </summary>
        public UInt16 startWord = 0;
        /// <summary>
        /// This value is the number of 16 bit words that should be written/read starting at the
        /// start word.  The library does not support reading or writing across multiple memory
        /// banks within a tag so the total size should be size less than the size of the memory
        /// bank. 
        /// </summary>
        public UInt16 dataWordLength = 0;
        /// <summary>
        /// The first value in the data array is the word index when reading
        /// and writing data from/to the tag.  So the TID in LLRP is at node 2.  TID
        /// starts at location 2 because locations 0,1 are the CRC and PC of the tag itself.
        /// </summary>
        public UInt16[] data = new UInt16[100];
        /// <summary>
        /// The access error code if any.  You can obtain a string version of the error from
        /// the reader object.  When set to zero there was no error.
        /// </summary>
        public byte accessError = 0;

        /// <summary>
        /// This gives the same values as the field initializers; data is still the fresh 100-word
        /// array.
        /// </summary>
        public TagData()
        {
            this.bank = 0;
            this.startWord = 0;
            this.dataWordLength = 0;
        }
        /// <summary>
        /// toCopy must not be null.
        /// </summary>
        public TagData(TagData toCopy)
        {
            this.bank = toCopy.bank;
            this.startWord = toCopy.startWord;
            this.dataWordLength = toCopy.dataWordLength;
            // Only the first dataWordLength words are copied; the rest of the new data array stays
            // zero. The source must hold at least that many words, and dataWordLength must not
            // exceed 100, or Array.Copy throws.
            Array.Copy(toCopy.data, this.data, toCopy.dataWordLength);
        }

        /// <summary>
        /// A string used for debug purposes to print a string that identifies which memory bank
        /// the data is from. 
        /// </summary>
        public string DataBankName
        {
            get
            {
                string toReturn = "";
                // Bank 0 reports "Access Password" only when startWord is exactly 2; any other
                // start word in bank 0 reports "Kill Password". A bank value above 3 returns an
                // empty string.
                switch (bank)
                {
                    case 0:
                        if (startWord == 2)
                            toReturn = "Access Password";
                        else
                            toReturn = "Kill Password";
                        break;
                    case 1:
                        toReturn = "EPC";
                        break;
                    case 2:
                        toReturn = "TID";
                        break;
                    case 3:
                        toReturn = "User Memory";
                        break;
                } // end of switch
                return toReturn;
            }
        }
    }

    /// <summary>
    /// This class is for holding data about the locks on a particular tag.   
    /// The LLRP work item that provides these lock bits is Document Number: 137.
    /// </summary>
    public class TagLocks
    {
        // Lock Bits
        public RFIDLockState accessLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
        public RFIDLockState userMemoryLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
        public RFIDLockState killLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
        public RFIDLockState epcLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;

        /// <summary>
        /// The access error code if any.  You can obtain a string version of the error from
        /// the reader object.  When set to zero there was no error.
        /// </summary>
        public byte accessError = 0;

        /// <summary>
        /// This sets the same values as the field initializers, so a new instance leaves every lock
        /// unchanged and shows no error.
        /// </summary>
        public TagLocks()
        {
            this.accessLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
            this.userMemoryLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
            this.killLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
            this.epcLock = RFIDLockState.RFID_LOCK_STATE_UNCHANGED;
            this.accessError = 0;
        }
        /// <summary>
        /// toCopy must not be null. Only the four lock states are copied.
        /// </summary>
        public TagLocks(TagLocks toCopy)
        {
            this.accessLock = toCopy.accessLock;
            this.userMemoryLock = toCopy.userMemoryLock;
            this.killLock = toCopy.killLock;
            this.epcLock = toCopy.epcLock;
            // accessError is not copied and always starts at zero, so a copy never carries the
            // source's error code.
            this.accessError = 0;
        }
    }


    /// <summary>
    /// Holds read and gap times, per-antenna read and write powers for four antennas, an antenna
    /// order, and a problem report.
    /// </summary>
    public class CommissioningReaderSettings
    {
        public ushort readTime = 0;
        public ushort gapTime = 0;
        public double[] readPowers = new double[4];
        public double[] writePowers = new double[4];
        /// <summary>
        /// The length is cast to byte, so a sequence longer than 255 wraps around; for example, 256
        /// entries report 0.
        /// </summary>
        public byte antennaSeqLength { get { return (byte)this.antennaSequence.Length; } }
        public byte[] antennaSequence = new byte[0];
        /// <summary>
        /// The problem report is not carried over by the copy constructor.
        /// </summary>
        public string problemReport = "";

        public CommissioningReaderSettings()
        {
        }

        /// <summary>
        /// toCopy must not be null.
        /// </summary>
        public CommissioningReaderSettings(CommissioningReaderSettings toCopy)
        {
            this.readTime = toCopy.readTime;
            this.gapTime = toCopy.gapTime;
            // Exactly four entries are copied, which matches the four-element arrays both objects
            // are created with. Replacing either array with a shorter one makes this copy throw.
            Array.Copy(toCopy.readPowers, this.readPowers, 4);
            Array.Copy(toCopy.writePowers, this.writePowers, 4);
            // The sequence is rebuilt into a new array of the source's length, so the copy does
            // not share the source's sequence array.
            this.SetAntennaSequence(toCopy.antennaSeqLength, toCopy.antennaSequence);
            // problemReport is not copied; a copy always starts with an empty report.
            this.problemReport = "";
        }

        public void SetAntennaSequence(byte seqLength, byte[] sequence)
        {
            // A new array is always allocated, so later changes to the caller's array do not reach
            // this object. A seqLength of 0 leaves an empty sequence.
            this.antennaSequence = new byte[seqLength];
            // sequence must hold at least seqLength bytes or Array.Copy throws. Extra bytes past
            // seqLength are ignored.
            Array.Copy(sequence, this.antennaSequence, seqLength);
        } // end of SetAntennaSequence
    } // end of CommissioningReaderSettings class


    /// <summary>
    /// Stores a name and password pair exactly as given; null is accepted for either one.
    /// </summary>
    public class InterfaceSettings
    {
        public InterfaceSettings(string name, string password)
        {
            this.name = name;
            this.password = password;
        }
        public string name;
        public string password;
    } // end of InterfaceSettings class


    /// <summary>
    /// The fields carry only their default values (0, false, null) until they are assigned.
    /// </summary>
    public class EpicInfo
    {
        public byte epicMode;
        public bool epicEnabled;
        public bool customerKeyLoaded;
        public string customerId;
        public string codecId;
    } // end of class EpicInfo
}
