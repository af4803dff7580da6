using System.Text;

namespace CL.Utilities
{
    public static class Utilities
    {
        /// <summary>
        /// Text of length bytes from offset, ending at the first NUL.
        /// </summary>
        public static string GetAnsiString(byte[] data, int offset, int length)
        {
            string text = Encoding.Default.GetString(data, offset, length);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
