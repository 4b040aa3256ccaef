// Stand-in for Unity's Android Java bridge (not the engine). There is no Java VM on this player:
// calls return default values. The project only reaches them when Application.platform is Android.
using System;

namespace UnityEngine
{
    public struct jvalue
    {
        public IntPtr l;
    }

    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) { }
        internal AndroidJavaObject() { }
        public IntPtr GetRawObject() => IntPtr.Zero;
        public void Call(string methodName, params object[] args) { }
        public T Call<T>(string methodName, params object[] args) => default;
        public T Get<T>(string fieldName) => default;
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { }
        public T GetStatic<T>(string fieldName) => default;
        public T CallStatic<T>(string methodName, params object[] args) => default;
        public void CallStatic(string methodName, params object[] args) { }
    }

    public static class AndroidJNIHelper
    {
        public static IntPtr ConvertToJNIArray(Array array) => IntPtr.Zero;
        public static IntPtr GetMethodID(IntPtr javaClass, string methodName, string signature) => IntPtr.Zero;
    }

    public static class AndroidJNI
    {
        public static IntPtr GetObjectClass(IntPtr obj) => IntPtr.Zero;
        public static int CallIntMethod(IntPtr obj, IntPtr methodID, jvalue[] args) => 0;
        public static sbyte[] FromSByteArray(IntPtr array) => new sbyte[0];
        public static void DeleteLocalRef(IntPtr obj) { }
    }
}

namespace UnityEngine.Android
{
    public static class AndroidApplication
    {
        /// <summary>
        /// Each read builds a new object bound to nothing, whereas Unity returns the Java context
        /// of the running application.
        /// </summary>
        public static AndroidJavaObject currentContext => new AndroidJavaObject();
    }
}
