/*
 * String helpers for splitting text into non-empty lines, writing comma-grouped numbers and
 * searching ordinally without regard to case.
 */
using System;

namespace IJLib
{
    public static class IJStringUtil
    {
        public static string[] SplitWithCRLF(string text)
        {
            // CRLF is tried before LF so no stray \r is left; blank lines are dropped, which
            // shifts the positions of later lines.
            return text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string ToStringWithComma(int value)
        {
            return value.ToString("#,0");
        }

        public static int IndexOfIgnoreCase(string text, string word)
        {
            return text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        }
    }
}
