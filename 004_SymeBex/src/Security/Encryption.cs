using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SymeBex.Security
{
    /// <summary>
    /// Keeps small text files unreadable at rest: AES with a key derived from this machine's name,
    /// so a file copied to another machine does not decrypt. The file holds the random IV followed
    /// by the cipher text.
    /// </summary>
    public static class Encryption
    {
        public static void SaveEncryptedText(string path, string text)
        {
            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.GenerateIV();
            var plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var cipher = aes.EncryptCbc(plain, aes.IV);
            File.WriteAllBytes(path, aes.IV.Concat(cipher).ToArray());
        }

        /// <summary>
        /// Throws when the file is missing, too short, or was not written on this machine.
        /// </summary>
        public static string LoadEncryptedText(string path)
        {
            var data = File.ReadAllBytes(path);
            if (data.Length < 16)
            {
                throw new CryptographicException("The file is not an encrypted text file.");
            }

            using var aes = Aes.Create();
            aes.Key = GetKey();
            var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] GetKey() => SHA256.HashData(Encoding.UTF8.GetBytes("SymeBex.Security.Encryption/" + Environment.MachineName));
    }
}
