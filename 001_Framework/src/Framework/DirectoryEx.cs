/*
 * Directory helpers that check existence before creating, moving or deleting, so a missing or
 * already present directory does not raise.
 */
using System.IO;

namespace Framework
{
    public class DirectoryEx
    {
        public static void CreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static void CreateDirectoryForFile(string path)
        {
            // The directory part of the file path, as returned by PathEx.RemoveBack(path, 1).
            string directoryName = PathEx.RemoveBack(path, 1);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
        }

        public static void Move(string srcDir, string dstDir)
        {
            // The destination is removed first, even when the source is missing, because
            // Directory.Move fails on an existing target.
            if (Directory.Exists(dstDir))
            {
                Directory.Delete(dstDir, recursive: true);
            }
            if (Directory.Exists(srcDir))
            {
                Directory.Move(srcDir, dstDir);
            }
        }

        public static void Delete(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive);
            }
        }
    }
}
