/*
 * Static file helpers: copying into a folder with overwrite, appending text lines, reading a file
 * without its trailing line breaks, and checking whether a file can be opened exclusively.
 */
using System.IO;

namespace Draberix.Functions
{
    public static class Files
    {
        public static bool Copy(string sourceFile, string destFolder)
        {
            try
            {
                // Trims a trailing slash or backslash before the source file name is joined to
                // destFolder. An existing file is overwritten, and any failure, such as a missing
                // folder, returns false instead of throwing.
                File.Copy(sourceFile, Path.Combine(destFolder.TrimEnd('\\', '/'), Path.GetFileName(sourceFile)), true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Write(string path, string text)
        {
            // Appends by default. The file is created if it does not exist.
            Write(path, text, true);
        }

        public static void Write(string path, string text, bool append)
        {
            using (StreamWriter sw = new StreamWriter(path, append))
                sw.WriteLine(text);
        }

        public static bool Read(string path, ref string content)
        {
            if (!File.Exists(path)) return false;
            // Only trailing CR and LF characters are stripped. A missing file returns false and
            // leaves content unchanged.
            content = File.ReadAllText(path).TrimEnd('\r', '\n');
            return true;
        }

        public static bool InUse(string path)
        {
            try
            {
                // Opening the file with FileShare.None fails with an IOException while another
                // handle is open. FileNotFoundException derives from IOException, so a missing
                // file also reports true.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
