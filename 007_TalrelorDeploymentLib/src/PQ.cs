namespace Talrelor.Deployment.Lib
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// A class to be used for pseudo encryption requirements.  It is not to be considered secure against the world as
    /// there are ways to decrypt the encrypted data should the source code be acquired from a philanderer.
    /// </summary>
    public static class PQ
    {
        static PQ()
        {
            byte[] seed = { 0, 0, 0, 0, 0, 0, 0, 0 };
            ComputeKeys(seed, out secretKey, out iniVector);
        }
        private static readonly byte[] secretKey;

        private static readonly byte[] iniVector;

        /// <summary>
        /// Takes a byte seed and computes the DES secret key and initial vector.
        /// </summary>
        /// <param name="seed">Seed byte array.  Must be 8 bytes long.</param>
        /// <param name="key">Secret key array.</param>
        /// <param name="vector">Initial vector array.</param>
        private static void ComputeKeys(byte[] seed, out byte[] key, out byte[] vector)
        {
            if (seed.Length != 8)
                throw new ArgumentOutOfRangeException("seed", seed.Length, "Seed must be exactly 8 bytes");

            byte[] array;
            using (SHA1CryptoServiceProvider shaCsp = new SHA1CryptoServiceProvider())
            {
                array = shaCsp.ComputeHash(seed);
            }
            key = new byte[seed.Length];
            vector = new byte[seed.Length];
            int iOffset = 0;
            for (; iOffset < seed.Length; iOffset++)
                key[iOffset] = array[iOffset];
            for (; iOffset < (seed.Length * 2); iOffset++)
                vector[iOffset - seed.Length] = array[iOffset];
        }

        /// <summary>
        /// Encrypts a string.
        /// </summary>
        /// <param name="data">The string value to be encrypted.</param>
        /// <returns>Returns a Base64 encoded string phrase.</returns>
        public static string Serialize(string data)
        {
            Encoding encoding;
            byte[] dataBytes = GetBytes(data, out encoding);
            byte[] encryptedData = Serialize(dataBytes, secretKey, iniVector, encoding);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Encrypts string data using a seed.
        /// </summary>
        /// <param name="data">Data to encrypt.</param>
        /// <param name="seed">Seed to use for the secret keys.</param>
        /// <returns>Returns a Base64 encoded string phrase.</returns>
        public static string Serialize(string data, string seed)
        {
            byte[] seedBytes = Encoding.ASCII.GetBytes(seed); // should be ascii only bit
            byte[] tmpKey, tmpVector;
            ComputeKeys(seedBytes, out tmpKey, out tmpVector);

            Encoding encoding;
            byte[] dataBytes = GetBytes(data, out encoding);
            byte[] encryptedData = Serialize(dataBytes, tmpKey, tmpVector, encoding);
            return Convert.ToBase64String(encryptedData);
        }
        /// <summary>
        /// Encrypts a byte array.
        /// </summary>
        /// <param name="data">The byte array to be encrypted.</param>
        /// <returns>Returns a byte encrypted array with padding where available.</returns>
        private static byte[] Serialize(byte[] data, byte[] key, byte[] vector, Encoding encoding)
        {
            byte[] returnBytes;
            using (DESCryptoServiceProvider desService = new DESCryptoServiceProvider())
            {
                using (ICryptoTransform encryptor = desService.CreateEncryptor(key, vector))
                {
                    using (MemoryStream memStream = new MemoryStream(data.Length))
                    {
                        using (var cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
                        {
                            if (!encoding.IsSingleByte)
                            {
                                byte[] preamble = encoding.GetPreamble();
                                cryptoStream.Write(preamble, 0, preamble.Length);
                            }
                            cryptoStream.Write(data, 0, data.Length);
                            cryptoStream.FlushFinalBlock();
                            returnBytes = new byte[memStream.Position];
                            memStream.Position = 0;
                            memStream.Read(returnBytes, 0, returnBytes.Length);
                            cryptoStream.Close();
                        }
                    }
                }
            }
            return returnBytes;
        }

        private static byte[] GetBytes(string data, out Encoding encoding)
        {
            encoding = Encoding.GetEncoding(Encoding.ASCII.CodePage, new EncoderExceptionFallback(), new DecoderExceptionFallback());
            byte[] bytes;
            try
            {
                bytes = encoding.GetBytes(data);
            }
            catch (EncoderFallbackException)
            {
                encoding = Encoding.Unicode;
                bytes = encoding.GetBytes(data);
            }
            return bytes;
        }

        /// <summary>
        /// Decrypts a string.
        /// </summary>
        /// <param name="data">The Base64 encoded DES encrypted string to be decrypted.</param>
        /// <returns>Returns the original un-encrypted string.</returns>
        public static string Deserialize(string data)
        {
            char[] dataChars = data.ToCharArray();
            byte[] serialized = Convert.FromBase64CharArray(dataChars, 0, dataChars.Length);
            return Deserialize(serialized, secretKey, iniVector);
        }

        /// <summary>
        /// Decrypts a string using a specific seed.
        /// </summary>
        /// <param name="data">The string to decrypt.</param>
        /// <param name="seed">The seed to use to generate the secret keys.</param>
        /// <returns>The source string that has been decrypted.</returns>
        public static string Deserialize(string data, string seed)
        {
            byte[] seedBytes = Encoding.ASCII.GetBytes(seed);
            byte[] tmpKey, tmpVector;
            ComputeKeys(seedBytes, out tmpKey, out tmpVector);
            char[] dataChars = data.ToCharArray();
            byte[] serialized = Convert.FromBase64CharArray(dataChars, 0, dataChars.Length);
            return Deserialize(serialized, tmpKey, tmpVector);
        }

        /// <summary>
        /// Decrypts a byte array.
        /// </summary>
        /// <param name="data">The byte array to decrypt.</param>
        /// <returns>Returns a string rebuilt from the decrypted byte array.</returns>
        private static string Deserialize(byte[] data, byte[] key, byte[] vector)
        {
            string returnVal;
            using (DESCryptoServiceProvider desService = new DESCryptoServiceProvider())
            {
                using (ICryptoTransform decryptor = desService.CreateDecryptor(key, vector))
                {
                    using (MemoryStream memStream = new MemoryStream(data.Length))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
                        {
                            memStream.Write(data, 0, data.Length);
                            memStream.Position = 0;
                            using (StreamReader reader = new StreamReader(cryptoStream, true))
                            {
                                returnVal = reader.ReadToEnd();
                            }
                            cryptoStream.Close();
                        }
                    }
                }
            }
            return returnVal;
        }
    }
}
