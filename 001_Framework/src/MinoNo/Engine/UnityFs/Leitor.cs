/*
 * Reads binary structures used in Unity asset data: the index of a SerializedFile, and raw LZ4
 * blocks. BinReader walks a bounded slice of a byte array with endian-aware, alignment-aware
 * reads, and throws InvalidDataException on any read past the slice. SerializedFile.Parse fetches
 * bytes through a readAt(position, count) delegate. It first reads the always big-endian header to
 * learn the metadata size, version and data endianness. It then re-reads from offset 0 through the
 * end of the metadata and walks types, objects, script references and externals in file order.
 * MemorySource and FileSource supply random-access bytes, and UnityFsNode describes one file
 * inside a bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MinoNo.Engine.UnityFs
{
    // ======================================================================
    // LEITOR BINARIO
    internal sealed class BinReader
    {
        /// <summary>
        /// m_Start and m_End bound the readable window inside m_Buf, and m_Pos is an absolute index
        /// into m_Buf. Every read stays inside the window even when the array is larger.
        /// </summary>
        private readonly byte[] m_Buf;
        private readonly int m_Start, m_End;
        private int m_Pos;
        /// <summary>
        /// Public and mutable, so a caller may switch byte order between reads on the same reader.
        /// </summary>
        public bool bigEndian;

        public BinReader(byte[] buf, int start, int length, bool bigEndian)
        {
            if (buf == null) throw new ArgumentNullException("buf");
            // Rejects a window that starts or ends outside buf. The check also fails for negative
            // start or length.
            if (start < 0 || length < 0 || start + length > buf.Length) throw new ArgumentOutOfRangeException("length");
            m_Buf = buf;
            m_Start = start;
            m_End = start + length;
            m_Pos = start;
            this.bigEndian = bigEndian;
        }

        public BinReader(byte[] buf, bool bigEndian) : this(buf, 0, buf.Length, bigEndian) { }

        /// Posicao relativa ao inicio do bloco.
        public int Position
        {
            get { return m_Pos - m_Start; }
            set
            {
                // Seeking exactly to the end is allowed and leaves Remaining at 0; one byte
                // further throws.
                if (value < 0 || m_Start + value > m_End) throw new InvalidDataException("posicao fora do bloco: " + value);
                m_Pos = m_Start + value;
            }
        }

        public int Length { get { return m_End - m_Start; } }
        public int Remaining { get { return m_End - m_Pos; } }

        private void Need(int n)
        {
            // Central bounds check used before every fixed-size read, so a truncated block fails
            // with position and length in the message instead of an index error.
            if (n < 0 || m_Pos + n > m_End) throw new InvalidDataException("leitura alem do fim (" + n + " bytes na posicao " + Position + " de " + Length + ")");
        }

        public byte U8() { Need(1); return m_Buf[m_Pos++]; }
        public bool Bool() { return U8() != 0; }

        public ushort U16()
        {
            Need(2);
            int a = m_Buf[m_Pos], b = m_Buf[m_Pos + 1];
            m_Pos += 2;
            // Bytes 0x34 0x12 give 0x1234 in little-endian and 0x3412 in big-endian.
            return (ushort)(bigEndian ? (a << 8) | b : (b << 8) | a);
        }
        public short I16() { return (short)U16(); }

        public uint U32()
        {
            Need(4);
            uint a = m_Buf[m_Pos], b = m_Buf[m_Pos + 1], c = m_Buf[m_Pos + 2], d = m_Buf[m_Pos + 3];
            m_Pos += 4;
            // Bytes 01 00 00 00 give 1 in little-endian and 0x01000000 in big-endian.
            return bigEndian ? (d | (c << 8) | (b << 16) | (a << 24)) : ((d << 24) | (c << 16) | (b << 8) | a);
        }
        public int I32() { return unchecked((int)U32()); }

        public long I64()
        {
            ulong hi, lo;
            // The two 32-bit halves are read in the file's byte order: high half first in
            // big-endian, low half first in little-endian.
            if (bigEndian) { hi = U32(); lo = U32(); }
            else { lo = U32(); hi = U32(); }
            return unchecked((long)((hi << 32) | lo));
        }

        public byte[] Bytes(int n)
        {
            Need(n);
            var r = new byte[n];
            Buffer.BlockCopy(m_Buf, m_Pos, r, 0, n);
            m_Pos += n;
            return r;
        }

        public void Skip(int n) { Need(n); m_Pos += n; }

        /// Alinha a proxima leitura. Convencao do Unity: campo de 4/8 bytes
        /// se alinha no limite do campo.
        public void Align(int a)
        {
            int p = Position;
            // Alignment counts from the start of the window, not of the whole array. At Position 5
            // with a = 4, rem is 1 and the reader moves to 8. Padding that would pass the window
            // end throws through the Position setter.
            int rem = p % a;
            if (rem != 0) Position = p + (a - rem);
        }

        public string CString()
        {
            // The scan stops at the window end. A string that runs to the end without a zero byte
            // throws, rather than returning a partial string.
            int end = m_Pos;
            while (end < m_End && m_Buf[end] != 0) end++;
            if (end >= m_End) throw new InvalidDataException("string sem terminador na posicao " + Position);
            string s = Encoding.UTF8.GetString(m_Buf, m_Pos, end - m_Pos);
            m_Pos = end + 1; // pula o \0
            return s;
        }

        /// Campo length-prefixed usado pelo formato v17+: bytes + alinha a 4.
        public byte[] AlignedBytes()
        {
            // A 32-bit length, that many bytes, then padding. From position 0 with length 5 the
            // reader consumes 4 + 5 = 9 bytes and then aligns to 12.
            int n = I32();
            if (n < 0) throw new InvalidDataException("tamanho negativo: " + n);
            var r = Bytes(n);
            Align(4);
            return r;
        }

        public string AlignedString()
        {
            int n = I32();
            if (n < 0) throw new InvalidDataException("tamanho negativo: " + n);
            // Checks the whole length before decoding, so an oversized length throws instead of
            // reading past the window.
            Need(n);
            string s = Encoding.UTF8.GetString(m_Buf, m_Pos, n);
            m_Pos += n;
            Align(4);
            return s;
        }
    }

    // ======================================================================
    // LZ4 BLOCK
    /// Descompressor de LZ4 block, so o formato de bloco (sem frame). So
    /// descompressao, que e o que usamos; compressao nunca roda aqui.
    ///
    /// Formato: sequencias de [token][literal][offset16][match]; o token tem
    /// o tamanho de literal nos 4 bits altos e o de match (+4) nos baixos, com
    /// 15 = "soma os bytes seguintes ate um byte < 255". A ultima sequencia
    /// termina apos o literal, sem offset/match.
    internal static class Lz4
    {
        /// <summary>
        /// Decodes one raw LZ4 block from src into dst and returns the number of bytes written.
        /// Every length and offset is checked against both buffers before any copy, so malformed
        /// input throws InvalidDataException rather than writing outside dst.
        /// </summary>
        public static unsafe int Decode(byte[] src, int srcOff, int srcLen, byte[] dst, int dstOff, int dstLen)
        {
            if (srcOff < 0 || srcLen < 0 || srcOff + srcLen > src.Length) throw new ArgumentOutOfRangeException("srcLen");
            if (dstOff < 0 || dstLen < 0 || dstOff + dstLen > dst.Length) throw new ArgumentOutOfRangeException("dstLen");
            // Empty input decodes to zero bytes without touching dst.
            if (srcLen == 0) return 0;

            fixed (byte* pSrc = src)
            fixed (byte* pDst = dst)
            {
                byte* ip = pSrc + srcOff;
                byte* ipEnd = ip + srcLen;
                byte* op = pDst + dstOff;
                byte* opStart = op;
                byte* opEnd = op + dstLen;

                while (ip < ipEnd)
                {
                    uint token = *ip++;

                    // literais
                    long litLen = token >> 4;
                    // Extension bytes add up until one is below 255: token 0xF0 followed by 255
                    // and 10 gives 15 + 255 + 10 = 280 literal bytes.
                    if (litLen == 15)
                    {
                        uint b;
                        do
                        {
                            if (ip >= ipEnd) throw new InvalidDataException("lz4: comprimento de literal truncado");
                            b = *ip++;
                            litLen += b;
                        } while (b == 255);
                    }
                    // The literal must fit both in the remaining input and in the remaining output
                    // space.
                    if (litLen > ipEnd - ip || litLen > opEnd - op)
                        throw new InvalidDataException("lz4: literal fora dos limites");
                    Copy(op, ip, (int)litLen);
                    ip += litLen;
                    op += litLen;

                    // a ultima sequencia e so literal
                    if (ip >= ipEnd) break;

                    // offset 16 bits
                    if (ipEnd - ip < 2) throw new InvalidDataException("lz4: offset truncado");
                    // The offset is a little-endian 16-bit distance back into already written
                    // output.
                    int offset = *ip | (ip[1] << 8);
                    ip += 2;
                    // Offset 0 is rejected, and so is a distance reaching before dstOff: matches
                    // may only reference bytes this call has written.
                    if (offset == 0 || offset > op - opStart) throw new InvalidDataException("lz4: offset invalido " + offset);

                    // match
                    long matchLen = token & 0xF;
                    if (matchLen == 15)
                    {
                        uint b;
                        do
                        {
                            if (ip >= ipEnd) throw new InvalidDataException("lz4: comprimento de match truncado");
                            b = *ip++;
                            matchLen += b;
                        } while (b == 255);
                    }
                    // The encoded match length omits the 4-byte minimum, so a low nibble of 0
                    // means a 4-byte match.
                    matchLen += 4;
                    if (matchLen > opEnd - op) throw new InvalidDataException("lz4: match alem do fim da saida");

                    byte* match = op - offset;
                    // When offset >= matchLen the source bytes are complete before copying starts,
                    // so one block copy is correct.
                    if (offset >= matchLen) { Copy(op, match, (int)matchLen); op += matchLen; }
                    else if (offset == 1)
                    {
                        // repeticao de um byte: o caso dos preenchimentos longos
                        byte v = match[0];
                        // With offset 1, every output byte equals the previous one, so a fill loop
                        // replaces copying.
                        byte* end = op + matchLen;
                        while (op < end) *op++ = v;
                    }
                    else
                    {
                        // copia que se sobrepoe (RLE de padroes): byte a byte
                        // com granularidade de offset
                        byte* end = op + matchLen;
                        while (op < end)
                        {
                            // The copyable chunk doubles each pass, because op - match grows while
                            // match stays fixed. For offset 3 and matchLen 10 the chunks are 3, 6
                            // and then 1.
                            long chunk = Math.Min(end - op, op - match);
                            Copy(op, match, (int)chunk);
                            op += chunk;
                        }
                    }
                }
                // Reports only bytes written by this call, relative to dstOff.
                return (int)(op - opStart);
            }
        }

        private static unsafe void Copy(byte* d, byte* s, int n)
        {
            // Copies of 64 or more bytes go to Buffer.MemoryCopy. Shorter ones move 8 bytes at a
            // time, then single bytes. Callers pass ranges that do not overlap within one call.
            if (n >= 64) { Buffer.MemoryCopy(s, d, n, n); return; }
            while (n >= 8) { *(long*)d = *(long*)s; d += 8; s += 8; n -= 8; }
            while (n-- > 0) *d++ = *s++;
        }

        public static byte[] Decode(byte[] src, int srcOff, int srcLen, int uncompressedSize)
        {
            var dst = new byte[uncompressedSize];
            int n = Decode(src, srcOff, srcLen, dst, 0, uncompressedSize);
            // Output shorter than uncompressedSize is treated as corrupt input rather than
            // returned short.
            if (n != uncompressedSize) throw new InvalidDataException("lz4: esperado " + uncompressedSize + " bytes, obtido " + n);
            return dst;
        }
    }

// ======================================================================
    // SERIALIZEDFILE: INDICE (SEM TYPETREE)
    /// Tipo registrado num SerializedFile. So o necessario para achar o
    /// objeto.
    public sealed class SerializedType
    {
        public int classId;
        public bool isStrippedType;
        /// <summary>
        /// -1 is kept when the file supplies no value; ReadType always overwrites it.
        /// </summary>
        public short scriptTypeIndex = -1;
        public byte[] scriptId; // 16 bytes, so em ref type com script ou classe 114
        public byte[] oldTypeHash; // 16 bytes
    }

    /// Entrada da tabela de objetos.
    public sealed class ObjectInfo
    {
        public long pathId;
        /// <summary>
        /// Absolute offset within the serialized file data: ReadMetadata adds dataOffset to the
        /// stored value.
        /// </summary>
        public long byteStart;
        public uint byteSize;
        public int typeIndex;
        /// <summary>
        /// Copied from types[typeIndex] at parse time, so lookups need not touch the type list.
        /// </summary>
        public int classId;
        public override string ToString()
        {
            return pathId + " classe " + classId + " (" + byteSize + " bytes)";
        }
    }

    /// Arquivo referenciado por este SerializedFile.
    public sealed class FileIdentifier
    {
        /// <summary>
        /// Filled in order: tempEmpty string, 16-byte guid, type, then path, as read from the
        /// externals table.
        /// </summary>
        public string tempEmpty;
        public byte[] guid;
        public int type;
        public string path;
    }

    /// SerializedFile versoes 17..22. Le o indice sem precisar da TypeTree:
    /// pathIds, offsets, tipos e cabecalho.
    public sealed class SerializedFile
    {
        /// <summary>
        /// Ordered as in the file; ObjectInfo.typeIndex indexes into this list.
        /// </summary>
        public readonly List<SerializedType> types = new List<SerializedType>();
        public readonly List<ObjectInfo> objects = new List<ObjectInfo>();
        /// <summary>
        /// Keyed by pathId; if the table repeats a pathId, the later entry replaces the earlier
        /// one.
        /// </summary>
        public readonly Dictionary<long, ObjectInfo> byPathId = new Dictionary<long, ObjectInfo>();
        /// (fileId, pathId) dos scripts
        public readonly List<KeyValuePair<int, long>> scripts = new List<KeyValuePair<int, long>>();
        public readonly List<FileIdentifier> externals = new List<FileIdentifier>();

        public uint metadataSize;
        public long fileSize;
        public uint version;
        public long dataOffset;
        public bool bigEndianData;
        public string unityVersion;
        public int targetPlatform;
        public bool enableTypeTree;
        public string userInformation;

        /// <summary>
        /// Reads count bytes at a position measured from the start of this serialized file. It is
        /// used for both metadata and object payloads.
        /// </summary>
        private Func<long, int, byte[]> m_ReadAt;

        /// <summary>
        /// Parsing is eager: the whole metadata is read and indexed here, and only object payloads
        /// are fetched later on demand.
        /// </summary>
        public static SerializedFile Parse(Func<long, int, byte[]> readAt, long nodeSize)
        {
            var f = new SerializedFile();
            f.m_ReadAt = readAt;
            f.ReadMetadata(nodeSize);
            return f;
        }

        private void ReadMetadata(long nodeSize)
        {
            // Cabecalho de 20 bytes, SEMPRE big-endian
            var hdr = new BinReader(m_ReadAt(0, (int)Math.Min(nodeSize, 48)), true);
            // These 16 bytes and the endian flag are big-endian whatever the data's byte order,
            // which the flag itself selects.
            metadataSize = hdr.U32();
            fileSize = hdr.U32();
            version = hdr.U32();
            dataOffset = hdr.U32();
            // The check only rejects versions below 17.
            if (version < 17) throw new NotSupportedException("SerializedFile versao " + version + " nao suportada (so 17..22)");
            bigEndianData = hdr.Bool();
            hdr.Skip(3); // reserved

            // The v22 header adds 4 + 8 + 8 + 8 bytes after the first 20, which is why 48 bytes
            // were read up front. Older headers leave the reader at 20.
            if (version >= 22)
            {
                // so no v22: 32 bits viram 64
                metadataSize = hdr.U32();
                fileSize = hdr.I64();
                dataOffset = hdr.I64();
                hdr.I64(); // unknown
            }

            int metaStart = hdr.Position;
            // The second read starts again at offset 0 so Position values stay file-relative; it
            // covers the header plus metadataSize bytes.
            var r = new BinReader(m_ReadAt(0, metaStart + (int)metadataSize), bigEndianData);
            r.Position = metaStart;

            unityVersion = r.CString();
            targetPlatform = r.I32();
            enableTypeTree = r.Bool();

            int typeCount = r.I32();
            for (int i = 0; i < typeCount; i++) types.Add(ReadType(r, false));

            int objCount = r.I32();
            for (int i = 0; i < objCount; i++)
            {
                var o = new ObjectInfo();
                r.Align(4);
                o.pathId = r.I64();
                // The stored offset is 64-bit from v22 on and 32-bit before, and is relative to
                // the data section; adding dataOffset makes it usable with readAt directly.
                o.byteStart = (version >= 22 ? r.I64() : r.U32()) + dataOffset;
                o.byteSize = r.U32();
                o.typeIndex = r.I32();
                // A typeIndex outside the type list throws during Parse.
                o.classId = types[o.typeIndex].classId;
                objects.Add(o);
                byPathId[o.pathId] = o;
            }

            int scriptCount = r.I32();
            for (int i = 0; i < scriptCount; i++)
            {
                // Each script reference is a fileId, padding to 4 bytes, then a 64-bit pathId.
                int fileId = r.I32(); r.Align(4); long pathId = r.I64();
                scripts.Add(new KeyValuePair<int, long>(fileId, pathId));
            }

            int extCount = r.I32();
            for (int i = 0; i < extCount; i++)
            {
                var e = new FileIdentifier();
                e.tempEmpty = r.CString();
                e.guid = r.Bytes(16);
                e.type = r.I32();
                e.path = r.CString();
                externals.Add(e);
            }

            // Ref types are parsed to advance the reader but not kept.
            if (version >= 20)
            {
                int refCnt = r.I32();
                for (int i = 0; i < refCnt; i++) ReadType(r, true);
            }

            // Last metadata field; reading it requires that every earlier section was consumed
            // exactly.
            userInformation = r.CString();
        }

        private SerializedType ReadType(BinReader r, bool isRefType)
        {
            var t = new SerializedType();
            t.classId = r.I32();
            t.isStrippedType = r.Bool();
            t.scriptTypeIndex = r.I16();
            // A guid de 16 bytes vem em ref type com script ou em MonoBehaviour (classe 114).
            if ((isRefType && t.scriptTypeIndex >= 0) || t.classId == 114) t.scriptId = r.Bytes(16);
            t.oldTypeHash = r.Bytes(16);

            // TypeTree inline, so quando enableTypeTree.
            if (enableTypeTree)
            {
                int nodeCount = r.I32();
                int stringBufSize = r.I32();
                // Only the tree's size is consumed, not its content: nodes are 32 bytes from v19
                // and 24 before, followed by the string buffer.
                r.Skip(nodeCount * (version >= 19 ? 32 : 24));
                r.Skip(stringBufSize);
                if (version >= 21)
                {
                    // From v21, ref types carry three strings and other types carry a count of
                    // 4-byte dependency entries; both are skipped.
                    if (isRefType) { r.CString(); r.CString(); r.CString(); }
                    else { int dep = r.I32(); r.Skip(4 * dep); }
                }
            }
            return t;
        }

        /// Bytes brutos do objeto (o reader decide como interpretar).
        public byte[] ReadObjectBytes(ObjectInfo o)
        {
            // byteSize is cast to int, so one object is read as a single array.
            return m_ReadAt(o.byteStart, (int)o.byteSize);
        }

        /// Reader posicionado no objeto, ja com o endianness do arquivo.
        internal BinReader ObjectReader(ObjectInfo o)
        {
            // Uses the data byte order from the header, not the header's own big-endian order.
            return new BinReader(ReadObjectBytes(o), bigEndianData);
        }
    }

    // ======================================================================
    // UNITYFS
    /// Acesso aleatorio a uma fonte de bytes.
    public interface IRandomAccessSource : IDisposable
    {
        /// <summary>
        /// ReadExactly fills the whole count or throws; there are no partial reads.
        /// </summary>
        long Length { get; }
        void ReadExactly(long position, byte[] buffer, int offset, int count);
    }

    /// Fonte em memoria: testes e bundles pequenos.
    public sealed class MemorySource : IRandomAccessSource
    {
        private readonly byte[] m_Data;
        public MemorySource(byte[] data) { m_Data = data ?? throw new ArgumentNullException("data"); }
        public long Length { get { return m_Data.Length; } }
        public void ReadExactly(long position, byte[] buffer, int offset, int count)
        {
            // Bounds are checked before BlockCopy, so a read past the end throws
            // EndOfStreamException.
            if (position < 0 || position + count > m_Data.Length) throw new EndOfStreamException("fora da fonte em memoria");
            Buffer.BlockCopy(m_Data, (int)position, buffer, offset, count);
        }
        public void Dispose() { }
    }

    /// Arquivo em disco; leituras serializadas por lock.
    public sealed class FileSource : IRandomAccessSource
    {
        private readonly FileStream m_Stream;
        private readonly object m_Lock = new object();
        public FileSource(string path)
        {
            // Opens read-only while allowing other readers; the RandomAccess option hints at
            // seek-heavy use.
            m_Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        }
        public long Length { get { return m_Stream.Length; } }
        public void ReadExactly(long position, byte[] buffer, int offset, int count)
        {
            // Seeking and reading share the stream's single position, so the lock keeps each
            // seek-and-read pair together when several threads read.
            lock (m_Lock)
            {
                m_Stream.Position = position;
                int got = 0;
                while (got < count)
                {
                    // Read may return fewer bytes than asked, so the loop continues until count is
                    // filled. A zero return means end of file and throws with the position
                    // reached.
                    int n = m_Stream.Read(buffer, offset + got, count - got);
                    if (n <= 0) throw new EndOfStreamException("fim do arquivo em " + (position + got));
                    got += n;
                }
            }
        }
        public void Dispose() { m_Stream.Dispose(); }
    }

    /// No do bundle: um arquivo interno (cabecalho ou dados serializados).
    public sealed class UnityFsNode
    {
        /// <summary>
        /// offset and size locate the node's bytes inside the bundle's data; flags are kept as
        /// read.
        /// </summary>
        public long offset;
        public long size;
        public uint flags;
        public string path;
        public override string ToString()
        {
            return path + " (" + size + " bytes, flags " + flags + ")";
        }
    }
}
