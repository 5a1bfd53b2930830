// Stands in for the RFID tags in the readers' field, loaded from the tag file and shared by all readers: Gen2
// memory banks (0 = kill password then access password, 1 = CRC, PC, EPC, 2 = TID, 3 = user), locks, kill,
// Select-style filters. accessError codes of this stand-in: 1 = no live tag matches the filter, 2 = wrong
// password, 3 = memory overrun (words outside the bank), 4 = memory locked (a locked bank while the tag is not
// secured, a lock without the secured state, any TID write).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReaderStandIn
{
    class Tag
    {
        public ushort[][] Bank = new ushort[4][];
        public int Locks;       // locked: 1 kill password, 2 access password, 4 EPC bank, 8 user bank
        public bool Killed;
        public int Index;

        // A line: EPC, TID, user memory, access password, kill password (hex, blank- or comma-separated).
        public static List<Tag> Load(string file)
        {
            var tags = new List<Tag>();
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")))
            {
                string[] f = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                string F(int i) => i < f.Length ? f[i] : "";
                uint acc = Convert.ToUInt32("0" + F(3), 16), kill = Convert.ToUInt32("0" + F(4), 16);
                ushort[] epc = Words(F(0));
                var t = new Tag { Index = tags.Count };
                t.Bank[0] = new[] { (ushort)(kill >> 16), (ushort)kill, (ushort)(acc >> 16), (ushort)acc };
                t.Bank[1] = new ushort[2 + Math.Max(epc.Length, 8)];    // EPC memory of at least 128 bits
                epc.CopyTo(t.Bank[1], 2);
                t.Bank[2] = Words(F(1));
                t.Bank[3] = Words(F(2));
                t.Bank[1][1] = (ushort)(epc.Length << 11 | (t.Bank[3].Length > 0 ? 0x0400 : 0));   // PC: EPC length, UMI
                t.Crc();
                tags.Add(t);
            }
            return tags;
        }

        static ushort[] Words(string hex) => Enumerable.Range(0, hex.Length / 4).Select(i => Convert.ToUInt16(hex.Substring(i * 4, 4), 16)).ToArray();

        public int EpcWords => Math.Min(Bank[1][1] >> 11, Bank[1].Length - 2);
        public string Epc => string.Concat(Bank[1].Skip(2).Take(EpcWords).Select(w => w.ToString("X4")));
        uint Pwd(int i) => (uint)(Bank[0][i * 2] << 16 | Bank[0][i * 2 + 1]);     // 0 kill, 1 access
        public bool Magnus => Bank[2].Length > 1 && Bank[2][0] == 0xE282 && Bank[2][1] >> 8 == 0x40;   // sensor tag

        // StoredCRC over PC and EPC as Gen2 computes it: CRC-16/CCITT, preset 0xFFFF, complemented.
        void Crc()
        {
            ushort c = 0xFFFF;
            foreach (ushort w in Bank[1].Skip(1).Take(1 + EpcWords))
                for (int b = 15; b >= 0; b--) c = (ushort)((c >> 15 ^ w >> b & 1) != 0 ? c << 1 ^ 0x1021 : c << 1);
            Bank[1][0] = (ushort)~c;
        }

        // The bank's bits from the offset on against the filter's bits, most significant first; length 0 matches all.
        public bool Matches(int bank, int off, int len, byte[] bits)
        {
            if (len == 0) return true;
            if (bank > 3 || off + len > Bank[bank].Length * 16 || bits == null || bits.Length * 8 < len) return false;
            for (int i = 0; i < len; i++)
                if ((Bank[bank][(off + i) / 16] >> 15 - (off + i) % 16 & 1) != (bits[i / 8] >> 7 - i % 8 & 1)) return false;
            return true;
        }

        // A nonzero password must be the tag's access password; a tag whose access password is 0 is always secured.
        byte Secure(uint pwd, out bool secured)
        {
            secured = Pwd(1) == 0 || pwd == Pwd(1);
            return (byte)(pwd != 0 && pwd != Pwd(1) ? 2 : 0);
        }

        // Reads words into data, or writes data's words; returns the accessError (0 = done).
        public byte Access(uint pwd, int bank, int start, int len, ref ushort[] data, bool write)
        {
            byte e = Secure(pwd, out bool secured);
            if (e != 0) return e;
            if (bank > 3 || start + len > Bank[bank].Length) return 3;
            int part = bank == 0 ? (start < 2 ? 1 : 0) | (start + len > 2 ? 2 : 0) : bank == 1 ? 4 : bank == 3 ? 8 : 0;
            bool locked = (Locks & part) != 0 && !secured;
            if (bank == 0 && locked) return 4;      // locked passwords are neither read nor written
            if (!write) { data = Bank[bank].Skip(start).Take(len).ToArray(); return 0; }
            if (locked || bank == 2) return 4;
            Array.Copy(data, 0, Bank[bank], start, len);
            if (bank == 1) Crc();
            return 0;
        }

        // states: kill, access, EPC, user; each 1 = lock, 2 = unlock, 0 = unchanged. Needs the secured state.
        public byte Lock(uint pwd, int[] states)
        {
            byte e = Secure(pwd, out bool secured);
            if (e != 0 || !secured) return e != 0 ? e : (byte)4;
            for (int i = 0; i < 4; i++)
                Locks = (states[i] & 1) != 0 ? Locks | 1 << i : (states[i] & 2) != 0 ? Locks & ~(1 << i) : Locks;
            return 0;
        }

        // Gen2 kills only with the tag's nonzero kill password.
        public byte Kill(uint pwd)
        {
            if (pwd == 0 || pwd != Pwd(0)) return 2;
            Killed = true;
            return 0;
        }
    }
}
