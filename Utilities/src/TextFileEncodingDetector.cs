using System.IO;
using System.Text;

namespace Utilities
{
    /// <summary>
    /// Guesses the encoding of a text file that has no byte-order mark, from its bytes.
    /// </summary>
    public static class TextFileEncodingDetector
    {
        /// <summary>
        /// UTF-16 when the zero bytes of ASCII text fall on every other byte, UTF-8 when the bytes
        /// above 0x7F form valid UTF-8 sequences, else the fallback.
        /// </summary>
        public static Encoding DetectTextFileEncoding(string filename, Encoding fallback)
        {
            byte[] bytes;
            using (var stream = File.OpenRead(filename))
            {
                bytes = new byte[Math.Min(stream.Length, 64 * 1024)];
                bytes = bytes[..stream.Read(bytes, 0, bytes.Length)];
            }

            if (bytes.Length >= 2)
            {
                int evenZeros = 0, oddZeros = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] == 0)
                    {
                        if (i % 2 == 0) evenZeros++; else oddZeros++;
                    }
                }
                int pairs = bytes.Length / 2;
                if (oddZeros > pairs / 2 && evenZeros == 0)
                {
                    return new UnicodeEncoding(false, false);
                }
                if (evenZeros > pairs / 2 && oddZeros == 0)
                {
                    return new UnicodeEncoding(true, false);
                }
            }

            bool sawMultiByte = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                if (b < 0x80)
                {
                    continue;
                }
                int follow = (b & 0xE0) == 0xC0 ? 1 : (b & 0xF0) == 0xE0 ? 2 : (b & 0xF8) == 0xF0 ? 3 : -1;
                if (follow < 0)
                {
                    return fallback;
                }
                for (int k = 1; k <= follow; k++)
                {
                    // A sequence cut off by the end of the sample still counts as UTF-8.
                    if (i + k >= bytes.Length)
                    {
                        break;
                    }
                    if ((bytes[i + k] & 0xC0) != 0x80)
                    {
                        return fallback;
                    }
                }
                sawMultiByte = true;
                i += follow;
            }

            return sawMultiByte ? new UTF8Encoding(false) : fallback;
        }
    }
}
