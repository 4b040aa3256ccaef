/*
 * Forwards received network data to a delegate given at construction, passing the byte array as a
 * raw pointer. The package overload unpacks id, sequence, body and body length into the array
 * overload.
 */
using System;

namespace Framework
{
    public class LuaNetReceiver : INetReceiver
    {
        private Action<int, short, IntPtr, int> m_OnReceive;
        public LuaNetReceiver(Action<int, short, IntPtr, int> onReceive)
        {
            m_OnReceive = onReceive;
        }
        public virtual unsafe void OnReceive(int id, short sequence, byte[] buffer, int size)
        {
            if (m_OnReceive == null)
            {
                return;
            }
            if (buffer == null || buffer.Length == 0)
            {
                m_OnReceive(id, sequence, IntPtr.Zero, size);
            }
            else
            {
                // The pointer stays valid only while the array is pinned, so the delegate must not
                // keep it after returning.
                fixed (byte* address = buffer)
                {
                    m_OnReceive(id, sequence, (IntPtr)address, size);
                }
            }
        }

        public virtual void OnReceive(INetPackage package)
        {
            OnReceive(package.id, package.sequence, package.body, package.bodyLength);
        }
    }
}
