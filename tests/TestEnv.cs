/*
 * Shared setup for tests that drive the main form. Init moves the working directory to the
 * repository root, starts the local NicoServer on a free loopback port and points NICO_SERVER at
 * it. The helpers reach into the form's daily control and log box, and ClearDaily empties the
 * daily output folder. Tests in the assembly run one at a time, so the server, directory and files
 * are never used concurrently.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using nicorank;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Runs the tests from the repo root, as the program runs, beside the stand-in server.
    public static class TestEnv
    {
        private static Stubs.NicoServer server_;

        public static void Init()
        {
            // A set server_ means setup is done, so later calls return at once.
            if (server_ != null)
            {
                return;
            }
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "README.md")))
            {
                // Trimming the trailing slash makes GetDirectoryName climb one level instead of
                // only dropping the slash.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            Environment.CurrentDirectory = dir;
            // Port 0 lets the system pick a free port, which is read and then released for the
            // server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server_ = new Stubs.NicoServer(port, "stubs/NicoServer/data");
            server_.Start();
            Environment.SetEnvironmentVariable("NICO_SERVER", "http://127.0.0.1:" + port);
        }

        public static FormMain NewForm()
        {
            return new FormMain();
        }

        public static NicoDaily Daily(FormMain form)
        {
            return form.daily_control_.nico_daily_;
        }

        public static string Log(FormMain form)
        {
            return form.log_box_.Text;
        }

        public static void ClearDaily()
        {
            // Files in every subfolder are deleted, but the folders themselves and .gitkeep files
            // stay.
            foreach (string path in Directory.GetFiles("C:/niconico/daily", "*", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(path) != ".gitkeep")
                {
                    File.Delete(path);
                }
            }
        }
    }
}
