/*
 * Tells whether a title contains オリジナル or, in any letter case, original.
 */
using IJLib;

namespace NicoTools
{
    public static class DailyConstant
    {
        public static bool IsOriginal(string title)
        {
            return title.IndexOf("オリジナル") >= 0 || IJStringUtil.IndexOfIgnoreCase(title, "original") >= 0;
        }
    }
}
