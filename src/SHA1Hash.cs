/*
 * Computes SHA-1 digests of a string's UTF-8 bytes or of a file's contents and returns them as
 * uppercase hexadecimal text.
 */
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
            byte[] InputBytes = System.Text.Encoding.UTF8.GetBytes(InputString);

            byte[] InputHash = sha1.ComputeHash(InputBytes);

            // A 20-byte SHA-1 digest gives 40 hex characters, two per byte.
            StringBuilder HexBuilder = new StringBuilder(2 * InputHash.Length);

            foreach (byte B in InputHash)
            {
                // X2 pads to two uppercase digits, so byte 10 becomes "0A", not "A".
                HexBuilder.AppendFormat("{0:X2}", B);
            }

            return HexBuilder.ToString();
        }

        public string HashFile(string FilePath)
        {
            // FileMode.Open throws if the file does not exist.
            FileStream FilePointer = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            BufferedStream BufferedStream = new BufferedStream(FilePointer);

            SHA1Managed sha1 = new SHA1Managed();

            // The file is read in chunks, not loaded whole.
            byte[] FileHash = sha1.ComputeHash(BufferedStream);

            StringBuilder HexBuilder = new StringBuilder(2 * FileHash.Length);

            foreach (byte B in FileHash)
            {
                HexBuilder.AppendFormat("{0:X2}", B);
            }

            FilePointer.Close();
            return HexBuilder.ToString();
        }
    }
}
