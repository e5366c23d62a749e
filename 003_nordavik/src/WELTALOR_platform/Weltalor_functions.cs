/*
 * Turns a string into an AES-encrypted Base32 token and back again. The static constructor builds
 * one shared Aes object from the MD5 hash of a constant, so Encrypt and Decrypt use the same key
 * and IV. Encrypt feeds the UTF-8 bytes to the encryptor and then to Base32Encode. Decrypt
 * restores the '=' padding, runs Base32Decode and then the decryptor. Any failure is rethrown
 * wrapped in a new exception.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace nordavik.WELTALOR_platform
{
    public static class weltalor_functions
    {
        private const string SECRET_KEY = "SECRET_KEY_PLACEHOLDER";
        private static readonly Aes aesProvider;
        private static readonly byte[] secretKeyBytes;

        static weltalor_functions()
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    // MD5 yields 16 bytes, so the key is AES-128.
                    secretKeyBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(SECRET_KEY));
                }
                aesProvider = Aes.Create();
                aesProvider.Key = secretKeyBytes;
                aesProvider.Mode = CipherMode.CBC;
                aesProvider.Padding = PaddingMode.PKCS7;
                // The hash has only 16 bytes, so Take(16) copies the whole key and the IV equals
                // the key bytes. As a result, the same input always gives the same token.
                aesProvider.IV = secretKeyBytes.Take(16).ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception("Initialization failed", ex);
            }
        }

        public static string Encrypt(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("Serial number is required.");
                }
                using (var encryptor = aesProvider.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(value);
                    byte[] encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // Example: a 5-character value encrypts to one 16-byte block of 128 bits. That
                    // encodes to 26 characters, and the last one carries 3 data bits.
                    return Base32Encode(encrypted).TrimEnd('=');
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ERROR_ENCRYPTING_SERIAL_NUMBER", ex);
            }
        }

        public static string Decrypt(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("Key is required.");
                }

                int padding = value.Length % 8;
                if (padding != 0)
                {
                    // A 26-character token from Encrypt gets 6 '=' characters here, and
                    // Base32Decode strips them again before decoding.
                    value += new string('=', 8 - padding);
                }
                byte[] encrypted = Base32Decode(value);
                using (var decryptor = aesProvider.CreateDecryptor())
                {
                    byte[] decrypted = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an empty value, a non-Base32 character or padding the
                // decryptor rejects, surfaces as an ArgumentException with the cause as its inner
                // exception.
                throw new ArgumentException("Invalid key", ex);
            }
        }

        private static string Base32Encode(byte[] data)
        {
            const string Base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            // The capacity is the character count rounded up; for example, 16 bytes give (128+4)/5
            // = 26.
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bitsInBuffer = 0;

            foreach (byte b in data)
            {
                // buffer keeps shifting left, but only its low bitsInBuffer bits are read, so high
                // bits that overflow the int are never used.
                buffer = (buffer << 8) | b;
                bitsInBuffer += 8;
                while (bitsInBuffer >= 5)
                {
                    result.Append(Base32Chars[(buffer >> (bitsInBuffer - 5)) & 31]);
                    bitsInBuffer -= 5;
                }
            }
            if (bitsInBuffer > 0)
            {
                // Leftover bits are shifted up and zero-filled to make one final 5-bit character.
                result.Append(Base32Chars[(buffer << (5 - bitsInBuffer)) & 31]);
            }
            return result.ToString();
        }

        private static byte[] Base32Decode(string input)
        {
            const string Base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            // ToUpper lets lowercase tokens decode as well.
            input = input.TrimEnd('=').ToUpper();

            if (string.IsNullOrEmpty(input))
            {
                return Array.Empty<byte>();
            }

            // The size rounds down: 26 characters give 130 bits, which is 16 bytes. The 2 trailing
            // fill bits are dropped because bitsInBuffer never reaches 8 for them.
            byte[] output = new byte[input.Length * 5 / 8];
            int buffer = 0, bitsInBuffer = 0, outputIndex = 0;
            foreach (char c in input)
            {
                int value = Base32Chars.IndexOf(c);
                if (value < 0)
                {
                    throw new ArgumentException("Invalid Base32 character");
                }
                buffer = (buffer << 5) | value;
                bitsInBuffer += 5;
                if (bitsInBuffer >= 8)
                {
                    output[outputIndex++] = (byte)(buffer >> (bitsInBuffer - 8));
                    bitsInBuffer -= 8;
                }
            }
            return output;
        }
    }
}
