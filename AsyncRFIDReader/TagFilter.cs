/*
 * Plain holder of filter settings, all public fields defaulting to zero.
 */
namespace AsyncRFIDReader
{
    public class TagFilter
    {
        public byte bank = 0;
        public ushort startBit = 0;
        public ushort filterBitLength = 0;
        /// <summary>
        /// Preallocated 100-byte buffer, room for at most 800 bits.
        /// </summary>
        public byte[] mask = new byte[100];
    }
}
