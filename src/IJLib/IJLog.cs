/*
 * Appends a line stamped with the local time to log/log.txt under the current directory.
 */
using System;

namespace IJLib
{
    public static class IJLog
    {
        public static void Writeln(string text)
        {
            IJFile.WriteAppend("log\\log.txt", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + text + "\r\n");
        }
    }
}
