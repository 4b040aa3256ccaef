using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Android;

namespace Framework
{
    public static class AndroidAssetManager
    {
        private static AndroidJavaObject s_Assets;

        private static AndroidJavaObject OpenAndroid(string path)
        {
            if (s_Assets == null)
            {
                s_Assets = AndroidApplication.currentContext.Call<AndroidJavaObject>("getAssets", new object[0]);
            }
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
            using AndroidJavaObject androidJavaObject = OpenAndroid(path);
            if (androidJavaObject == null)
            {
                return null;
            }
            MemoryStream memoryStream = new MemoryStream();
            byte[] array = new byte[65536];
            IntPtr intPtr = AndroidJNIHelper.ConvertToJNIArray(new sbyte[array.Length]);
            try
            {
                IntPtr methodID = AndroidJNIHelper.GetMethodID(AndroidJNI.GetObjectClass(androidJavaObject.GetRawObject()), "read", "([B)I");
                while (true)
                {
                    int num = AndroidJNI.CallIntMethod(androidJavaObject.GetRawObject(), methodID, new jvalue[1]
                    {
                        new jvalue
                        {
                            l = intPtr
                        }
                    });
                    if (num <= 0)
                    {
                        break;
                    }
                    Buffer.BlockCopy(AndroidJNI.FromSByteArray(intPtr), 0, array, 0, num);
                    memoryStream.Write(array, 0, num);
                }
            }
            finally
            {
                AndroidJNI.DeleteLocalRef(intPtr);
                androidJavaObject.Call("close", new object[0]);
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
            using AndroidJavaObject androidJavaObject = OpenAndroid(path);
            if (androidJavaObject == null)
            {
                return false;
            }
            androidJavaObject.Call("close", new object[0]);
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
            using AndroidJavaObject androidJavaObject = OpenAndroid(path);
            if (androidJavaObject == null)
            {
                return 0;
            }
            int result = androidJavaObject.Call<int>("available", new object[0]);
            androidJavaObject.Call("close", new object[0]);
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
            byte[] array = ReadAllBytes(path);
            if (array == null)
            {
                return null;
            }
            return (encoding ?? Encoding.Default).GetString(array);
        }
    }
}
