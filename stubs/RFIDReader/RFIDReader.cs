// Stands in for the maker's reader library (not to be had): the base class RFIDReader, with a plain
// region table of this stand-in's own (the South-East Asian codes are the ones AsyncReader.GetOemRegionCode uses).
using System.Collections.Generic;
using System.Linq;

namespace RFID.Reader
{
    public abstract class RFIDReader
    {
        static readonly Dictionary<byte, string> regions = new Dictionary<byte, string>
        {
            { 0x01, "North America" }, { 0x02, "Europe" }, { 0x03, "China" }, { 0x04, "India" }, { 0x05, "Japan" },
            { 0x06, "Korea" }, { 0x07, "Australia" }, { 0x48, "Indonesia" }, { 0x49, "Malaysia" }, { 0x4A, "Singapore" },
            { 0x4B, "Thailand" }, { 0x4C, "Vietnam" }, { 0x4D, "Philippines" }, { 0xFE, "Custom" }
        };

        public object Tag { get; set; }

        public abstract RFIDStatus Reboot();

        // The stand-in's read streams have no receive timeout to reset.
        public void ResetReceiveTimeout() { }

        public static string GetRegionName(byte regionCode) => regions[regionCode];

        public static byte GetRegionCode(string regionName) => regions.First(r => r.Value == regionName).Key;

        public static string[] GetRegionNameList(MODULE_TYPE modType) => regions.Values.ToArray();
    }
}
