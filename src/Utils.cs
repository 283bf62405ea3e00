/*
 * Pairs two opposite re-encodings of a string through byte arrays, using code page 28591 for
 * single-byte text and UTF-8 for multi-byte text.
 */
using System.IO;
using System.Text;

namespace QuasaBex
{
    internal static class Utils
    {
        public static string unconvertAccents(string text)
        {
            // Each char becomes one byte, and StreamReader's default UTF-8 decoding regroups them,
            // so "Ã©" becomes "é".
            MemoryStream memoryStream = new MemoryStream(
                Encoding.GetEncoding(28591).GetBytes(text));
            StreamReader streamReader = new StreamReader(memoryStream);
            string return_text = streamReader.ReadToEnd();
            streamReader.Close();
            memoryStream.Close();
            return return_text;
        }

        public static string convertAccents(string text)
        {
            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
            // The UTF-8 bytes of "é" (C3 A9) are read back one char per byte, giving "Ã©".
            StreamReader streamReader = new StreamReader(memoryStream, Encoding.GetEncoding(28591));
            string return_text = streamReader.ReadToEnd();
            streamReader.Close();
            memoryStream.Close();
            return return_text;
        }
    }
}
