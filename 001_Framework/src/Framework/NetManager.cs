/*
 * NetManager is a lazily created singleton that forwards each call to the static net backend, a
 * NetAsset unless reassigned, so all callers share one connection. BytesUtil swaps the byte order
 * of 16- and 32-bit integers.
 */
using System;

namespace Framework
{
    public class NetManager
    {
        protected static NetManager m_Instance = null;
        public static NetManager instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new NetManager();
                return m_Instance;
            }
        }

        public static AbstractNet net = new NetAsset();

        public void Update()
        {
            net.Update();
        }

        public bool IsConnect()
        {
            return net.IsConnect();
        }

        public void Connect(string host, int port, Action<bool> callback, float timeout = 5)
        {
            net.Connect(host, port, callback, timeout);
        }

        public void Close()
        {
            net.Close();
        }

        public void Send(int id, byte[] bytes)
        {
            net.Send(id, bytes);
        }

        public void SetOnReceiveAction(Action<int, short, IntPtr, int> action)
        {
            net.SetOnReceiveAction(action);
        }

        public void SetOnDisconnectAction(Action action)
        {
            net.SetOnDisconnectAction(action);
        }
        
    }

    public static class BytesUtil
    {
        /// <summary>
        /// 高低位翻转
        /// </summary>
        public static short Reverse(short value)
        {
            // Example: 0x1234 becomes 0x3412; the ushort cast keeps the right shift from pulling
            // sign bits into the low byte.
            return (short)((value << 8) | ((ushort)value >> 8));
        }
        /// <summary>
        /// 高低位翻转
        /// </summary>
        public static int Reverse(int value)
        {
            // Working in uint makes every shift logical, so 0x12345678 becomes 0x78563412 and
            // negative values swap without sign extension.
            uint uValue = (uint)value;
            return (int)((uValue >> 24) | ((uValue >> 8) & 0x0000ff00) | ((uValue << 8) & 0x00ff0000) | (uValue << 24));
        }
    }
}
