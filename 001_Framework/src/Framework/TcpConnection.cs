/*
 * Each Connect creates a new Link and starts a background thread. That thread opens the socket,
 * adds TLS when the resolved route asks for it, then starts a writer thread and itself becomes the
 * reader. The threads and Update share the Link: the closed flag and both queues are guarded by
 * m_Lock, while result and lost are volatile flags that Update polls. Send queues a packet and
 * signals the writer. Update reports the connect result once, hands received packets to the
 * receiver, and on loss closes and raises onDisconnect. Close detaches the Link, returns queued
 * packets to their pools, wakes the writer and disposes the stream and client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// The game server connection. A frame is a 10-byte header followed by the body:
    /// id (int32), sequence (int16), body length (int32), all big-endian (BytesUtil turns them
    /// from the machine's little-endian order). Each Send numbers its packet with the next
    /// sequence, starting at 1 on every Connect.
    /// Sockets run on their own threads; the connect result, the received packages and the
    /// disconnect are handed over on the thread that calls Update.
    /// </summary>
    public class TcpConnection
    {
        /// <summary>
        /// 4 bytes of id, 2 of sequence and 4 of body length.
        /// </summary>
        public const int HeaderSize = 10;

        public INetReceiver receiver;

        /// <summary>
        /// Called from Update when the server closes the connection or it breaks; not after Close.
        /// </summary>
        public Action onDisconnect;

        private sealed class Link
        {
            public Action<bool> callback;
            public TcpClient client;
            public Stream stream;
            public string error;
            public bool closed;
            /// <summary>
            /// Makes the connect callback fire at most once per link.
            /// </summary>
            public bool reported;
            /// <summary>0 while connecting, 1 connected, -1 failed.</summary>
            public volatile int result;
            public volatile bool lost;
            /// <summary>
            /// Each Send signals once per queued packet, and Close adds one more signal so a
            /// waiting writer wakes up, sees closed and exits.
            /// </summary>
            public NetSemaphore sendSignal = new NetSemaphore();
            public Queue<INetPackage> sends = new Queue<INetPackage>();
            public Queue<INetPackage> received = new Queue<INetPackage>();
        }

        /// <summary>
        /// A static pool shared by every connection and by both its threads.
        /// </summary>
        private static INetPackagePool s_Pool = new NetPackagePool<NetPackage> { maxCount = 256 };
        private readonly object m_Lock = new object();
        private Link m_Link;
        /// <summary>
        /// A short that is incremented unchecked, so after 32767 the next sequence is -32768.
        /// </summary>
        private short m_Sequence;

        public bool IsConnect()
        {
            var link = m_Link;
            return link != null && link.result > 0 && !link.lost;
        }

        /// <summary>
        /// The callback gets true once connected (and the TLS handshake done when the route asks
        /// for it), false when refused, failed or not done within timeout seconds.
        /// </summary>
        public void Connect(string host, int port, Action<bool> callback, float timeout = 5)
        {
            // Retires the previous link first. Its threads keep only their own Link object, so
            // they cannot touch the new one.
            Close();
            m_Sequence = 0;
            var link = new Link { callback = callback };
            m_Link = link;
            // The guard refuses before any socket opens; the refusal is reported on the next Update.
            if (FrameworkSeams.tcpGuard != null && !FrameworkSeams.tcpGuard(host, port))
            {
                link.error = "refused by tcpGuard";
                link.result = -1;
                return;
            }
            var route = TcpTransport.Resolve(host, port);
            // Example: the default 5 seconds becomes 5000 ms, and the same budget covers both the
            // connect and the TLS handshake.
            int timeoutMs = (int)(timeout * 1000);
            var thread = new Thread(() => Run(link, route, host, port, timeoutMs));
            thread.IsBackground = true;
            thread.Name = "TcpConnection " + host + ":" + port;
            thread.Start();
        }

        public void Close()
        {
            var link = m_Link;
            // Detached before locking, so Send and Update stop using this link at once.
            m_Link = null;
            if (link == null)
            {
                return;
            }
            lock (m_Lock)
            {
                link.closed = true;
                while (link.sends.Count > 0)
                    Recycle(link.sends.Dequeue());
                while (link.received.Count > 0)
                    Recycle(link.received.Dequeue());
            }
            link.sendSignal.ProduceResrouce();
            // Disposing the stream and client also ends a blocked read. The reader then marks this
            // detached link lost, which Update no longer sees.
            link.stream?.Dispose();
            link.client?.Dispose();
        }

        /// <summary>
        /// The bytes are copied, so the caller may reuse the array. Dropped when not connected.
        /// </summary>
        public void Send(int id, byte[] bytes)
        {
            var link = m_Link;
            if (link == null || link.result <= 0 || link.lost)
            {
                Debug.LogWarning("TcpConnection.Send(" + id + "): not connected, dropped");
                return;
            }
            // A null body is sent as an empty body.
            int length = bytes != null ? bytes.Length : 0;
            var package = s_Pool.Get();
            package.id = id;
            package.sequence = ++m_Sequence;
            package.body = BufferPool.Get(length);
            package.bodyLength = length;
            if (length > 0)
                Buffer.BlockCopy(bytes, 0, package.body, 0, length);
            // The writer thread dequeues concurrently, so the queue is touched only under the
            // lock.
            lock (m_Lock)
            {
                link.sends.Enqueue(package);
            }
            link.sendSignal.ProduceResrouce();
        }

        public void Update()
        {
            var link = m_Link;
            if (link == null)
            {
                return;
            }
            // On failure, Close runs before the callback, so the callback may call Connect again
            // without the new link being closed.
            if (!link.reported && link.result != 0)
            {
                link.reported = true;
                bool ok = link.result > 0;
                if (!ok)
                {
                    Debug.LogWarning("TcpConnection: connect failed: " + link.error);
                    Close();
                }
                link.callback?.Invoke(ok);
            }
            // Read before draining: the reader queues its last packages before it marks the link lost.
            bool lost = link.lost;
            // Rechecked on every packet, so a receiver that closes or reconnects inside OnReceive
            // stops the drain.
            while (m_Link == link)
            {
                INetPackage package;
                lock (m_Lock)
                {
                    if (link.received.Count == 0)
                        break;
                    package = link.received.Dequeue();
                }
                try
                {
                    // The package and its body go back to the pools right after OnReceive returns,
                    // even when it throws, so the receiver must not keep them.
                    receiver?.OnReceive(package);
                }
                finally
                {
                    Recycle(package);
                }
            }
            if (lost && m_Link == link)
            {
                Debug.LogWarning("TcpConnection: disconnected: " + link.error);
                Close();
                onDisconnect?.Invoke();
            }
        }

        private void Run(Link link, TcpRoute route, string host, int port, int timeoutMs)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var client = new TcpClient();
            try
            {
                lock (m_Lock)
                {
                    if (link.closed)
                    {
                        client.Dispose();
                        return;
                    }
                    link.client = client;
                }
                // A resolved route replaces the host and port. ConnectAsync failures arrive
                // wrapped in AggregateException, which the catch unwraps.
                if (!client.ConnectAsync(route != null ? route.host : host, route != null ? route.port : port).Wait(timeoutMs))
                    throw new TimeoutException("no connection within " + timeoutMs + " ms");
                client.NoDelay = true;
                Stream stream = client.GetStream();
                if (route != null && route.tls)
                    stream = TcpTransport.OpenTls(client, route, Math.Max(1, timeoutMs - (int)watch.ElapsedMilliseconds));
                // Close may have run during the connect; it saw no stream yet, so the stream is
                // disposed here instead.
                lock (m_Lock)
                {
                    if (link.closed)
                    {
                        stream.Dispose();
                        return;
                    }
                    link.stream = stream;
                    // Set after the stream is stored, so Send only queues packets once the writer
                    // has a stream to write to.
                    link.result = 1;
                }
            }
            catch (Exception e)
            {
                client.Dispose();
                link.error = (e is AggregateException && e.InnerException != null ? e.InnerException : e).Message;
                link.result = -1;
                return;
            }
            // The writer gets its own thread, and this thread goes on as the reader.
            var sender = new Thread(() => Write(link));
            sender.IsBackground = true;
            sender.Name = "TcpConnection send";
            sender.Start();
            Read(link);
        }

        private void Read(Link link)
        {
            var header = new byte[HeaderSize];
            try
            {
                // A clean end of stream between frames leaves the loop and counts as closed by the
                // server.
                while (ReadFull(link.stream, header, HeaderSize))
                {
                    int id = ReadInt(header, 0);
                    short sequence = ReadShort(header, 4);
                    int length = ReadInt(header, 6);
                    // A negative length cannot be a frame; the exception ends reading and marks
                    // the link lost.
                    if (length < 0)
                        throw new InvalidDataException("body length " + length);
                    var body = BufferPool.Get(length);
                    // The stream ended in the middle of a body; this is treated like the server
                    // closing.
                    if (!ReadFull(link.stream, body, length))
                    {
                        BufferPool.Recycle(body);
                        break;
                    }
                    var package = s_Pool.Get();
                    package.id = id;
                    package.sequence = sequence;
                    package.body = body;
                    package.bodyLength = length;
                    lock (m_Lock)
                    {
                        // After Close the package is returned and the thread exits without marking
                        // the link lost.
                        if (link.closed)
                        {
                            Recycle(package);
                            return;
                        }
                        link.received.Enqueue(package);
                    }
                }
                link.error = "closed by the server";
            }
            catch (Exception e)
            {
                link.error = e.Message;
            }
            link.lost = true;
        }

        private void Write(Link link)
        {
            var header = new byte[HeaderSize];
            while (true)
            {
                // Blocks until Send queues a packet or Close wakes it.
                link.sendSignal.WaitResource();
                INetPackage package;
                lock (m_Lock)
                {
                    // Empty after a signal happens only through Close's extra signal, so the
                    // writer exits.
                    if (link.closed || link.sends.Count == 0)
                        return;
                    package = link.sends.Dequeue();
                }
                try
                {
                    WriteInt(header, 0, package.id);
                    WriteShort(header, 4, package.sequence);
                    WriteInt(header, 6, package.bodyLength);
                    link.stream.Write(header, 0, HeaderSize);
                    link.stream.Write(package.body, 0, package.bodyLength);
                    link.stream.Flush();
                }
                catch (Exception e)
                {
                    // A failed write also marks the link lost, so Update reports the disconnect
                    // just as it does for a read failure.
                    link.error = e.Message;
                    link.lost = true;
                    return;
                }
                finally
                {
                    Recycle(package);
                }
            }
        }

        private static void Recycle(INetPackage package)
        {
            BufferPool.Recycle(package.body);
            s_Pool.Recycle(package);
        }

        private static bool ReadFull(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                // Zero means the peer closed the stream.
                if (n <= 0)
                    return false;
                offset += n;
            }
            return true;
        }

        private static int ReadInt(byte[] buffer, int offset)
        {
            // Example: the bytes 00 00 00 2A read little-endian give 0x2A000000, which reversed
            // becomes 42.
            int value = BitConverter.ToInt32(buffer, offset);
            return BitConverter.IsLittleEndian ? BytesUtil.Reverse(value) : value;
        }

        private static short ReadShort(byte[] buffer, int offset)
        {
            short value = BitConverter.ToInt16(buffer, offset);
            return BitConverter.IsLittleEndian ? BytesUtil.Reverse(value) : value;
        }

        private static void WriteInt(byte[] buffer, int offset, int value)
        {
            // TryWriteBytes writes in machine order, so the value is reversed first on
            // little-endian machines to put it on the wire big-endian.
            BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, 4), BitConverter.IsLittleEndian ? BytesUtil.Reverse(value) : value);
        }

        private static void WriteShort(byte[] buffer, int offset, short value)
        {
            BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, 2), BitConverter.IsLittleEndian ? BytesUtil.Reverse(value) : value);
        }
    }
}
