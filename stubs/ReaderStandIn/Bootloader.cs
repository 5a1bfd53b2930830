// Stands in for a reader's bootloader, the counterpart of CodeUpdater (AsyncRFIDReader/CodeUpdater.cs) on
// UDP port 3986 of the reader's address. It answers only while the reader is in UPD (application update, after
// EnterBootloaderMode) or BLU (bootloader/bootstrap update, after EnterBootloaderProgrammingMode or
// EnterBootstrapProgrammingMode). Packets: SOH, the DLE-stuffed body [command][payload][XModem CRC-16, low byte first],
// EOT; a packet whose CRC does not match gets no answer. The flash image covers main flash from 0x9D000000 (bootloader
// below 0x9D050000, application above) and boot flash from 0x9FC00000 (bootstrap); unprogrammed bytes read 0xFF.
//   READ_BL_VERSION  answers the version 2.5.
//   ERASE_FLASH      fills the part being updated with 0xFF (application, bootloader or bootstrap).
//   PROGRAM_FLASH    writes Intel HEX records (checksums checked) at their addresses, with extended segment and
//                    linear address records as CodeUpdater reads them and its KSEG0 mapping (address | 0x80000000).
//   READ_CRC         answers the CRC of the image over [start, start + length); for a bootstrap update it answers
//                    0x0001 when that CRC equals the expected one, as CodeUpdater expects.
//   START_APPLICATION  back to OpMode APP, no answer. After an application update the reader's version becomes the
//                    first build string (like B.21.05.01.51) found in the programmed application, if any.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ReaderStandIn
{
    partial class Reader
    {
        const byte SOH = 0x01, EOT = 0x04, DLE = 0x10;
        const uint MainFlash = 0x9D000000, BootFlash = 0x9FC00000, AppStart = 0x50000;
        readonly byte[] Main = Enumerable.Repeat((byte)0xFF, 0x200000).ToArray(), Boot = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();
        uint ExtLin, ExtSeg;

        void Bootloader(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] p = udp.Receive(ref from), reply;
                lock (G)
                    try { reply = Command(Unframe(p)); }
                    catch (Exception) { reply = null; }     // a malformed packet gets no answer
                if (reply != null) { byte[] f = Frame(reply); udp.Send(f, f.Length, from); }
            }
        }

        static List<byte> Unframe(byte[] p)
        {
            var b = new List<byte>();
            for (int i = p.Length > 0 && p[0] == SOH ? 1 : 0; i < p.Length && p[i] != EOT; i++)
            {
                if (p[i] == DLE && ++i == p.Length) break;
                b.Add(p[i]);
            }
            return b;
        }

        static byte[] Frame(byte[] body)
        {
            ushort crc = Crc(i => body[i], (uint)body.Length);
            var f = new List<byte> { SOH };
            foreach (byte x in body.Concat(new[] { (byte)crc, (byte)(crc >> 8) }))
            {
                if (x == SOH || x == EOT || x == DLE) f.Add(DLE);
                f.Add(x);
            }
            f.Add(EOT);
            return f.ToArray();
        }

        byte[] Command(List<byte> b)
        {
            int n = b.Count - 2;
            if (n < 1 || (OpMode != "UPD" && OpMode != "BLU") || Crc(i => b[(int)i], (uint)n) != (b[n] | b[n + 1] << 8)) return null;
            switch (b[0])
            {
                case 1: return new byte[] { 1, BlMajor, BlMinor };
                case 2:
                    if (Target == "bs") Fill(Boot, 0, Boot.Length);
                    else if (Target == "bl") Fill(Main, 0, (int)AppStart);
                    else Fill(Main, (int)AppStart, Main.Length - (int)AppStart);
                    ExtLin = ExtSeg = 0;
                    return new byte[] { 2 };
                case 3:
                    for (int p = 1; p < n; p += 5 + b[p])
                    {
                        int len = b[p];
                        if (p + 5 + len > n || Enumerable.Range(p, 5 + len).Sum(i => b[i]) % 256 != 0) return null;
                        int type = b[p + 3];
                        if (type == 0)
                        {
                            uint a = (uint)(b[p + 1] << 8 | b[p + 2]) + ExtLin + ExtSeg | 0x80000000;
                            for (int i = 0; i < len; i++) Poke(a + (uint)i, b[p + 4 + i]);
                        }
                        else if (type == 2) { ExtSeg = (uint)(b[p + 4] << 12 | b[p + 5] << 4); ExtLin = 0; }
                        else if (type == 4) { ExtLin = (uint)(b[p + 4] << 24 | b[p + 5] << 16); ExtSeg = 0; }
                        else ExtLin = ExtSeg = 0;
                    }
                    return new byte[] { 3 };
                case 4:
                    {
                        uint start = BitConverter.ToUInt32(b.ToArray(), 1), len = BitConverter.ToUInt32(b.ToArray(), 5);
                        ushort crc = Crc(i => Peek(start + i), len);
                        if (Target == "bs" && crc == (b[9] | b[10] << 8)) crc = 1;
                        return new byte[] { 4, (byte)crc, (byte)(crc >> 8) };
                    }
                case 5:
                    if (Target == "app")
                    {
                        Match m = Regex.Match(Encoding.GetEncoding(28591).GetString(Main, (int)AppStart, Main.Length - (int)AppStart), @"[ABC]\.\d\d\.\d\d\.\d\d\.\d\d");
                        if (m.Success) Version = m.Value;
                    }
                    OpMode = "APP"; Target = "";
                    return null;
            }
            return null;
        }

        static void Fill(byte[] f, int at, int n) { for (int i = at; i < at + n; i++) f[i] = 0xFF; }

        // Programming flash only clears bits, as the device's flash does: unerased bytes keep their zeros.
        void Poke(uint a, byte v)
        {
            if (a - MainFlash < Main.Length) Main[a - MainFlash] &= v;
            else if (a - BootFlash < Boot.Length) Boot[a - BootFlash] &= v;
        }

        byte Peek(uint a) => a - MainFlash < Main.Length ? Main[a - MainFlash] : a - BootFlash < Boot.Length ? Boot[a - BootFlash] : (byte)0xFF;

        // XModem CRC-16: polynomial 0x1021, start value 0 (the same as CodeUpdater's nibble-table version).
        static ushort Crc(Func<uint, byte> at, uint n)
        {
            ushort c = 0;
            for (uint i = 0; i < n; i++)
            {
                c ^= (ushort)(at(i) << 8);
                for (int k = 0; k < 8; k++) c = (ushort)((c & 0x8000) != 0 ? c << 1 ^ 0x1021 : c << 1);
            }
            return c;
        }
    }
}
