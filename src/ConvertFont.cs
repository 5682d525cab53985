/*
 * Converts text that holds TCVN3 byte codes, one char a byte, into Unicode Vietnamese letters by a
 * per-character lookup in two parallel tables; chars found in neither table are copied through
 * unchanged.
 */
namespace ConvR08
{
    class ConvertFont
    {
        // TCVN3 (ABC) codes, as a DBF gives them: one char a byte
        static readonly string Tcvn3 =
            "\u00A1\u00A2\u00A3\u00A4\u00A5\u00A6\u00A7\u00A8\u00A9\u00AA\u00AB\u00AC\u00AD\u00AE" +
            "\u00B5\u00B6\u00B7\u00B8\u00B9\u00BB\u00BC\u00BD\u00BE\u00C6\u00C7\u00C8\u00C9\u00CA\u00CB" +
            "\u00CC\u00CE\u00CF\u00D0\u00D1\u00D2\u00D3\u00D4\u00D5\u00D6\u00D7\u00D8\u00DC\u00DD\u00DE" +
            "\u00DF\u00E1\u00E2\u00E3\u00E4\u00E5\u00E6\u00E7\u00E8\u00E9\u00EA\u00EB\u00EC\u00ED\u00EE" +
            "\u00EF\u00F1\u00F2\u00F3\u00F4\u00F5\u00F6\u00F7\u00F8\u00F9\u00FA\u00FB\u00FC\u00FD\u00FE";

        // the Unicode letter of each code, in the same order
        static readonly string Unicode =
            "ĂÂÊÔƠƯĐăâêôơưđ" +
            "àảãáạằẳẵắặầẩẫấậ" +
            "èẻẽéẹềểễếệìỉĩíị" +
            "òỏõóọồổỗốộờởỡớợ" +
            "ùủũúụừửữứựỳỷỹýỵ";

        public static string ConvertTcvn3ToUnicode(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // IndexOf scans Tcvn3 linearly and takes the first match, and that position is
                // then read from Unicode, so both strings must keep the same length and order.
                int index = Tcvn3.IndexOf(chars[i]);
                // A miss gives -1, so ASCII and other chars stay as they are; an empty value
                // yields an empty string.
                if (index >= 0)
                    chars[i] = Unicode[index];
            }
            return new string(chars);
        }
    }
}
