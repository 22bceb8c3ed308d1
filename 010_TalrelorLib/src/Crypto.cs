using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talrelor.Lib
{
    /// <summary>
    /// Provides may types of encryption and decryption functionality
    /// </summary>
    public static class Crypto
    {
        private static byte[] seed = { 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4c, 0x44 };
        private static byte[] secretKey, iniVector;

        /// <summary>
        /// Initializes the <see cref="T:Talrelor.Lib.Crypto"/> class.
        /// </summary>
        static Crypto()
        {
           	ComputeKeys(seed, out secretKey, out iniVector);
        }

        /// <summary>
        /// Computes the Keys (secret key and initialization vector) based on the seed
        /// </summary>
        /// <param name="seed">The seed.</param>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="iniVector">The ini vector.</param>
        private static void ComputeKeys(byte[] seed, out byte[] secretKey, out byte[] iniVector)
        {
            if (seed.Length != 8)
                throw new ArgumentOutOfRangeException("Seed must be exactly 8 bytes");

            byte[] sha1hash = null;
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
		        sha1hash = sha1.ComputeHash(seed);
		
		    secretKey = new byte[seed.Length];
		    iniVector = new byte[seed.Length];
		
		    int i;
		    for (i = 0 ; i < seed.Length ; i++)
                secretKey[i] = sha1hash[i];
	        for (i = seed.Length ; i < (seed.Length * 2) ; i++)
		        iniVector[i - seed.Length] = sha1hash[i];
        }

        /// <summary>
        /// Encrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Encrypted data</returns>
        public static string Encrypt(string data)
        {
            Encoding enc;
            byte[] bytes = GetBytes(data, out enc);
            byte[] encryptBytes = Encrypt(bytes, secretKey, iniVector, enc);
            return Convert.ToBase64String(encryptBytes);
        }

        /// <summary>
        /// Encrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="seed">Seed for generating the secretKey and iniVector</param>
        /// <returns>Encrypted data as string</returns>
        public static string Encrypt(string data, string seed)
        {
            byte[] skey, ivector;
            ComputeKeys(Encoding.ASCII.GetBytes(seed), out skey, out ivector);

            Encoding enc;
            byte[] bytes = GetBytes(data, out enc);
            byte[] encryptBytes = Encrypt(bytes, skey, ivector, enc);
            return Convert.ToBase64String(encryptBytes);
        }

        /// <summary>
        /// Encrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="iniVector">The ini vector.</param>
        /// <returns>Encrypted data</returns>
        private static byte[] Encrypt(byte[] data, byte[] secretKey, byte[] iniVector, Encoding encoding)
        {
            byte[] result = null;
		    using (DESCryptoServiceProvider desCrypt = new DESCryptoServiceProvider())
            using (ICryptoTransform encryptor = desCrypt.CreateEncryptor(secretKey, iniVector))
            using (MemoryStream ms = new MemoryStream(data.Length))
            using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                if (!encoding.IsSingleByte)
                {
                    // Add byte order mark
                    byte[] preamble = encoding.GetPreamble();                    
                    cs.Write(preamble, 0, preamble.Length);
                }
                cs.Write(data, 0, data.Length);
                cs.FlushFinalBlock();
                result = new byte[ms.Position];
                ms.Position = 0;
                ms.Read(result, 0, result.Length);
                cs.Close();
                ms.Close();
            } // crypt, using, will be disposed here
            return result;
        }

        /// <summary>
        /// Gets the bytes from string
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns>Bytes of data using encoding</returns>
        private static byte[] GetBytes(string data, out Encoding encoding)
        {
            encoding = Encoding.GetEncoding(Encoding.ASCII.CodePage, new EncoderExceptionFallback(),
                                            new DecoderExceptionFallback());
            byte[] rGet;
            try
            {
                rGet = encoding.GetBytes(data);
            }
            catch (EncoderFallbackException)
            {
                encoding = Encoding.Unicode;                
                rGet = encoding.GetBytes(data);
            }
            return rGet;
        }

        /// <summary>
        /// Decrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Decrypted data</returns>
        public static string Decrypt(string data)
        {
            char[] carray = data.ToCharArray();
            byte[] cipher = Convert.FromBase64CharArray(carray, 0, carray.Length);
            return Decrypt(cipher, secretKey, iniVector);
        }

        /// <summary>
        /// Decrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="seed">Seed for generating the secret key and initialization vector.</param>
        /// <returns>Decrypted data as string</returns>
        public static string Decrypt(string data, string seed)
        {
            byte[] skey, ivector;
            ComputeKeys(Encoding.ASCII.GetBytes(seed), out skey, out ivector);
            char[] carray = data.ToCharArray();
            byte[] cipher = Convert.FromBase64CharArray(carray, 0, carray.Length);
            return Decrypt(cipher, skey, ivector);
        }

        /// <summary>
        /// Decrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="iniVector">The ini vector.</param>
        /// <returns>Decrypted data</returns>
        private static string Decrypt(byte[] data, byte[] secretKey, byte[] iniVector)
        {
            string result = null;
        	
            using(DESCryptoServiceProvider desCrypt = new DESCryptoServiceProvider())
            using(ICryptoTransform decryptor = desCrypt.CreateDecryptor(secretKey, iniVector))
            using(MemoryStream ms = new MemoryStream(data.Length))
            using(CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            {
                ms.Write(data, 0, data.Length);
                ms.Position = 0;

                // Create stream reader with detecting of byte order mark
                using(StreamReader sr = new StreamReader(cs, true))
                    result = sr.ReadToEnd();
                cs.Close();
                ms.Close();
            } // decrypt, using, will be disposed here
            return result;
        }
    }
}
