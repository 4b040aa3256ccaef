// Stand-in for Unity's download and upload handlers (not the engine).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        ulong m_ContentLength, m_Received;

        public bool isDone { get; private set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;
        /// <summary>
        /// This always decodes as UTF-8. Unity takes the encoding from the charset of the
        /// response's Content-Type and uses UTF-8 only as the default.
        /// </summary>
        protected virtual string GetText() { var d = GetData(); return d == null ? null : Encoding.UTF8.GetString(d); }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        protected internal virtual float GetProgress() => m_ContentLength > 0 ? Math.Min(1f, (float)m_Received / m_ContentLength) : 0f;
        public virtual void Dispose() { }

        internal void OnContentLength(ulong len) { m_ContentLength = len; ReceiveContentLengthHeader(len); }
        internal bool OnData(byte[] d, int n) { m_Received += (ulong)n; return ReceiveData(d, n); }
        internal void OnComplete() { isDone = true; CompleteContent(); }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_Data = new MemoryStream();
        protected override bool ReceiveData(byte[] data, int dataLength) { m_Data.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() => m_Data.ToArray();
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        FileStream m_File;

        public DownloadHandlerFile(string path) : this(path, false) { }
        public DownloadHandlerFile(string path, bool append)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            m_File = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        protected override bool ReceiveData(byte[] data, int dataLength) { m_File?.Write(data, 0, dataLength); return m_File != null; }
        protected override void CompleteContent() { m_File?.Dispose(); m_File = null; }
        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        public override void Dispose() { m_File?.Dispose(); m_File = null; }
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        internal readonly byte[] m_Buffer;
        public DownloadHandlerScript() { }
        /// <summary>
        /// Only this buffer's length is used here, as the read size in SendWebRequest. Each chunk
        /// arrives in a new array, whereas Unity passes this same buffer to every ReceiveData call.
        /// </summary>
        public DownloadHandlerScript(byte[] preallocatedBuffer) { m_Buffer = preallocatedBuffer; }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; contentType = "application/octet-stream"; }
    }
}
