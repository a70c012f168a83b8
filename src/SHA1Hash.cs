using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Minecraft_Cacher
{
    public class SHA1Hash
    {
        public string HashString(string InputString)
        {
            SHA1Managed sha1 = new SHA1Managed();

            // Convert string to byte array
            byte[] IS1Bytes = System.Text.Encoding.UTF8.GetBytes(InputString);

            byte[] IS1Hash = sha1.ComputeHash(IS1Bytes);

            StringBuilder SHA128 = new StringBuilder(2 * IS1Hash.Length);

            foreach (byte B in IS1Hash)
            {
                // Each byte gives two uppercase hex digits; a 20-byte SHA-1 gives 40 characters.
                SHA128.AppendFormat("{0:X2}", B);
            }

            return SHA128.ToString();
        }

        public string HashFile(string FilePath)
        {
            // FileMode.Open throws if the file is missing; if hashing throws, the file handle
            // stays open.
            FileStream FilePointer = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            BufferedStream BufferedStream = new BufferedStream(FilePointer);

            SHA1Managed sha1 = new SHA1Managed();

            byte[] FileHash = sha1.ComputeHash(BufferedStream);

            StringBuilder SHA128 = new StringBuilder(2 * FileHash.Length);

            foreach (byte B in FileHash)
            {
                SHA128.AppendFormat("{0:X2}", B);
            }

            FilePointer.Close();
            return SHA128.ToString();
        }
    }
}
