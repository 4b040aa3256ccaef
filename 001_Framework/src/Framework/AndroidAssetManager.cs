/*
 * Reads files by path for the framework. On any platform other than Android it uses the file
 * system directly; on Android it opens the path through the application's Java AssetManager over
 * JNI. Exists, GetSize and ReadAllBytes each branch on the platform the same way, and ReadAllText
 * decodes whatever ReadAllBytes returns. The AssetManager handle is fetched once and kept in a
 * static field for all later calls. Missing files give null, false or 0 instead of an exception.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Android;

namespace Framework
{
    public static class AndroidAssetManager
    {
        /// <summary>
        /// Java AssetManager of the current context, fetched by OpenAndroid on first use.
        /// </summary>
        private static AndroidJavaObject s_Assets;

        private static AndroidJavaObject OpenAndroid(string path)
        {
            if (s_Assets == null)
            {
                s_Assets = AndroidApplication.currentContext.Call<AndroidJavaObject>("getAssets", new object[0]);
            }
            // Any exception from open, such as a path that is not among the assets, becomes null,
            // so callers can treat it as "not found".
            try
            {
                return s_Assets.Call<AndroidJavaObject>("open", new object[]
                {
                    path
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Read(string path)
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                return File.ReadAllBytes(path);
            }
            using AndroidJavaObject input = OpenAndroid(path);
            if (input == null)
            {
                return null;
            }
            MemoryStream memoryStream = new MemoryStream();
            // Managed buffer that receives each chunk. The Java array of the same 64 KiB length is
            // created once and reused by every read call.
            byte[] buffer = new byte[65536];
            IntPtr javaBuffer = AndroidJNIHelper.ConvertToJNIArray(new sbyte[buffer.Length]);
            try
            {
                IntPtr methodID = AndroidJNIHelper.GetMethodID(AndroidJNI.GetObjectClass(input.GetRawObject()), "read", "([B)I");
                while (true)
                {
                    int readCount = AndroidJNI.CallIntMethod(input.GetRawObject(), methodID, new jvalue[1]
                    {
                        new jvalue
                        {
                            l = javaBuffer
                        }
                    });
                    // A count of -1 or 0 ends the loop. For example, a 100 000-byte asset is read
                    // as 65 536 bytes, then 34 464 bytes, and the next call returns -1.
                    if (readCount <= 0)
                    {
                        break;
                    }
                    // FromSByteArray copies the whole Java array into a new managed array, and
                    // only its first readCount bytes are kept.
                    Buffer.BlockCopy(AndroidJNI.FromSByteArray(javaBuffer), 0, buffer, 0, readCount);
                    memoryStream.Write(buffer, 0, readCount);
                }
            }
            finally
            {
                // This runs on success and on exception, so the JNI local reference and the Java
                // stream are released either way.
                AndroidJNI.DeleteLocalRef(javaBuffer);
                input.Call("close", new object[0]);
            }
            return memoryStream.ToArray();
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        public static bool Exists(string path)
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                return File.Exists(path);
            }
            using AndroidJavaObject input = OpenAndroid(path);
            if (input == null)
            {
                return false;
            }
            input.Call("close", new object[0]);
            return true;
        }

        public static int GetSize(string path)
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                if (!File.Exists(path))
                {
                    return 0;
                }
                return (int)new FileInfo(path).Length;
            }
            using AndroidJavaObject input = OpenAndroid(path);
            if (input == null)
            {
                return 0;
            }
            // On Android the size is InputStream.available() of a freshly opened stream, not a
            // stored file length.
            int result = input.Call<int>("available", new object[0]);
            input.Call("close", new object[0]);
            return result;
        }

        /// <summary>
        /// 读出所有字节
        /// </summary>
        public static byte[] ReadAllBytes(string path)
        {
            return Read(path);
        }

        public static string ReadAllText(string path, Encoding encoding)
        {
            byte[] bytes = ReadAllBytes(path);
            if (bytes == null)
            {
                return null;
            }
            // A null encoding falls back to Encoding.Default.
            return (encoding ?? Encoding.Default).GetString(bytes);
        }
    }
}
