using System;
using System.Text;

namespace Telrotia.Validation
{
    /// <summary>
    /// This class implements the TEA encryption engine using the
    /// key specified to the TeaEncryptor constructor.
    /// </summary>
    public class TeaEncryptor : IEncryptionEngine
    {
        private static int DELTA = unchecked((int)0x9e3779b9);

        private int n = 32; // 32 rounds

        private static int sum = unchecked((int)0xc6ef3720);
        private int[] k = new int[4]; // key

        /// <summary>
        /// Constructor with a specified key
        /// </summary>
        /// <param name="key">Key to be used in the encryption</param>
        public TeaEncryptor(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (key.Length < 16)
                throw new ArgumentException("Key has less than the required 16 bytes");

            // Convert the byte array into int array used by TEA
            int j = 0;
            for (int i = 0; i < 4; i++)
                k[i] = key[j++] & 0xff | (key[j++] & 0xff) << 8 | (key[j++] & 0xff) << 16 | (key[j++] & 0xff) << 24;
        }

        /// <summary>
        /// Constructor with a specified key
        /// </summary>
        /// <param name="key">Key to be used in the encryption</param>
        public TeaEncryptor(string key) : this(Encoding.Default.GetBytes(key))
        {
        }

        /// <summary>
        /// Encrypts the data "clear" using a TEA
        /// </summary>
        /// <param name="clear">Data to be encrypted</param>
        /// <returns>An array of bytes containing the encrypted data plus a header</returns>
        public byte[] Encrypt(byte[] clear)
        {
            // Calculate the number of ints required so that there
            // will be a multiple of 2 for the crypto and so that 
            // there will always be enough bytes to hold the 
            // original length of clear. The +1 here is for the header.
            int numQuads = ((clear.Length / 8) + (clear.Length % 8 != 0 ? 1 : 0)) * 2;
            int[] tea = new int[numQuads + 1];

            // Set the length and copy the data into the blocks
            tea[0] = clear.Length;
            EncodeBlock(clear, tea, 1);

            // Encode all the blocks
            Encode(tea);

            // The header followed by the encoded blocks
            return Convert(tea, 0, tea.Length * 4);
        }

        /// <summary>
        /// Decrypts the data using the TEA
        /// </summary>
        /// <param name="data">The array of bytes to be decrypted</param>
        /// <returns>An array of bytes containing the decrypted data</returns>
        public byte[] Decrypt(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length % 4 != 0 || data.Length / 4 % 2 != 1)
                throw new ArgumentException("data length is not a multiple of 4 or number of quads is not odd");

            int[] tea = new int[data.Length / 4];
            EncodeBlock(data, tea, 0);
            Decode(tea);
            return Convert(tea, 1, tea[0]);
        }

        private void Encode(int[] z)
        {
            if (z.Length % 2 != 1)
                throw new ArgumentException("data length is not a multiple of 4 or number of quads is not odd");

            for (int j = 1; j < z.Length; j += 2)
            {
                int y, z_, sum_;
                int n_ = n;
                y = z[j];
                z_ = z[j + 1];
                sum_ = 0;
                while (n_-- > 0)
                {
                    sum_ += DELTA;
                    y += ((z_ << 4) + k[0] ^ z_) + (sum_ ^ z_ >> 5) + k[1];
                    z_ += ((y << 4) + k[2] ^ y) + (sum_ ^ y >> 5) + k[3];
                }
                z[j] = y;
                z[j + 1] = z_;
            }
        }

        private void Decode(int[] z)
        {
            if (z.Length % 2 != 1)
                throw new ArgumentException("data length is not a multiple of 4 or number of quads is not odd");

            for (int j = 1; j < z.Length; j += 2)
            {
                int y, z_, sum_;
                int n_ = n;
                y = z[j];
                z_ = z[j + 1];
                sum_ = sum;
                while (n_-- > 0)
                {
                    z_ -= ((y << 4) + k[2] ^ y) + (sum_ ^ y >> 5) + k[3];
                    y -= ((z_ << 4) + k[0] ^ z_) + (sum_ ^ z_ >> 5) + k[1];
                    sum_ -= DELTA;
                }
                z[j] = y;
                z[j + 1] = z_;
            }
        }

        private void EncodeBlock(byte[] from, int[] to, int start)
        {
            if (start + from.Length / 4 > to.Length)
                throw new ArgumentException("data length is not a multiple of 4 or number of quads is not odd");

            int j = 0;
            int pos = 24;
            int toi = start;
            if (toi < to.Length) to[toi] = 0;
            while (j < from.Length)
            {
                to[toi] |= (from[j] & 0xff) << pos;

                if (pos == 0)
                {
                    pos = 24;
                    toi++;
                    if (toi < to.Length) to[toi] = 0;
                }
                else
                    pos -= 8;
                j++;
            }
        }

        private byte[] Convert(int[] from, int start, int len)
        {
            if (len > (from.Length - start) * 4)
                throw new ArgumentException("data length is not a multiple of 4 or number of quads is not odd");

            byte[] to = new byte[len];
            int fromi = start;
            int j = 0;
            for (int toi = 0; toi < len; toi++)
            {
                to[toi] = (byte)((from[fromi] >> (24 - 8 * j)) & 0xff);
                j++;
                if (j == 4)
                {
                    j = 0;
                    fromi++;
                }
            }
            return to;
        }
    }
}
