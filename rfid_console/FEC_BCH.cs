using System;
using System.Linq;

namespace rfid_console
{
	// Shortened binary BCH code over GF(2^7), primitive polynomial x^7 + x^3 + 1. A word is n bits, the
	// first dataSize bits are data and the rest check bits; t = (n - dataSize) / 7 bit errors are corrected
	// (96/68: 28 check bits, t = 4, designed distance 9). Bit i (high bit of byte 0 first) is the coefficient
	// of x^(n-1-i), so the data sits in x^(n-1)..x^(n-dataSize) and the check bits below.
	public class FEC_BCH
	{
		const int Q = 127;
		readonly int n, symbolSize, dataSize, t;
		readonly int[] exp = new int[2 * Q], log = new int[Q + 1];
		int[] gen = { 1 };	// generator polynomial, gen[i] is the coefficient of x^i

		public FEC_BCH(int n, int symbolSize, int dataSize)
		{
			this.n = n;
			this.symbolSize = symbolSize;
			this.dataSize = dataSize;
			t = (n - dataSize) / 7;
			for (int i = 0, a = 1; i < 2 * Q; i++, a = (a << 1) ^ ((a & 0x40) != 0 ? 0x89 : 0))
			{
				exp[i] = a;
				if (i < Q)
					log[a] = i;
			}
			// The product of (x + alpha^e) over the cyclotomic cosets of alpha^1, alpha^3 .. alpha^(2t-1)
			// is the product of their minimal polynomials, so every coefficient comes out 0 or 1.
			bool[] root = new bool[Q];
			for (int j = 1; j < 2 * t; j += 2)
				for (int e = j; !root[e]; e = e * 2 % Q)
				{
					root[e] = true;
					int[] g = new int[gen.Length + 1];
					for (int i = 0; i < gen.Length; i++)
					{
						g[i + 1] ^= gen[i];
						g[i] ^= Mul(gen[i], exp[e]);
					}
					gen = g;
				}
		}

		int Mul(int a, int b)
		{
			return (a == 0 || b == 0) ? 0 : exp[log[a] + log[b]];
		}

		static int Bit(byte[] w, int i)
		{
			return (w[i >> 3] >> (7 - (i & 7))) & 1;
		}

		static void Flip(byte[] w, int i)
		{
			w[i >> 3] ^= (byte)(0x80 >> (i & 7));
		}

		// S_j = c(alpha^j), j = 1 .. 2t
		int[] Syndromes(byte[] w)
		{
			int[] s = new int[2 * t];
			for (int i = 0; i < n; i++)
				if (Bit(w, i) == 1)
					for (int j = 0; j < 2 * t; j++)
						s[j] ^= exp[(j + 1) * (n - 1 - i) % Q];
			return s;
		}

		/// <summary>
		/// Takes the n-bit word (data in its first dataSize bits, the rest ignored) and returns the whole
		/// code word: the same data bits followed by the check bits.
		/// </summary>
		public void encode(byte[] dataIn, out byte[] codeWord)
		{
			int r = n - dataSize;
			int[] rem = new int[r];	// remainder of data(x) * x^r divided by gen(x)
			codeWord = new byte[(n + 7) / 8];
			for (int i = 0; i < dataSize; i++)
			{
				int bit = Bit(dataIn, i), fb = bit ^ rem[r - 1];
				if (bit == 1)
					Flip(codeWord, i);
				for (int j = r - 1; j > 0; j--)
					rem[j] = rem[j - 1] ^ (fb & gen[j]);
				rem[0] = fb & gen[0];
			}
			for (int j = 0; j < r; j++)
				if (rem[r - 1 - j] == 1)
					Flip(codeWord, dataSize + j);
		}

		/// <summary>
		/// Corrects up to t bit errors in the first n bits of dataIn. decoded is the corrected word,
		/// bitErrorsCorrected the number of bits flipped (-1 and the word as read when it cannot be
		/// corrected), symbolErrorsDetected the count of corrected bits in each symbolSize-bit symbol.
		/// </summary>
		public void decode(byte[] dataIn, out byte[] decoded, out int bitErrorsCorrected, out byte[] symbolErrorsDetected)
		{
			decoded = new byte[(n + 7) / 8];
			Array.Copy(dataIn, decoded, decoded.Length);
			symbolErrorsDetected = new byte[n / symbolSize];
			int[] s = Syndromes(decoded);

			// Berlekamp-Massey: lam is the error locator; b holds x^m * B(x) / d_B, shifted each step.
			int[] lam = new int[2 * t + 2], b = new int[2 * t + 2];
			lam[0] = b[0] = 1;
			int L = 0;
			for (int k = 0; k < 2 * t; k++)
			{
				int d = s[k];
				for (int i = 1; i <= L; i++)
					d ^= Mul(lam[i], s[k - i]);
				Array.Copy(b, 0, b, 1, b.Length - 1);
				b[0] = 0;
				if (d == 0)
					continue;
				int[] old = (int[])lam.Clone();
				for (int i = 0; i < lam.Length; i++)
					lam[i] ^= Mul(d, b[i]);
				if (2 * L <= k)
				{
					L = k + 1 - L;
					for (int i = 0; i < b.Length; i++)
						b[i] = Mul(old[i], exp[Q - log[d]]);
				}
			}

			// Chien search over the n positions of the shortened code: bit i is in error when
			// lam(alpha^-(n-1-i)) = 0.
			byte[] word = (byte[])decoded.Clone();
			int found = 0;
			for (int i = 0; i < n && L <= t; i++)
			{
				int p = n - 1 - i, v = 0;
				for (int j = 0; j <= L; j++)
					v ^= Mul(lam[j], exp[(Q - p * j % Q) % Q]);
				if (v == 0)
				{
					Flip(word, i);
					symbolErrorsDetected[i / symbolSize]++;
					found++;
				}
			}
			if (L > t || found != L || Syndromes(word).Any(x => x != 0))
			{
				Array.Clear(symbolErrorsDetected, 0, symbolErrorsDetected.Length);
				bitErrorsCorrected = -1;
				return;
			}
			decoded = word;
			bitErrorsCorrected = L;
		}
	}
}
