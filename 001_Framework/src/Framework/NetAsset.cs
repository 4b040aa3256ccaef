/*
 * Adapts AbstractNet to a TcpConnection that each instance creates for itself, forwarding every
 * call to it.
 */
using System;
using System.Net.Sockets;



namespace Framework
{
    public class NetAsset : AbstractNet
    {
        public TcpConnection tcp { get { return m_tcp; } }
        public override void Update() { m_tcp.Update(); }

        public override bool IsConnect() { return m_tcp.IsConnect(); }

        public override void Connect(string host, int port, Action<bool> callback, float timeout = 5) { m_tcp.Connect(host, port, callback, timeout); }

        public override void Close() { m_tcp.Close(); }

        public override void Send(int id, byte[] bytes) { m_tcp.Send(id, bytes); }

        /// <summary>
        /// The receive callback is wrapped in a LuaNetReceiver; passing null clears the receiver
        /// instead of wrapping null.
        /// </summary>
        public override void SetOnReceiveAction(Action<int, short, IntPtr, int> action) { m_tcp.receiver = action != null ? new LuaNetReceiver(action) : null; }

        public override void SetOnDisconnectAction(Action action) { m_tcp.onDisconnect = action; }

        TcpConnection m_tcp = new TcpConnection();
    }
}
