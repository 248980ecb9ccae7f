using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Belvofen.Nornerex.Utils
{
    public class Crypto
    {
        public static string EncryptingString(String data)
        {
            return EncryptingStringRijndael(data, "SALT_PLACEHOLDER", "PASSWORD_PLACEHOLDER");
        }

        public static string EncryptingStringRijndael(String data, string saltByte, string keypassword )
        {

            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            byte[] saltBytes = Encoding.UTF8.GetBytes(saltByte);

            // Create our RijndaelManaged encryption object, and start a Password 
            // Derivation Function object
            RijndaelManaged encryptor = new RijndaelManaged();
            // The salt must encode to at least 8 UTF-8 bytes, or this constructor throws.
            Rfc2898DeriveBytes pdf = new Rfc2898DeriveBytes(keypassword, saltBytes);
            // Get our key and IV sizes in bytes (32 and 32)
            encryptor.BlockSize = encryptor.LegalBlockSizes[0].MaxSize;
            encryptor.KeySize = encryptor.LegalKeySizes[0].MaxSize;
            // Copy bytes from Password Derivation Function object into our Key & IV
            encryptor.Key = pdf.GetBytes(encryptor.KeySize / 8);
            // GetBytes continues from where the key stopped, so the key must be read before the
            // IV; the decrypt side repeats this order to get the same pair.
            encryptor.IV = pdf.GetBytes(encryptor.BlockSize / 8);
            // Create a MemoryStream to run our encrypted binary data through
            ICryptoTransform encryptTransform = encryptor.CreateEncryptor();
            MemoryStream ms = new MemoryStream();
            CryptoStream encryptStream = new CryptoStream(ms,
                       encryptTransform, CryptoStreamMode.Write);
            // Write out the data
            encryptStream.Write(dataBytes, 0, dataBytes.Length);
            encryptStream.FlushFinalBlock();
            // ToArray still works after Close, which also closes ms.
            encryptStream.Close();
            // Return our base64 string...
            return Convert.ToBase64String(ms.ToArray());
        }

        public static String DecryptingString(String data)
        {
            return DecryptingStringRijndael(data, "SALT_PLACEHOLDER", "PASSWORD_PLACEHOLDER");
        }

        public static String DecryptingStringRijndael(string data, string saltByte, string keypassword)
        {
            // Invalid Base64 throws FormatException before any decryption starts.
            byte[] dataBytes = Convert.FromBase64String(data);
            byte[] saltBytes = Encoding.UTF8.GetBytes(saltByte);

            // Create our RijndaelManaged encryption object, and start a Password 
            // Derivation Function object

            RijndaelManaged encryptor = new RijndaelManaged();
            Rfc2898DeriveBytes pdf = new Rfc2898DeriveBytes(keypassword, saltBytes);
            // Get our key and IV sizes in bytes (32 and 32)
            encryptor.BlockSize = encryptor.LegalBlockSizes[0].MaxSize;
            encryptor.KeySize = encryptor.LegalKeySizes[0].MaxSize;
            // Copy bytes from Password Derivation Function object into our Key & IV
            encryptor.Key = pdf.GetBytes(encryptor.KeySize / 8);
            encryptor.IV = pdf.GetBytes(encryptor.BlockSize / 8);
            // Create a MemoryStream to run our encrypted binary data through
            ICryptoTransform decryptTransform = encryptor.CreateDecryptor();
            MemoryStream ms = new MemoryStream();
            CryptoStream decryptStream = new CryptoStream(ms,
                       decryptTransform, CryptoStreamMode.Write);
            decryptStream.Write(dataBytes, 0, dataBytes.Length);
            decryptStream.Flush();
            // Close completes the final block and removes the padding; a wrong key or corrupt
            // input throws CryptographicException here.
            decryptStream.Close();

            // Return the decrypted text
            var certificateBytes = ms.ToArray();

            return Encoding.UTF8.GetString(certificateBytes);
        }

        public static String EncryptStringTripleDES(string data, String keyCode)
        {
            // keyCode must encode to 16 or 24 UTF-8 bytes, the legal TripleDES key sizes; other
            // lengths throw.
            byte[] key = System.Text.Encoding.UTF8.GetBytes(keyCode);
            byte[] vect = System.Text.Encoding.UTF8.GetBytes(keyCode); ;
            byte[] UTF8String = System.Text.Encoding.UTF8.GetBytes(data);

            MemoryStream ms = new MemoryStream();

            // Create a TripleDESCryptoServiceProvider that uses the given key
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            CryptoStream encStream = new CryptoStream(ms, des.CreateEncryptor(key, vect), CryptoStreamMode.Write);

            // Encrypt the data
            encStream.Write(UTF8String, 0, UTF8String.Length);
            // Padding rounds up to the 8-byte block: 5 input bytes give 8, and 8 give 16.
            encStream.FlushFinalBlock();

            // Copy the result into an array
            byte[] encBytes = new byte[ms.Position];
            // Position here equals the ciphertext length, so the buffer fits exactly. The stream
            // must be rewound before Read, and Close comes last because it closes ms.
            ms.Position = 0;
            ms.Read(encBytes, 0, encBytes.Length);
            encStream.Close();

            return Convert.ToBase64String(encBytes);
        }

        public static String DecryptStringTripleDES(string data, String keyCode)
        {

            byte[] key = System.Text.Encoding.UTF8.GetBytes(keyCode);
            byte[] vect = System.Text.Encoding.UTF8.GetBytes(keyCode); ;
            byte[] STRING = Convert.FromBase64String(data);
            MemoryStream ms = new MemoryStream();

            // Create a TripleDESCryptoServiceProvider that uses the given key
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            CryptoStream encStream = new CryptoStream(ms, des.CreateDecryptor(key, vect), CryptoStreamMode.Write);

            // Decrypt the data
            encStream.Write(STRING, 0, STRING.Length);
            encStream.FlushFinalBlock();

            // Copy the result into an array
            byte[] encBytes = new byte[ms.Position];
            ms.Position = 0;
            ms.Read(encBytes, 0, encBytes.Length);
            encStream.Close();

            return System.Text.Encoding.UTF8.GetString(encBytes);
        }
    }
}
