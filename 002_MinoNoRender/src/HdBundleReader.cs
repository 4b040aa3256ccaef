/*
 * Reads byte ranges from the uncompressed data stream of a UnityFS bundle that starts at some
 * offset inside a file. ReadRange parses the header and block table once per file-and-offset key
 * and caches the resulting Layout. It then finds the first covering block by binary search,
 * decompresses blocks one by one (stored or LZ4) and copies the needed slices out. The layout
 * cache and the single last-block cache are shared static state, guarded by one lock that is held
 * through all file I/O. ClearCache resets both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MinoNo.Render
{
    // Leitor direto do container .unity3d (formato UnityFS), sem carregar o
    // engine de AssetBundle. Apenas leitura, bloco a bloco: o bundle inteiro
    // nunca vive na memória.
    public static class HdBundleReader
    {
        /// <summary>
        /// Per-block sizes and flags, plus the running start offsets of each block in the
        /// compressed and uncompressed streams; total is the sum of all usize values.
        /// </summary>
        sealed class Layout
        {
            public long dataStart;              // início dos blocos compactados
            public uint[] usize, csize;
            public ushort[] bflags;
            /// <summary>
            /// Prefix sums, e.g. uncompressed sizes 100 and 50 give uStart 0 and 100.
            /// </summary>
            public long[] uStart, cStart;
            public long total;
        }
        /// <summary>
        /// Keyed by "file@offset", so several bundles inside one file get separate layouts.
        /// </summary>
        static readonly Dictionary<string, Layout> s_Cache = new Dictionary<string, Layout>();
        static readonly object s_Lock = new object();
        /// <summary>
        /// One-entry cache of the last decompressed block, so consecutive reads inside the same
        /// block skip decompression; ReadRange copies out of it, so callers never receive this
        /// array.
        /// </summary>
        static string s_LastKey; static byte[] s_LastData; static int s_LastBlock = -1;

        // Lê um intervalo [uoffset, uoffset+length) da representação descompactada
        // do nó em fileOffset. Abre/fecha o arquivo por chamada.
        public static byte[] ReadRange(string file, long fileOffset, long uoffset, int length)
        {
            // A zero length with a valid layout and uoffset within total yields an empty array,
            // since the copy loop never runs.
            if (length < 0 || uoffset < 0) return null;
            lock (s_Lock)
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                string key = file + "@" + fileOffset;
                Layout lay;
                if (!s_Cache.TryGetValue(key, out lay))
                {
                    lay = ReadLayout(fs, fileOffset);      // só cabeçalho+índice
                    if (lay == null) return null;
                    // When the cache grows past 256 entries it is emptied wholesale rather than
                    // trimmed.
                    if (s_Cache.Count > 256) s_Cache.Clear();
                    s_Cache[key] = lay;
                }
                // The whole range must lie inside the uncompressed stream, otherwise null; errors
                // thrown while reading or decompressing propagate to the caller.
                if (uoffset + length > lay.total) return null;
                var dst = new byte[length];
                int d = 0;
                int b = FindBlock(lay, uoffset);
                for (; d < length && b < lay.usize.Length; b++)
                {
                    byte[] blk = Block(fs, lay, key, b);
                    if (blk == null) return null;
                    // Trace with blocks [0,100) and [100,150), uoffset 90 and length 30. Block 0
                    // gives srcPos 90 and n 10. Block 1 then gives srcPos 0 and n 20.
                    long srcPos = uoffset + d - lay.uStart[b];
                    int n = (int)Math.Min(length - d, blk.Length - srcPos);
                    Buffer.BlockCopy(blk, (int)srcPos, dst, d, n);
                    d += n;
                }
                return d == length ? dst : null;
            }
        }

        /// <summary>
        /// Returns the last block whose start is at or below u, so when zero-size blocks share a
        /// start, the later one wins. The rounded-up midpoint keeps the loop from stalling when hi
        /// is lo + 1.
        /// </summary>
        static int FindBlock(Layout lay, long u)
        {
            int lo = 0, hi = lay.uStart.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                if (lay.uStart[mid] <= u) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        static byte[] Block(FileStream fs, Layout lay, string key, int b)
        {
            if (s_LastKey == key && s_LastBlock == b) return s_LastData;
            fs.Seek(lay.dataStart + lay.cStart[b], SeekOrigin.Begin);
            var comp = new byte[lay.csize[b]];
            ReadFully(fs, comp);
            byte[] data;
            // The low 6 bits of the block flags select compression; 2 and 3 are the LZ4 and LZ4HC
            // types, which share one block format.
            switch (lay.bflags[b] & 0x3F)
            {
                case 0: data = comp; break;
                case 2: case 3: data = Lz4(comp, (int)lay.usize[b]); break;
                default: return null;   // LZMA (1) e outros: sem suporte
            }
            // LZ4 output is already checked for exact size, so this mostly rejects stored blocks
            // whose compressed and uncompressed sizes disagree.
            if (data.Length != lay.usize[b]) return null;
            s_LastKey = key; s_LastBlock = b; s_LastData = data;
            return data;
        }

        // Analisa só o cabeçalho e a tabela de blocos; não descompacta os dados.
        static Layout ReadLayout(FileStream fs, long start)
        {
            fs.Seek(start, SeekOrigin.Begin);
            // The signature is read as a NUL-terminated string of at most 256 bytes.
            if (ReadCString(fs) != "UnityFS") return null;
            uint version = BeU32(fs);
            ReadCString(fs); ReadCString(fs);                 // unity versions
            long size = (long)BeU64(fs);
            uint compSize = BeU32(fs), uncompSize = BeU32(fs);
            uint flags = BeU32(fs);
            // From format version 7, the header is padded to a 16-byte boundary measured from the
            // bundle start.
            if (version >= 7) Align(fs, start, 16);
            long infoStart = fs.Position;
            // Sizes are checked against the file before allocating, so a corrupt header can't
            // trigger a huge allocation.
            if (compSize > fs.Length - start || uncompSize > int.MaxValue) return null;
            if ((flags & 0x80) != 0 && (size > fs.Length - start || compSize > size)) return null;
            var info = new byte[compSize];
            // With flag 0x80, the block table sits at the end of the bundle and the data follows
            // the header directly; otherwise the data follows the table.
            if ((flags & 0x80) != 0) fs.Seek(start + size - compSize, SeekOrigin.Begin);   // info-at-end
            ReadFully(fs, info);
            long afterInfo = (flags & 0x80) != 0 ? infoStart : fs.Position;

            byte[] bi;
            switch (flags & 0x3F)
            {
                case 0: bi = info; break;
                case 2: case 3: bi = Lz4(info, (int)uncompSize); break;
                default: return null;
            }
            if ((flags & 0x200) != 0) afterInfo = AlignValue(afterInfo - start, 16) + start; // block-info-alignment

            if (bi.Length < 20) return null;
            // 20 bytes is the 16-byte hash plus the 4-byte block count.
            int p = 16;  // uncompressedDataHash(16)
            int n = BeI32(bi, ref p);
            // Each block entry takes 10 bytes (4+4+2), so n is capped by the bytes left in the
            // table.
            if (n < 0 || n > (bi.Length - p) / 10) return null;
            var lay = new Layout { usize = new uint[n], csize = new uint[n], bflags = new ushort[n],
                                   uStart = new long[n], cStart = new long[n], dataStart = afterInfo };
            long us = 0, cs = 0;
            for (int i = 0; i < n; i++)
            {
                lay.usize[i] = (uint)BeI32(bi, ref p);
                lay.csize[i] = (uint)BeI32(bi, ref p);
                lay.bflags[i] = (ushort)((bi[p] << 8) | bi[p + 1]); p += 2;
                // A negative int cast to uint exceeds int.MaxValue, so it is rejected here.
                if (lay.usize[i] > int.MaxValue || lay.csize[i] > int.MaxValue) return null;
                lay.uStart[i] = us; lay.cStart[i] = cs;
                us += lay.usize[i]; cs += lay.csize[i];
            }
            // The compressed blocks must fit between the data start and the end of the file.
            if (cs > fs.Length - afterInfo) return null;
            lay.total = us;
            return lay;
        }

        // Descompressor LZ4 de bloco (algo 2 e 3).
        public static byte[] Lz4(byte[] src, int outLen)
        {
            // Each input byte can expand to at most about 255 output bytes, so larger sizes are
            // rejected before allocating.
            if (outLen < 0 || outLen > (long)src.Length * 255 + 16)
                throw new InvalidDataException("LZ4: tamanho invalido " + outLen);
            var dst = new byte[outLen];
            int si = 0, di = 0;
            while (si < src.Length)
            {
                int token = src[si++];
                int litLen = token >> 4;
                // A nibble of 15 is extended by following bytes until one is below 255, e.g. bytes
                // 255 and 10 give 15+255+10 = 280.
                if (litLen == 15) { int x; do { if (si >= src.Length) throw new InvalidDataException("LZ4: dados truncados"); x = src[si++]; litLen += x; } while (x == 255); }
                if (litLen > src.Length - si || litLen > outLen - di) throw new InvalidDataException("LZ4: literais invalidos");
                Buffer.BlockCopy(src, si, dst, di, litLen);
                si += litLen; di += litLen;
                // The final sequence carries literals only, so running out of input right here is
                // the normal end.
                if (si >= src.Length) break;                    // último conjunto: só literais
                if (src.Length - si < 2) throw new InvalidDataException("LZ4: dados truncados");
                // The match offset is a 2-byte little-endian distance back into the output; the
                // low nibble plus 4 is the match length.
                int offset = src[si] | (src[si + 1] << 8); si += 2;
                int mLen = token & 15;
                if (mLen == 15) { int x; do { if (si >= src.Length) throw new InvalidDataException("LZ4: dados truncados"); x = src[si++]; mLen += x; } while (x == 255); }
                mLen += 4;
                int mp = di - offset;
                if (offset <= 0 || mp < 0) throw new InvalidDataException("LZ4: deslocamento invalido");
                if (mLen > outLen - di) throw new InvalidDataException("LZ4: copia excede a saida");
                // Overlapping matches are copied byte by byte so they repeat a pattern, e.g.
                // offset 1 with length 5 writes the previous byte five times.
                if (offset >= mLen) { Buffer.BlockCopy(dst, mp, dst, di, mLen); di += mLen; }
                else for (int k = 0; k < mLen; k++) dst[di++] = dst[mp + k];   // sobreposicao
            }
            if (di != outLen) throw new InvalidDataException("LZ4: " + di + " bytes, esperado " + outLen);
            return dst;
        }

        static void ReadFully(Stream s, byte[] buf)
        {
            int done = 0;
            while (done < buf.Length)
            {
                int r = s.Read(buf, done, buf.Length - done);
                if (r <= 0) throw new EndOfStreamException();
                done += r;
            }
        }
        static string ReadCString(Stream s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 256; i++)
            {
                int c = s.ReadByte();
                // Stops at a NUL byte or at end of stream (-1); each byte maps directly to one
                // char.
                if (c <= 0) break;
                sb.Append((char)c);
            }
            return sb.ToString();
        }
        static uint BeU32(Stream s)
        {
            var b = new byte[4]; ReadFully(s, b);
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
        /// <summary>
        /// C# evaluates operands left to right, so the first 4 bytes read become the high word.
        /// </summary>
        static ulong BeU64(Stream s) { return ((ulong)BeU32(s) << 32) | BeU32(s); }
        static int BeI32(byte[] b, ref int p)
        {
            int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]; p += 4; return v;
        }
        static void Align(Stream s, long start, int a) { s.Position = AlignValue(s.Position - start, a) + start; }
        /// <summary>
        /// Rounds v up to a multiple of a, e.g. 0x45 with a = 16 gives 0x50.
        /// </summary>
        static long AlignValue(long v, int a) { return (v + a - 1) / a * a; }

        /// <summary>
        /// Takes the same lock as ReadRange, so a clear never interleaves with a read in progress.
        /// </summary>
        internal static void ClearCache()
        { lock (s_Lock) { s_Cache.Clear(); s_LastKey = null; s_LastData = null; s_LastBlock = -1; } }
    }
}
