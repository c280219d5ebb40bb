/*
 * Reads and writes whole text files as UTF-8, writing and appending without a byte-order mark and
 * creating the parent directory first.
 */
using System.IO;
using System.Text;

namespace IJLib
{
    public static class IJFile
    {
        public static string Read(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        public static void Write(string path, string text)
        {
            MakeDirectory(path);
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        public static void WriteAppend(string path, string text)
        {
            MakeDirectory(path);
            File.AppendAllText(path, text, new UTF8Encoding(false));
        }

        private static void MakeDirectory(string path)
        {
            // Backslashes become slashes so the directory is found with either separator; a bare
            // name such as log.txt has no directory part, and nothing is created.
            string dir = Path.GetDirectoryName(path.Replace('\\', '/'));
            if (dir != "")
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
