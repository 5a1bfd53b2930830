// Stand-in for the maker's native EPIC codec (the P/Invoke wrappers Codec0 and Codec1). The codec
// is not to be had: the customer-key check is a licence check, so this stand-in refuses every key
// and decodes nothing.
using System;
using System.Text;

namespace rfid_console
{
	public class Codec0
	{
		public void CallCodecInit(IntPtr customerKeyFilename) { }
		public bool CallCodecIsValid() => false;
		// 1: no key (the console shows results 1 to 5 as sensor status 0x81 to 0x85, 0x81 = NO KEY)
		public int CallUTIL_FECDecode(byte[] data, uint wordSize, StringBuilder output, int outputSize, int format) => 1;
	}

	public class Codec1
	{
		public void CallCodecInit(IntPtr customerKeyFilename) { }
		public bool CallCodecIsValid() => false;
		public int CallUTIL_FECDecode(byte[] data, byte[] epicData, int[] numErrors, byte[] bchData) => 1;
	}
}
