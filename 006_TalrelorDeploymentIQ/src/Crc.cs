/*
 * Computes MD5, SHA1, CRC16 or CRC32 digests of files, streams and text and holds them as byte arrays that
 * compare by content. Text is hashed through its strict ASCII bytes, or through its UTF-16 bytes
 * when any character is outside ASCII, so the string overloads and GetHashValue depend on
 * GetBytes. ToString writes the bytes as uppercase hex with no separators, which is the form Parse
 * reads back. The equality members compare those bytes one by one.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.ComponentModel;

namespace Talrelor.Deployment.IQ
{
    public class Crc : IEquatable<Crc>, IEquatable<byte[]>
    {
        public enum CrcAlgorithm
        {
            MD5,
            SHA1,
            None,
            CRC16,
            CRC32
        }

        /// <summary>
        /// Parse never sets this, so a parsed value reports MD5, the enum's first member, whatever
        /// produced the hex.
        /// </summary>
        CrcAlgorithm algorithm;
        public CrcAlgorithm Algorithm { get { return algorithm; } private set { algorithm = value; } }

        byte[] value;
        public byte[] Value { get { return value; } internal set { this.value = value; } }

        public static Crc Generate(string filename)
        {
            return Crc.Generate(filename, CrcAlgorithm.MD5);
        }
        public static Crc Generate(Stream stream)
        {
            return Crc.Generate(stream, CrcAlgorithm.MD5);
        }

        public static Crc Generate(string filename, CrcAlgorithm algorithm)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                return Generate(fs, algorithm);
        }

        /// <summary>
        /// Always uses MD5 on the bytes from GetBytes, so the same ASCII text always gives the same
        /// digest.
        /// </summary>
        public static Crc GenerateFromString(string data)
        {
            using (var stream = new MemoryStream(GetBytes(data)))
                return Generate(stream);
        }

        public static string GetHashValue(string data)
        {
            var crc = GenerateFromString(data);
            return crc == null ? null : crc.ToString();
        }

        /// <summary>
        /// Reads two hex digits per byte: "0A1B" gives length 2 and bytes 0x0A, 0x1B. An odd final
        /// character is dropped by the integer division, and a non-hex pair throws from
        /// Convert.ToByte.
        /// </summary>
        public static Crc Parse(string str)
        {
            Crc crc = new Crc();
            int ret = str.Length / 2;
            crc.Value = new Byte[ret];
            for (int i = 0; i < ret; i++)
                crc.Value[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
            return crc;
        }
 
        private static Crc Generate(Stream stream, CrcAlgorithm algorithm)
        {
            Crc crc = new Crc();
            crc.Algorithm = algorithm;
            HashAlgorithm hash = null;
            switch (algorithm)
            {
                case CrcAlgorithm.MD5: hash = new MD5CryptoServiceProvider(); break;
                case CrcAlgorithm.SHA1: hash = new SHA1CryptoServiceProvider(); break;
                case CrcAlgorithm.CRC16: hash = new CrcHash(16); break;
                case CrcAlgorithm.CRC32: hash = new CrcHash(32); break;
                // None reads nothing from the stream and stores a single zero byte, so all None
                // values are equal to one another.
                case CrcAlgorithm.None: crc.Value = new byte[] {0}; break; 
                default: throw new InvalidEnumArgumentException("algorithm", (int)algorithm, algorithm.GetType());
            }
            if (hash != null)
            {
                hash.Initialize();
                // ComputeHash reads from the stream's current position to its end.
                crc.value = hash.ComputeHash(stream);
                hash.Clear();
                hash.Dispose();
            }
            return crc;
        }

        private static Byte[] GetBytes(string data)
        {
            // Strict ASCII throws instead of substituting a character, so any non-ASCII character
            // is caught below and the whole string is encoded as UTF-16 instead: "ab" gives 2
            // bytes, while "aé" gives 4.
            var encoding = Encoding.GetEncoding(
                           Encoding.ASCII.CodePage,
                           new EncoderExceptionFallback(),
                           new DecoderExceptionFallback());

            byte[] asciiBytes;

            try
            {
                asciiBytes = encoding.GetBytes(data);
            }

            catch (EncoderFallbackException)
            {
                encoding = Encoding.Unicode;
                asciiBytes = encoding.GetBytes(data);
            }
            return asciiBytes;
        }

        public bool Equals(byte[] other)
        {
            // Two missing values count as equal; otherwise the lengths must match before the bytes
            // are compared in order.
            if (Value == null && other == null) return true;

            if (Value == null && other != null) return false;

            if (Value != null && other == null) return false;

            if (!(Value.Length == other.Length)) return false;

            for (int i = 0; i < this.Value.Length; i++)
                if (Value[i] != other[i]) return false;

            return true;
        }

        public bool Equals(Crc other)
        {
            if (other == null) return false;

            return Equals(other.Value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Crc;
            if (other != null) return this.Equals(other);

            var bytes = obj as byte[];
            if (bytes != null) return this.Equals(bytes);

            // An object that is neither a Crc nor a byte array falls back to reference equality,
            // which is false for any other object.
            return base.Equals(obj);
        }

        public static bool operator ==(Crc a, Crc b)
        {
            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(a, b)) return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null)) return false;

            return a.Equals(b);
        }

        public static bool operator !=(Crc a, Crc b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            if (Value == null) return 0;
            int hash = 17;
            foreach (var b in Value)
                hash = unchecked(hash * 31 + b);
            return hash;
        }
        public override String ToString()
        {
            // BitConverter yields "0A-1B"; removing the dashes gives "0A1B", the form Parse
            // accepts.
            return BitConverter.ToString(Value).Replace("-", string.Empty); ;
        }

        /// <summary>
        /// Table-driven reflected CRC as a HashAlgorithm: CRC-16/ARC (polynomial 0xA001, start 0)
        /// or CRC-32 (IEEE 802.3: polynomial 0xEDB88320, start and final xor 0xFFFFFFFF). The value
        /// is given most significant byte first, so the CRC-32 of "123456789" is CBF43926.
        /// </summary>
        private sealed class CrcHash : HashAlgorithm
        {
            private readonly uint[] table = new uint[256];
            private readonly uint start;
            private readonly int size;
            private uint crc;

            public CrcHash(int width)
            {
                uint poly = width == 16 ? 0xA001u : 0xEDB88320u;
                start = width == 16 ? 0u : 0xFFFFFFFFu;
                size = width / 8;
                HashSizeValue = width;
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ poly : c >> 1;
                    table[i] = c;
                }
                Initialize();
            }

            public override void Initialize()
            {
                crc = start;
            }

            protected override void HashCore(byte[] array, int ibStart, int cbSize)
            {
                for (int i = ibStart; i < ibStart + cbSize; i++)
                    crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
            }

            protected override byte[] HashFinal()
            {
                // The final xor equals the start value for both widths.
                uint v = crc ^ start;
                var result = new byte[size];
                for (int i = 0; i < size; i++) result[i] = (byte)(v >> (8 * (size - 1 - i)));
                return result;
            }
        }
    }
}
