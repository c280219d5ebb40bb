/*
 * Starts a program directly rather than through the shell, optionally without a window, blocks
 * until it exits and returns its exit code.
 */
using System.Diagnostics;

namespace IJLib
{
    public static class IJProcess
    {
        public static int RunProcessAndWaitForExit(string path, string arguments, bool is_hiding_window)
        {
            ProcessStartInfo info = new ProcessStartInfo(path, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = is_hiding_window;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
