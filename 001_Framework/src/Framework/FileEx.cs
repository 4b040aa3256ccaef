/*
 * File helpers that turn common failures into quiet results. Reads return 0, null or an empty
 * string instead of throwing, and writes log exceptions through Debug.LogError. The copy, move and
 * write helpers first create the destination directory through DirectoryEx. Both text savers write
 * UTF-8 through a FileStream, replacing the old contents.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Framework
{
    public static class FileEx
    {
        public static void Delete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void Copy(string srcFile, string dstFile)
        {
            // A missing source does nothing. An existing destination is deleted first, because
            // File.Copy without overwrite fails on it.
            if (File.Exists(srcFile))
            {
                if (File.Exists(dstFile))
                {
                    File.Delete(dstFile);
                }
                DirectoryEx.CreateDirectoryForFile(dstFile);
                File.Copy(srcFile, dstFile);
            }
        }

        public static bool FileExists(string srcFile)
        {
            if (File.Exists(srcFile))
            {
                return true;
            }
            // A negative answer also creates the file's directory.
            DirectoryEx.CreateDirectoryForFile(srcFile);
            return false;
        }

        public static void Move(string srcFile, string dstFile)
        {
            if (File.Exists(srcFile))
            {
                // Deleted first because File.Move fails when the destination already exists.
                if (File.Exists(dstFile))
                {
                    File.Delete(dstFile);
                }
                DirectoryEx.CreateDirectoryForFile(dstFile);
                File.Move(srcFile, dstFile);
            }
        }

        public static int GetSize(string path)
        {
            try
            {
                // FileInfo.Length throws for a missing file, so a missing or unreadable file gives
                // 0.
                return (int)new FileInfo(path).Length;
            }
            catch
            {
                return 0;
            }
        }

        public static byte[] ReadAllBytes(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch
            {
                return null;
            }
        }

        public static string ReadAllText(string path, Encoding encoding)
        {
            try
            {
                // Without an encoding, File.ReadAllText detects one from a byte order mark and
                // otherwise reads UTF-8.
                return (encoding != null) ? File.ReadAllText(path, encoding) : File.ReadAllText(path);
            }
            catch
            {
                return null;
            }
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            try
            {
                // Any exception here, including from creating the directory, is logged and not
                // rethrown.
                DirectoryEx.CreateDirectoryForFile(path);
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
        }

        public static void WriteAllText(string path, string text)
        {
            try
            {
                DirectoryEx.CreateDirectoryForFile(path);
                File.WriteAllText(path, text);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
        }

        private static void SaveWithText(FileStream fs, string text)
        {
            // Encoding.UTF8.GetBytes adds no byte order mark.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            fs.Write(bytes, 0, bytes.Length);
        }

        public static void SaveAllText(string path, string text)
        {
            try
            {
                // File.Create below replaces any existing contents.
                DirectoryEx.CreateDirectoryForFile(path);
                using FileStream fs = File.Create(path);
                SaveWithText(fs, text);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
        }

        public static void SaveText(string path, string text)
        {
            try
            {
                DirectoryEx.CreateDirectoryForFile(path);
                // A new file is created. An existing file is opened with Truncate, so the old
                // bytes are cleared before writing.
                if (!File.Exists(path))
                {
                    using FileStream fs = File.Create(path);
                    SaveWithText(fs, text);
                    return;
                }
                using (FileStream fs2 = File.Open(path, FileMode.Truncate))
                {
                    SaveWithText(fs2, text);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
        }

        public static string LoadText(string path)
        {
            try
            {
                // Reads only when both the directory and the file exist. Otherwise, or after a
                // logged error, an empty string is returned.
                if (Directory.Exists(PathEx.RemoveBack(path, 1)) && File.Exists(path))
                {
                    using FileStream fileStream = File.OpenRead(path);
                    byte[] bytes = new byte[fileStream.Length];
                    int offset = 0;
                    // Read can return fewer bytes than asked for, so the loop runs until the
                    // buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        int readCount = fileStream.Read(bytes, offset, bytes.Length - offset);
                        if (readCount <= 0)
                        {
                            break;
                        }
                        offset += readCount;
                    }
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
            }
            return "";
        }
    }
}
