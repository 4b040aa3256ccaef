/*
 * Streams a ranged HTTP download straight into a caller-owned Stream instead of memory. The
 * constructor takes the total expected size and the byte count already stored. The Content-Length
 * header is checked against the remaining bytes, and each received chunk is written, flushed and
 * reported to onReceiveData.
 */
using System;
using System.IO;
using UnityEngine.Networking;

namespace Framework
{
    public class DownloadHandlerStream : DownloadHandlerScript
    {
        public int size;

        public int currentSize;

        private UnityWebRequest m_WebRequest;

        private Stream m_Stream;

        private Action<int> m_OnReceiveData;

        private bool m_IsError;

        /// <summary>
        /// Bytes present before this request; size minus this value is what the server must send.
        /// </summary>
        private readonly int m_StartSize;

        public DownloadHandlerStream(UnityWebRequest webRequest, Stream stream, int size, int currentSize, Action<int> onReceiveData)
        {
            this.size = size;
            this.currentSize = currentSize;
            m_StartSize = currentSize;
            m_WebRequest = webRequest;
            m_Stream = stream;
            m_OnReceiveData = onReceiveData;
        }

        protected override float GetProgress()
        {
            if (size != 0)
            {
                return (float)currentSize / (float)size;
            }
            return 0f;
        }

        protected override void ReceiveContentLengthHeader(ulong contentLength)
        {
            // For example, with size 1000 and 400 bytes already stored, the server must report
            // 600. Any other length, or a response code of 400 or more, flags an error.
            if (size - m_StartSize != (int)contentLength || m_WebRequest.responseCode >= 400)
            {
                m_IsError = true;
            }
            else
            {
                base.ReceiveContentLengthHeader(contentLength);
            }
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            // Returning false makes UnityWebRequest abort the transfer, so nothing is written
            // after a bad header.
            if (m_IsError)
            {
                return false;
            }
            m_Stream.Write(data, 0, dataLength);
            // Flushed after each chunk, so received bytes reach the stream even if the request is
            // aborted later.
            m_Stream.Flush();
            currentSize += dataLength;
            if (m_OnReceiveData != null)
            {
                m_OnReceiveData(dataLength);
            }
            return base.ReceiveData(data, dataLength);
        }
    }
}
