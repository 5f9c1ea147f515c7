/*
 * Encrypts and decrypts with Rijndael, using a key and an IV that are both derived from a
 * password. The string overloads turn text into UTF-8 bytes and ciphertext into Base64, and they
 * call the byte overloads with ISO10126 padding. Each byte overload builds its own
 * PasswordDeriveBytes with the same fixed salt, so a given password always yields the same key and
 * IV. A value therefore decrypts only with the password and padding mode used to encrypt it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
namespace tabuladx
{
    public class Crypto
    {
        /// <summary>Encrypts data with specified password.</summary>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="data"/> is a null reference.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="password"/> is a null reference.</exception>
        public static string EncryptData(string data, string password)
        {
            // Empty text passes these checks but becomes zero bytes, which the byte overload
            // rejects with ArgumentNullException.
            if (data == null) { throw new ArgumentNullException("data"); }
            if (password == null) { throw new ArgumentNullException("password"); }
            //
            // Encrypt data.
            //
            byte[] encrypted = EncryptData(Encoding.UTF8.GetBytes(data), password, PaddingMode.ISO10126);
            // Base64 lets the ciphertext be stored as text. For example, "hello" is 5 bytes,
            // padded to one 16-byte block, which gives 24 Base64 characters.
            return Convert.ToBase64String(encrypted);
        }
        /// <summary>Decrypts data with specified password.</summary>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="data"/> is a null reference.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="password"/> is a null reference.</exception>
        public static string DecryptData(string data, string password)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            if (password == null) { throw new ArgumentNullException("password"); }
            //
            // Decrypt data.
            //
            byte[] decrypted = Convert.FromBase64String(data);
            decrypted = DecryptData(decrypted, password, PaddingMode.ISO10126);
            return Encoding.UTF8.GetString(decrypted);
        }
        /// <summary>Encrypts data with specified password.</summary>
        public static byte[] EncryptData(byte[] data, string password, PaddingMode paddingMode)
        {
            if (data == null || data.Length == 0) { throw new ArgumentNullException("data"); }
            if (password == null) { throw new ArgumentNullException("password"); }
            //
            // Encrypt data.
            //
            PasswordDeriveBytes deriveBytes = new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes("Salt"));
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Padding = paddingMode;
            // Arguments are evaluated left to right, so the first 16 derived bytes become the key
            // and the next 16 become the IV. Decryption derives them in the same order, so both
            // sides get the same pair.
            ICryptoTransform encryptor = rijndael.CreateEncryptor(deriveBytes.GetBytes(16), deriveBytes.GetBytes(16));
            using (MemoryStream memoryStream = new MemoryStream())
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
            {
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the padded last block; without it, the final block would
                // be missing from memoryStream.
                cryptoStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }
        /// <summary>Decrypts data with specified password.</summary>
        public static byte[] DecryptData(byte[] data, string password, PaddingMode paddingMode)
        {
            if (data == null || data.Length == 0) { throw new ArgumentNullException("data"); }
            if (password == null) { throw new ArgumentNullException("password"); }
            //
            // Decrypt data.
            //
            PasswordDeriveBytes deriveBytes = new PasswordDeriveBytes(password, Encoding.UTF8.GetBytes("Salt"));
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Padding = paddingMode;
            ICryptoTransform decryptor = rijndael.CreateDecryptor(deriveBytes.GetBytes(16), deriveBytes.GetBytes(16));
            using (MemoryStream memoryStream = new MemoryStream(data))
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
            {
                // Plaintext is never longer than its ciphertext, so a buffer of data.Length can
                // hold it. size reports how many bytes are left once the padding is removed.
                byte[] decrypted = new byte[data.Length];
                int size = cryptoStream.Read(decrypted, 0, decrypted.Length);
                // For the 16-byte ciphertext of "hello", size is 5, so the result is trimmed to
                // those 5 bytes.
                if (size < decrypted.Length)
                {
                    byte[] final = new byte[size];
                    Buffer.BlockCopy(decrypted, 0, final, 0, size);
                    return final;
                }
                return decrypted;
            }
        }
    }
}
