namespace MinoNo.Engine.UnityFs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Framework;
    using UnityEngine;

    /// <summary>
    /// Leitor de containers UnityFS, o formato de bundle da Unity:
    /// cabecalho + diretorio de blocos e nos + blocos comprimidos em LZ4/LZ4HC.
    ///
    /// Leitura sob demanda por offset do fluxo descomprimido: um bloco
    /// compactado vira bytes so quando um trecho dele e lido; nada aqui le
    /// o arquivo inteiro. O cache mantem os ultimos blocos acessados (LRU de 4).
    /// </summary>
    public sealed class UnityFsArchive : IDisposable
    {
        /// <summary>Bloco do diretorio de blocos: como esta no arquivo e
        /// onde cai no fluxo descomprimido.</summary>
        private struct Block
        {
            public uint uncompressedSize;
            public uint compressedSize;
            public ushort flags;
            public long compressedOffset;    // absoluto no arquivo
            public long uncompressedOffset;  // no fluxo descomprimido concatenado
        }

        public string signature;
        public uint formatVersion;
        public string unityVersion;
        public string unityRevision;
        public long size;
        public uint flags;
        public readonly List<UnityFsNode> nodes = new List<UnityFsNode>();

        private IRandomAccessSource m_Source;
        private Block[] m_Blocks;
        private long m_TotalUncompressed;

        // cache LRU de 4 blocos
        private const int CACHE = 4;
        private readonly int[] m_CacheIndex = { -1, -1, -1, -1 };
        private readonly byte[][] m_CacheData = new byte[CACHE][];
        private readonly long[] m_CacheTick = new long[CACHE];
        private long m_Tick;
        private readonly object m_Lock = new object();

        public int blockCount { get { return m_Blocks.Length; } }
        public long uncompressedLength { get { return m_TotalUncompressed; } }

        /// <summary>
        /// Contador de medicao: quantos blocos foram descomprimidos por este
        /// arquivo (acertos no cache nao contam).
        /// </summary>
        public long blocksDecompressed;     // blocos compactados efetivamente descompactados

        /// <summary>
        /// Open reads only the header and the block directory; blocks are decompressed later, on
        /// demand. The archive takes the source over, and Dispose disposes it, as does a failed Open.
        /// </summary>
        public static UnityFsArchive Open(IRandomAccessSource source)
        {
            var archive = new UnityFsArchive { m_Source = source };
            try
            {
                archive.ReadHeader();
            }
            catch
            {
                archive.Dispose();
                throw;
            }
            return archive;
        }

        private void ReadHeader()
        {
            // The header is parsed from at most the first 256 bytes, and Min keeps a shorter file
            // from being read past its end. The signature, both version strings and the fixed
            // fields must fit in that window.
            int first = (int)Math.Min(m_Source.Length, 256);
            byte[] head = new byte[first];
            m_Source.ReadExactly(0, head, 0, first);
            var r = new BinReader(head, bigEndian: true);
            signature = r.CString();
            if (signature != "UnityFS")
            {
                throw new NotSupportedException("assinatura nao suportada: " + signature + " (so UnityFS)");
            }
            formatVersion = r.U32();
            unityVersion = r.CString();
            unityRevision = r.CString();
            size = r.I64();
            uint compressedBlocksInfo = r.U32();
            uint uncompressedBlocksInfo = r.U32();
            flags = r.U32();

            // Archives with bit 0x200 are refused here, before any offset is derived from the
            // header.
            if ((flags & 0x200) != 0)
            {
                throw new NotSupportedException("flag 0x200 (cifra UnityCN / padding novo) nao suportada");
            }

            long dataOffset = r.Position;
            // From format 7 on, the directory or data starts on a 16-byte boundary. For example, a
            // header ending at 45 gives (45 + 15) & ~15 = 48.
            if (formatVersion >= 7)
            {
                dataOffset = (dataOffset + 15) & ~15L;  // alinha a 16
            }

            long blocksInfoOffset;
            long blockDataStart;
            // With bit 0x80 the directory sits at the end of the file and its offset counts back
            // from the source length. Block data then starts right after the header.
            if ((flags & 0x80) != 0)
            {
                // EOF: o bloco do diretorio fica no fim, os blocos vao primeiro
                blocksInfoOffset = m_Source.Length - compressedBlocksInfo;
                blockDataStart = dataOffset;
            }
            else
            {
                blocksInfoOffset = dataOffset;
                blockDataStart = dataOffset + compressedBlocksInfo;
            }

            byte[] info = new byte[(int)compressedBlocksInfo];
            m_Source.ReadExactly(blocksInfoOffset, info, 0, (int)compressedBlocksInfo);
            // The low 6 bits of the header flags give the directory's compression, using the same
            // mask as each block's flags.
            byte[] dir = Decompress(info, 0, (int)compressedBlocksInfo,
                (int)uncompressedBlocksInfo, (int)flags & 0x3F);

            // Diretorio: hash, lista de blocos (a compressao de cada um vem
            // na flag do proprio bloco) e lista de nos.
            var dirReader = new BinReader(dir, bigEndian: true);
            dirReader.Skip(16);  // uncompressedDataHash
            int blockCount = dirReader.I32();
            m_Blocks = new Block[blockCount];
            // Blocks lie back to back in directory order, so each offset is the running sum of the
            // earlier sizes. For example, sizes 100 and 60 starting at 48 give compressed offsets
            // 48 and 148. The uncompressed offsets add up the same way into m_TotalUncompressed.
            long coff = blockDataStart;
            long uoff = 0;
            for (int i = 0; i < blockCount; i++)
            {
                var b = new Block();
                b.uncompressedSize = dirReader.U32();
                b.compressedSize = dirReader.U32();
                b.flags = dirReader.U16();
                b.compressedOffset = coff;
                b.uncompressedOffset = uoff;
                coff += b.compressedSize;
                uoff += b.uncompressedSize;
                m_Blocks[i] = b;
            }
            m_TotalUncompressed = uoff;

            int nodeCount = dirReader.I32();
            for (int i = 0; i < nodeCount; i++)
            {
                var n = new UnityFsNode();
                // A node offset points into the concatenated uncompressed stream, not into the
                // file; ReadNode adds it before calling Read.
                n.offset = dirReader.I64();
                n.size = dirReader.I64();
                n.flags = dirReader.U32();
                n.path = dirReader.CString();
                nodes.Add(n);
            }
        }

        private static byte[] Decompress(byte[] src, int off, int len, int usize, int compression)
        {
            switch (compression)
            {
                case 0:  // sem compressao: os dois tamanhos tem de ser iguais
                    if (len != usize)
                    {
                        throw new InvalidDataException("bloco sem compressao com tamanhos diferentes");
                    }
                    byte[] raw = new byte[len];
                    Buffer.BlockCopy(src, off, raw, 0, len);
                    return raw;
                case 2:  // LZ4 / 3: LZ4HC (mesma sequencia de tokens)
                case 3:
                    return Lz4.Decode(src, off, len, usize);
                case 1:  // LZMA
                    throw new NotSupportedException("LZMA nao implementado (nenhum bundle testado do 1.1.129 usa)");
                default:
                    throw new NotSupportedException("compressao desconhecida: " + compression);
            }
        }

        /// <summary>Descomprime (ou devolve do cache) um bloco. LRU de 4.</summary>
        private byte[] GetBlock(int index)
        {
            // The lock covers the cache search, the shared m_Scratch buffer and the counters.
            // Reading and decompressing must stay inside it.
            lock (m_Lock)
            {
                for (int i = 0; i < CACHE; i++)
                {
                    if (m_CacheIndex[i] == index)
                    {
                        m_CacheTick[i] = ++m_Tick;
                        return m_CacheData[i];
                    }
                }
                Block block = m_Blocks[index];
                // escolhe a vaga mais antiga
                int slot = 0;
                // The slot with the smallest tick is the least recently used. Empty slots keep
                // tick 0 while every use stores a positive tick, so empty slots are filled first.
                for (int i = 1; i < CACHE; i++)
                {
                    if (m_CacheTick[i] < m_CacheTick[slot])
                    {
                        slot = i;
                    }
                }
                if (m_Scratch == null || m_Scratch.Length < (int)block.compressedSize)
                {
                    // Scratch grows to at least 1 << 17 = 131072 bytes and never shrinks, so most
                    // blocks reuse one buffer.
                    m_Scratch = new byte[Math.Max((int)block.compressedSize, 1 << 17)];
                }
                m_Source.ReadExactly(block.compressedOffset, m_Scratch, 0, (int)block.compressedSize);
                // When the sizes match, the evicted block's array is overwritten in place. An
                // array returned here is only valid until its slot is reused, so callers copy out
                // of it under m_Lock, as Read does. The slot maps no block until decoding succeeds.
                byte[] data = m_CacheData[slot];
                m_CacheIndex[slot] = -1;
                if (data == null || data.Length != (int)block.uncompressedSize)
                {
                    data = new byte[(int)block.uncompressedSize];
                }
                int comp = block.flags & 0x3F;
                if (comp == 2 || comp == 3)
                {
                    int got = Lz4.Decode(m_Scratch, 0, (int)block.compressedSize, data, 0, data.Length);
                    // A short LZ4 output is reported with the block index and the byte counts.
                    if (got != data.Length)
                    {
                        throw new InvalidDataException("lz4: bloco " + index + " com " + got + " de " + data.Length + " bytes");
                    }
                }
                else
                {
                    // Other compressions go through Decompress, which returns a fresh array
                    // instead of reusing the slot's array.
                    data = Decompress(m_Scratch, 0, (int)block.compressedSize, (int)block.uncompressedSize, comp);
                }
                // Only cache misses reach this line, so cache hits are never counted.
                blocksDecompressed++;
                m_CacheIndex[slot] = index;
                m_CacheData[slot] = data;
                m_CacheTick[slot] = ++m_Tick;
                return data;
            }
        }

        /// <summary>Busca binaria: em que bloco cai um offset do fluxo descomprimido.</summary>
        private int FindBlock(long uoffset)
        {
            int lo = 0;
            int hi = m_Blocks.Length - 1;
            while (lo <= hi)
            {
                // Blocks are sorted and contiguous by uncompressedOffset, so at most one satisfies
                // offset <= uoffset < offset + size. A zero-size block is never returned.
                int mid = (lo + hi) >> 1;
                Block b = m_Blocks[mid];
                if (uoffset < b.uncompressedOffset)
                {
                    hi = mid - 1;
                }
                else if (uoffset >= b.uncompressedOffset + b.uncompressedSize)
                {
                    lo = mid + 1;
                }
                else
                {
                    return mid;
                }
            }
            throw new EndOfStreamException("offset fora dos dados descomprimidos: " + uoffset);
        }

        /// <summary>
        /// Le bytes do fluxo DESCOMPRIMIDO do arquivo, atravessando varios
        /// blocos se preciso.
        /// </summary>
        public void Read(long uoffset, byte[] dst, int dstOff, int count)
        {
            if (count == 0)
            {
                return;
            }
            // The whole span is checked once, so the loop below never runs past the last block. A
            // zero count returns first, because FindBlock throws for an offset equal to the total
            // length.
            if (uoffset < 0 || uoffset + count > m_TotalUncompressed)
            {
                throw new EndOfStreamException("leitura alem dos dados do arquivo");
            }
            int i = FindBlock(uoffset);
            while (count > 0)
            {
                Block b = m_Blocks[i];
                // inb can only be nonzero in the first block; after that, uoffset equals the next
                // block's start. For example, with a block at 1000 of size 500, reading 300 bytes
                // at 1400 takes 100 bytes there and 200 from offset 0 of the next block.
                int inb = (int)(uoffset - b.uncompressedOffset);
                int take = Math.Min(count, (int)b.uncompressedSize - inb);
                lock (m_Lock)
                {
                    Buffer.BlockCopy(GetBlock(i), inb, dst, dstOff, take);
                }
                uoffset += take;
                dstOff += take;
                count -= take;
                i++;
            }
        }

        /// <summary>Le o conteudo de um no (apenas o que e pedido dele).</summary>
        public byte[] ReadNode(UnityFsNode node, long offset, int count)
        {
            // These bounds are relative to the node; Read checks the absolute range again against
            // the stream length.
            if (offset < 0 || count < 0 || offset + count > node.size)
            {
                throw new EndOfStreamException("leitura alem do no " + node.path);
            }
            byte[] result = new byte[count];
            Read(node.offset + offset, result, 0, count);
            return result;
        }

        /// <summary>Scratch de blocos COMPRIMIDOS lidos do arquivo base.</summary>
        private byte[] m_Scratch;

        /// <summary>
        /// After Dispose the source is null and the cache is empty, so any further read fails.
        /// </summary>
        public void Dispose()
        {
            if (m_Source != null)
            {
                m_Source.Dispose();
            }
            m_Source = null;
            for (int i = 0; i < CACHE; i++)
            {
                m_CacheData[i] = null;
                m_CacheIndex[i] = -1;
            }
        }
    }
}
