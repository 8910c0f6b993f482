/*
 * Issues and checks short-lived API keys tied to the current machine. GenerateApiKey writes the
 * machine name and a time as name_time in invariant culture, then encrypts that text with AES
 * under a fixed key and IV and returns it as Base64. ValidateKey reverses these steps. It accepts
 * a key only when the machine name matches and the embedded time is no more than 15 minutes older
 * than the time passed in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FendaVia.Influx.WebApi.Configuration
{
    public static class InfluxExecutionVersionManagerApiKey
    {

        const string Key = "REPLACE_WITH_24CHAR_KEY!";

        public static string GenerateApiKey(DateTime time)
        {
            // Invariant DateTime formatting keeps whole seconds only, so the time parsed back in
            // ValidateKey has no sub-second part.
            var input = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", Environment.MachineName, time);
            return EncryptString(Key, input);
        }

        public static bool ValidateKey(string key, DateTime time)
        {
            var decripted = DecryptString(Key, key);
            var keys = decripted.Split('_');
            // The text is split on every underscore, so a machine name that contains one makes
            // validation throw instead of returning false.
            if (keys.Length != 2)
            {
                throw new InvalidOperationException("Invalid key");
            }

            if (!keys[0].Equals(Environment.MachineName))
            {
                return false;
            }

            // Example: a key made at 10:00:00 passes for times up to and including 10:15:00 and
            // fails at 10:15:01. A time earlier than the key's own time also passes.
            if (DateTime.Parse(keys[1], CultureInfo.InvariantCulture).AddMinutes(15) < time)
            {
                return false;
            }

            return true;
        }

        static string EncryptString(string key, string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // The UTF-8 byte length of the key must be a valid AES key size (16, 24 or 32
                // bytes), or setting Key throws.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter((Stream)cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // The array is read only after the writer is disposed, because disposal
                        // flushes the final padded block into the memory stream.
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        static string DecryptString(string key, string cipherText)
        {
            byte[] iv = new byte[16];
            // Malformed Base64 throws FormatException here. These exceptions propagate out of
            // ValidateKey.
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream(buffer))
                {
                    using (var cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (var streamReader = new StreamReader((Stream)cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
