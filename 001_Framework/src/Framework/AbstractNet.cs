/*
 * Declares the network interface as virtual members with do-nothing defaults, IsConnect returning
 * false, so a subclass such as NetAsset overrides only what it implements.
 */
using System;

namespace Framework
{
    public abstract class AbstractNet
    {
        public virtual void Update() { }

        public virtual bool IsConnect() { return false; }

        public virtual void Connect(string host, int port, Action<bool> callback, float timeout = 5) { }

        public virtual void Close() { }

        public virtual void Send(int id, byte[] bytes) { }

        public virtual void SetOnReceiveAction(System.Action<int, short, IntPtr, int> action) { }

        public virtual void SetOnDisconnectAction(System.Action action) { }
    }
}
