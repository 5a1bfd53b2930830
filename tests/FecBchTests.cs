/*
 * Checks the FEC_BCH codec that the console uses on EPC words. Encoding keeps the data bits and
 * yields a word with zero remainder, and decoding corrects one to four flipped bits and reports
 * them per 4-bit symbol. Words with five to eight flips are mostly refused. Random is seeded, so
 * every run draws the same words and error positions.
 */
using System;
using System.Linq;
using rfid_console;
using Xunit;

namespace Tests
{
	public class FecBchTests
	{
		static readonly FEC_BCH Fec = new FEC_BCH(96, 4, 68);

		static byte[] Encode(byte[] data)
		{
			byte[] word;
			Fec.encode(data, out word);
			return word;
		}

		// Reads a 12-byte word as the console does: 8 EPC words in 16 bytes, the last 4 zero.
		static int Decode(byte[] word, out byte[] decoded, out byte[] symbols)
		{
			int count;
			// decode returns the number of corrected bits, or a negative number when it refuses
			// the word.
			Fec.decode(word.Concat(new byte[4]).ToArray(), out decoded, out count, out symbols);
			return count;
		}

		[Fact]
		public void Encode_KeepsDataBitsAndGivesACodeWord()
		{
			byte[] data = { 0x30, 0x14, 0x25, 0x6B, 0x9C, 0x00, 0xDE, 0xAD, 0xB0, 0, 0, 0 };
			byte[] word = Encode(data);
			Assert.Equal(data.Take(8), word.Take(8));
			Assert.Equal(data[8] & 0xF0, word[8] & 0xF0);
			// S1 = c(alpha) = 0 exactly when x^7 + x^3 + 1 divides c(x).
			int r = 0;
			// This is long division of the 96 bits, most significant bit first. Each bit is
			// shifted in, and once bit 7 is set, the XOR with 0x89 clears it, leaving a 7-bit
			// remainder.
			for (int i = 0; i < 96; i++)
				if (((r = (r << 1) | ((word[i / 8] >> (7 - i % 8)) & 1)) & 0x80) != 0)
					r ^= 0x89;
			Assert.Equal(0, r);
			byte[] decoded, symbols;
			Assert.Equal(0, Decode(word, out decoded, out symbols));
			Assert.Equal(word, decoded);
		}

		[Fact]
		public void Decode_CorrectsOneToFourBitErrors()
		{
			Random rnd = new Random(1);
			for (int n = 0; n < 400; n++)
			{
				byte[] data = new byte[12], decoded, symbols;
				rnd.NextBytes(data);
				byte[] word = Encode(data), bad = (byte[])word.Clone();
				// The positions are distinct because they come from a shuffle; 1 + n % 4 gives 1,
				// 2, 3 and 4 errors in turn.
				int[] pos = Enumerable.Range(0, 96).OrderBy(x => rnd.Next()).Take(1 + n % 4).ToArray();
				foreach (int p in pos)
					bad[p / 8] ^= (byte)(0x80 >> (p % 8));
				Assert.Equal(pos.Length, Decode(bad, out decoded, out symbols));
				Assert.Equal(word, decoded);
				// symbols holds one error count for each 4-bit symbol, 24 for 96 bits. For
				// example, flips at bits 13 and 14 give symbol 3 a count of 2.
				Assert.Equal(Enumerable.Range(0, 24).Select(s => pos.Count(p => p / 4 == s)), symbols.Select(x => (int)x));
			}
		}

		[Fact]
		public void Decode_FiveOrMoreErrors_AreRefusedOrGiveAnotherCodeWord()
		{
			Random rnd = new Random(2);
			int refused = 0;
			for (int n = 0; n < 400; n++)
			{
				byte[] data = new byte[12], decoded, symbols, again;
				rnd.NextBytes(data);
				byte[] bad = Encode(data);
				foreach (int p in Enumerable.Range(0, 96).OrderBy(x => rnd.Next()).Take(5 + n % 4))
					bad[p / 8] ^= (byte)(0x80 >> (p % 8));
				int count = Decode(bad, out decoded, out symbols);
				if (count < 0)
				{
					refused++;
					// A refused word comes back unchanged.
					Assert.Equal(bad, decoded);
					continue;
				}
				// A corrected word is a code word within 4 bits of what was read, never the claim of one.
				Assert.InRange(count, 0, 4);
				Assert.Equal(count, bad.Zip(decoded, (a, b) => Convert.ToString(a ^ b, 2).Count(c => c == '1')).Sum());
				Assert.Equal(0, Decode(decoded, out again, out symbols));
			}
			// At least 361 of the 400 words with 5 to 8 errors must be refused.
			Assert.True(refused > 360, refused + " of 400 refused");
		}
	}
}
