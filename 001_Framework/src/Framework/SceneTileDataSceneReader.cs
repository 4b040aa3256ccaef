/*
 * Opens a UnityFS archive from a random-access source, parses each flagged node as a serialized
 * file, and scans their MonoBehaviour objects. It looks for one whose m_Script reference resolves
 * to a MonoScript with class SceneTileData in namespace Framework. The bytes of the first such
 * object are read on with a little-endian cursor, continuing right after the m_Script reference,
 * and decoded into a new SceneTileData. Script references that point to other files are resolved
 * through each file's externals table, matched by file name only. Activate wraps Read and calls
 * InvokeAwake on a non-null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MinoNo.Engine.UnityFs;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Leitura do <see cref="SceneTileData"/> (Framework) direto de um bundle de
    /// cenario: localiza o MonoBehaviour cujo m_Script aponta para
    /// Framework.SceneTileData e decodifica os campos serializados.
    ///
    /// A leitura nao executa nenhum metodo do jogo: cada campo nasce dos bytes
    /// do objeto que esta no bundle.
    ///
    /// Ordem dos campos lidos:
    /// string, float tileSize, int width, int height, Int32[] tiles,
    /// Int16[] heights, float min, float max, Int16[] verticesHeights,
    /// int guideWidth, int guideHeight, GuidePoint[] { x, y, distances[] }.
    /// </summary>
    public static class SceneTileDataSceneReader
    {
        /// <summary>
        /// Unity class IDs compared with each object's classId to pick out MonoBehaviour and
        /// MonoScript objects.
        /// </summary>
        private const int CLASS_MONOBEHAVIOUR = 114;
        private const int CLASS_MONOSCRIPT = 115;

        /// <summary>
        /// Localiza e decodifica o SceneTileData de um bundle de cenario.
        /// Retorna null se nenhum objeto do tipo for encontrado.
        /// </summary>
        public static SceneTileData Read(IRandomAccessSource source)
        {
            var archive = UnityFsArchive.Open(source);
            // All flagged nodes are parsed before scanning, so Resolve can find a script stored in
            // another file of the same archive.
            var files = new List<KeyValuePair<UnityFsNode, SerializedFile>>();
            foreach (var node in archive.nodes)
            {
                if ((node.flags & 4u) == 0)
                    continue;
                // The lambda captures this local copy, which becomes the node that this file's
                // reads go through.
                var snapshot = node;
                files.Add(new KeyValuePair<UnityFsNode, SerializedFile>(
                    node, SerializedFile.Parse((off, count) => archive.ReadNode(snapshot, off, count), node.size)));
            }

            foreach (var kvp in files)
            {
                var file = kvp.Value;
                foreach (var obj in file.objects)
                {
                    if (obj.classId != CLASS_MONOBEHAVIOUR)
                        continue;
                    // The MonoBehaviour header is consumed in serialized order, which leaves the
                    // cursor on the first script-defined field; Decode depends on that position.
                    var r = new LeReader(file.ReadObjectBytes(obj));
                    r.I32();                       // m_GameObject.m_FileID
                    r.I64();                       // m_GameObject.m_PathID
                    r.U8(); r.Align4();            // m_Enabled (+alinhamento)
                    int scriptFileId = r.I32();    // m_Script.m_FileID
                    long scriptPathId = r.I64();   // m_Script.m_PathID

                    var scriptFile = Resolve(files, file, scriptFileId);
                    ObjectInfo scriptObj;
                    // An unresolvable file or a missing path ID skips this object rather than
                    // failing the whole read.
                    if (scriptFile == null || !scriptFile.byPathId.TryGetValue(scriptPathId, out scriptObj))
                        continue;
                    if (scriptObj.classId != CLASS_MONOSCRIPT)
                        continue;
                    ReadMonoScript(scriptFile.ReadObjectBytes(scriptObj), out string ns, out string cls);
                    // Only the first match over all files is decoded, and any later SceneTileData
                    // objects are ignored.
                    if (cls != "SceneTileData" || ns != "Framework")
                        continue;

                    // m_Script aponta para SceneTileData: a partir daqui le os campos serializados.
                    return Decode(r);
                }
            }

            return null;
        }

        /// <summary>
        /// Le o tile decodificado e dispara o Awake do jogo sobre ele.
        /// </summary>
        public static SceneTileData Activate(IRandomAccessSource source)
        {
            var data = Read(source);
            if (data != null)
                data.InvokeAwake();
            return data;
        }

        /// <summary>
        /// A fileId of 0 means the same file, and fileId k (1-based) selects externals[k-1]. The
        /// part of the path after the last '/' is compared case-insensitively to node paths, so
        /// "a/b/name" matches a node named "name". A null path becomes "", and because LastIndexOf
        /// then returns -1, Substring starts at 0.
        /// </summary>
        private static SerializedFile Resolve(List<KeyValuePair<UnityFsNode, SerializedFile>> files, SerializedFile self, int fileId)
        {
            if (fileId == 0)
                return self;
            if (fileId < 0 || fileId > self.externals.Count)
                return null;
            string path = self.externals[fileId - 1].path ?? "";
            string name = path.Substring(path.LastIndexOf('/') + 1);
            foreach (var kvp in files)
                if (string.Equals(kvp.Key.path, name, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            return null;
        }

        /// <summary>
        /// Reads only up to m_Namespace, and the 16 skipped bytes lie between m_ExecutionOrder and
        /// m_ClassName.
        /// </summary>
        private static void ReadMonoScript(byte[] b, out string ns, out string cls)
        {
            var r = new LeReader(b);
            r.Str();                    // m_Name
            r.I32();                    // m_ExecutionOrder
            r.Skip(16);                 // hash de propriedades
            cls = r.Str();              // m_ClassName
            ns = r.Str();               // m_Namespace
        }

        // [0]=string inicial (ignorada)
        private static SceneTileData Decode(LeReader r)
        {
            r.Str();

            var data = new SceneTileData();
            data.tileSize = r.F32();                                   // [1]
            data.width = r.I32();                                      // [2]
            data.height = r.I32();                                     // [3]
            // Count(4) rejects a length whose 4-byte elements could not fit in the remaining
            // bytes, so a corrupt count throws before the array is allocated.
            int n = r.Count(4);
            data.tiles = new int[n];
            for (int i = 0; i < n; i++)
                data.tiles[i] = r.I32();                               // [4]
            data.heights = r.Shorts();                                 // [5]
            data.minHeight = r.F32();                                  // [6]
            data.maxHeight = r.F32();                                  // [7]
            data.verticesHeights = r.Shorts();                         // [8]
            data.guideWidth = r.I32();                                 // [9]
            data.guideHeight = r.I32();                                // [10]
            // 12 is the smallest GuidePoint: x, y and the distances count, four bytes each.
            int count = r.Count(12);
            data.guidePoints = new SceneTileData.GuidePoint[count];
            for (int i = 0; i < count; i++)
            {
                var guide = new SceneTileData.GuidePoint();
                guide.x = r.I32();
                guide.y = r.I32();
                int c = r.Count(4);
                guide.distances = new float[c];
                for (int k = 0; k < c; k++)
                    guide.distances[k] = r.F32();
                data.guidePoints[i] = guide;
            }

            return data;
        }

        /// <summary>
        /// Cursor over one object's bytes. Bounds-checked reads go through Need, which throws
        /// InvalidDataException naming the current offset.
        /// </summary>
        private sealed class LeReader
        {
            private readonly byte[] m_B;
            private int m_P;
            public LeReader(byte[] b) { m_B = b; }

            private void Need(int n)
            {
                // The n < 0 check also rejects a negative length passed to Skip.
                if (n < 0 || m_P + n > m_B.Length)
                    throw new InvalidDataException("SceneTileData: leitura alem do fim em " + m_P);
            }

            public byte U8()
            {
                Need(1);
                return m_B[m_P++];
            }

            public int I32()
            {
                Need(4);
                // Assembles the value little-endian, so bytes 01 02 00 00 give 0x0201 = 513.
                int v = m_B[m_P] | m_B[m_P + 1] << 8 | m_B[m_P + 2] << 16 | m_B[m_P + 3] << 24;
                m_P += 4;
                return v;
            }

            /// <summary>
            /// Casting the low word to uint keeps its sign bit out of the high word, so low -1 with
            /// high 0 gives 4294967295 rather than -1.
            /// </summary>
            public long I64() { return (uint)I32() | (long)I32() << 32; }

            public short I16()
            {
                Need(2);
                short v = (short)(m_B[m_P] | m_B[m_P + 1] << 8);
                m_P += 2;
                return v;
            }

            public unsafe float F32()
            {
                int v = I32();
                // Reinterprets the int's bits as an IEEE float, so 0x3F800000 reads as 1.0f.
                return *(float*)&v;
            }

            public void Skip(int n)
            {
                Need(n);
                m_P += n;
            }

            /// <summary>
            /// Rounds the position up to a multiple of 4: 5 becomes 8, and 8 stays 8.
            /// </summary>
            public void Align4() { m_P = (m_P + 3) & ~3; }

            public int Count(int minSize)
            {
                int n = I32();
                // The multiplication is done in long so that a huge n, such as 1,000,000,000 times
                // 4, cannot overflow past the check.
                if (n < 0 || (long)n * minSize > m_B.Length - m_P)
                    throw new InvalidDataException("SceneTileData: tamanho invalido " + n);
                return n;
            }

            public string Str()
            {
                int n = Count(1);
                // The prefix is a byte count. A 5-byte string starting at offset 0 ends at 4 + 5 =
                // 9, and Align4 then moves the cursor to 12.
                string s = Encoding.UTF8.GetString(m_B, m_P, n);
                m_P += n;
                Align4();
                return s;
            }

            public short[] Shorts()
            {
                int n = Count(2);
                var a = new short[n];
                for (int i = 0; i < n; i++)
                    a[i] = I16();
                // Three shorts take 6 bytes after the prefix, and the padding brings the end to
                // the next multiple of 4.
                Align4();
                return a;
            }
        }
    }
}
