/*
 * Keeps recycled byte arrays in stacks grouped by length, shared across threads under one lock.
 * Get returns a pooled array of the requested length, rounded up if asked, or allocates a new one.
 * Recycle files an array under its exact length for later Get calls.
 */
using System;
using System.Collections.Generic;

namespace Framework
{
    public static class BufferPool
    {
        public static byte[] Get(int size, bool powOf2 = true)
        {
            if (size == 0)
            {
                return Array.Empty<byte>();
            }

            // Sets every bit below the highest set bit, then adds one: 100 becomes 127, then 128.
            if (powOf2)
            {
                size |= size >> 1;
                size |= size >> 2;
                size |= size >> 4;
                size |= size >> 8;
                size |= size >> 16;
                size = size + 1;
            }

            lock (m_Size2Buffers)
            {
                if (m_Size2Buffers.TryGetValue(size, out var stack) && stack.Count >= 1)
                {
                    return stack.Pop();
                }
            }

            return new byte[size];
        }

        public static void Recycle(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return;
            }

            // Arrays are keyed by their exact Length, so a later Get finds one only when it asks
            // for that same size.
            lock (m_Size2Buffers)
            {
                if (!m_Size2Buffers.TryGetValue(buffer.Length, out var stack))
                {
                    stack = new Stack<byte[]>();
                    m_Size2Buffers.Add(buffer.Length, stack);
                }

                stack.Push(buffer);
            }
        }

        private static Dictionary<int, Stack<byte[]>> m_Size2Buffers = new Dictionary<int, Stack<byte[]>>();
    }
}
