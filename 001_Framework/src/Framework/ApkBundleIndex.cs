/*
 * Maps a path of the form "X.apk!assets/Y" to the APK file that holds Y and the byte offset where
 * Y's uncompressed bytes start, so the entry can be read in place. TryResolve splits the path and
 * takes s_Lock, then asks Find. Find first checks the requested APK, then a list of other APKs
 * built once from the otherApks delegate. Each APK's entry table is parsed once by Read and kept
 * in s_Apks. The data offset is read from the local header on first use and stored on the shared
 * Entry. Every failure is logged once per key through Once and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Framework
{
    /// <summary>Onde cada arquivo em assets/ esta dentro dos APKs instalados do app.</summary>
    public static class ApkBundleIndex
    {
        /// <summary>
        /// Guards s_Apks, s_OtherApks, s_Logged and the cached Entry.dataOffset. Find, Index and
        /// Once take no lock of their own, so they rely on TryResolve or ResetForTests holding it.
        /// </summary>
        private static readonly object s_Lock = new object();
        /// <summary>
        /// Keyed by the APK path string exactly as given. If Read throws, nothing is stored, so
        /// that APK is parsed again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Entry>> s_Apks
            = new Dictionary<string, Dictionary<string, Entry>> ();

        /// <summary>
        /// Null means the list has not been built yet. Find fills it once, even if it stays empty
        /// or the delegate throws, and it is only rebuilt after ResetForTests.
        /// </summary>
        private static List<string> s_OtherApks;

        /// <summary>Outros APKs instalados deste app, procurados quando a entrada nao esta no APK pedido.</summary>
        public static Func<string[]> otherApks;

        /// <summary>
        /// Keys already passed to Once. A message whose key is in this set is not logged again.
        /// </summary>
        private static readonly HashSet<string> s_Logged = new HashSet<string> ();

        public static Action<string> log = _ => {
        }; // padrao: nao registra nada

        public sealed class Entry
        {
            /// <summary>
            /// Path of the APK this entry was read from. TryResolve returns it, which may differ
            /// from the APK named in the request.
            /// </summary>
            public string apk;
            /// <summary>
            /// TryResolve accepts only 0. Any other method makes the entry unreadable by offset.
            /// </summary>
            public ushort method; // 0 = stored; 8 = deflate. Nao da para ler direto a imagem.
            /// <summary>
            /// Offset of the entry's local file header, taken from the central directory, with
            /// ZIP64 values applied.
            /// </summary>
            public long localHeader; // cabecalho local
            /// <summary>
            /// Compressed size from the central directory. For a stored entry this equals the
            /// content length.
            /// </summary>
            public long size;
            /// <summary>
            /// Stays -1 until TryResolve first resolves this entry and fills it in through
            /// DataOffset.
            /// </summary>
            public long dataOffset = -1; // comeco dos bytes do recurso dentro do APK
        }

        /// <summary>
        /// Resolve "X.apk!assets/Y" para o APK que contem Y e o deslocamento do
        /// seu conteudo.
        /// </summary>
        public static bool TryResolve(string path, out string apk, out ulong offset)
        {
            apk = null;
            offset = 0UL;
            if (string.IsNullOrEmpty(path))
                return false;
            // Returns false both when the marker is missing and when it sits at index 0, because
            // then there is no APK name before it.
            int s = path.IndexOf("!assets/", StringComparison.Ordinal);
            if (s <= 0)
                return false; // nao esta dentro de um APK
            string file = path.Substring(0, s);
            // Skips only the "!", so the entry keeps its "assets/" prefix. For example,
            // "base.apk!assets/a.ab" gives file "base.apk" and entry "assets/a.ab".
            string entry = path.Substring(s + 1);
            lock (s_Lock) {
                try {
                    Entry e = Find(file, entry);
                    if (e == null) {
                        // The key includes the entry name, so each missing asset is logged once.
                        Once("ausente: " + entry,
                            "ApkBundleIndex: " + entry + " nao achado nos APKs do app;"
                            + " segue o caminho original");
                        return false;
                    }
                    if (e.method != 0) {
                        Once("comprimida: " + entry,
                            "ApkBundleIndex: " + entry + " COMPRIMIDA (metodo " + e.method
                            + ") em " + e.apk
                            + "; LoadFromFile nao le entrada comprimida");
                        return false;
                    }
                    // Reads the local header only on the first successful resolve of this entry.
                    // Later calls reuse the cached value.
                    if (e.dataOffset < 0)
                        e.dataOffset = DataOffset(e);
                    apk = e.apk;
                    offset = (ulong)e.dataOffset;
                    // The key is the APK that held the entry, so there is one success message per
                    // APK, showing the first entry resolved from it.
                    Once("ok: " + e.apk,
                        "ApkBundleIndex: bundles lidos de " + e.apk
                        + " por deslocamento (ex.: " + entry + " em " + offset + ")");
                    return true;
                } catch (Exception ex) {
                    Once("erro: " + file,
                        "ApkBundleIndex: " + ex.GetType().Name + ": " + ex.Message
                        + "; segue o caminho original");
                    return false;
                }
            }
        }

        private static Entry Find(string file, string entry)
        {
            Entry e;
            // The requested APK is searched first. If it cannot be read, Index throws out to
            // TryResolve's catch.
            if (Index(file).TryGetValue(entry, out e))
                return e;
            // A entrada pode estar em outro APK instalado do app.
            if (s_OtherApks == null) {
                s_OtherApks = new List<string> ();
                try {
                    // Skips entries that are empty, equal to the requested file, or not present on
                    // disk.
                    string[] all = otherApks != null ? otherApks() : null;
                    if (all != null) {
                        foreach (string o in all) {
                            if (string.IsNullOrEmpty(o) || o == file)
                                continue;
                            if (File.Exists(o))
                                s_OtherApks.Add(o);
                        }
                    }
                } catch (Exception ex) {
                    log("ApkBundleIndex: lista de APKs do app: " + ex.Message);
                }
            }
            // The other APKs are searched in list order, and the first one holding the entry wins.
            foreach (string o in s_OtherApks)
                if (Index(o).TryGetValue(entry, out e))
                    return e;
            return null;
        }

        private static Dictionary<string, Entry> Index(string apk)
        {
            Dictionary<string, Entry> idx;
            if (s_Apks.TryGetValue(apk, out idx))
                return idx;
            // If Read throws, nothing is cached for this APK.
            idx = Read(apk);
            s_Apks[apk] = idx;
            log("ApkBundleIndex: " + apk + ": " + idx.Count + " entradas em assets/");
            return idx;
        }

        /// <summary>
        /// Le o diretorio central do ZIP e devolve cada entrada de assets/ com
        /// o metodo de compressao e o deslocamento do cabecalho local.
        /// </summary>
        public static Dictionary<string, Entry> Read(string apk)
        {
            // Names are compared ordinally. A name repeated in the directory keeps its last
            // record.
            var map = new Dictionary<string, Entry> (StringComparer.Ordinal);
            using (FileStream fs = new FileStream(apk, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (BinaryReader br = new BinaryReader(fs)) {
                    long fileLen = fs.Length;
                    // O registro do fim do diretorio fica nos ultimos 22 bytes + comentario (64 KB max).
                    int tail = (int)Math.Min(fileLen, 22 + 0xFFFF);
                    fs.Seek(fileLen - tail, SeekOrigin.Begin);
                    byte[] t = br.ReadBytes(tail);
                    int eocd = -1;
                    // Scans backward from the last position where a full 22-byte record fits, so
                    // the signature nearest the end of the file is used.
                    for (int i = t.Length - 22; i >= 0; i--) {
                        if (t [i] == 0x50 && t [i + 1] == 0x4B && t [i + 2] == 0x05 && t [i + 3] == 0x06) {
                            eocd = i;
                            break;
                        }
                    }
                    if (eocd < 0)
                        throw new InvalidDataException("fim do diretorio central nao achado");
                    // Fields of the end record: the total entry count at offset 10, the central
                    // directory size at 12, and its offset at 16.
                    long total = BitConverter.ToUInt16(t, eocd + 10);
                    long dirSize = BitConverter.ToUInt32(t, eocd + 12);
                    long dirOffset = BitConverter.ToUInt32(t, eocd + 16);
                    // Registro ZIP64: em arquivo muito grande os campos valem 0xFFFFF... e o real fica no Zip64 EOCD.
                    if (dirOffset == 0xFFFFFFFF || total == 0xFFFF) {
                        // The ZIP64 locator is the 20 bytes just before the end record. Its offset
                        // 8 holds the position of the ZIP64 end record.
                        int loc = eocd - 20;
                        if (loc < 0 || BitConverter.ToUInt32(t, loc) != 0x07064B50)
                            throw new InvalidDataException("ZIP64 sem localizador");
                        long eocd64 = (long)BitConverter.ToUInt64(t, loc + 8);
                        fs.Seek(eocd64, SeekOrigin.Begin);
                        if (br.ReadUInt32() != 0x06064B50)
                            throw new InvalidDataException("registro ZIP64 invalido");
                        // In the ZIP64 end record, the total entry count, directory size and
                        // directory offset are 8-byte fields at offsets 32, 40 and 48.
                        fs.Seek(eocd64 + 32, SeekOrigin.Begin);
                        total = (long)br.ReadUInt64();
                        dirSize = (long)br.ReadUInt64();
                        dirOffset = (long)br.ReadUInt64();
                    }
                    fs.Seek(dirOffset, SeekOrigin.Begin);
                    // The whole central directory is read into memory at once.
                    byte[] dir = br.ReadBytes((int)dirSize);
                    int p = 0;
                    // Stops after the declared count, or earlier when fewer than 46 bytes remain,
                    // which is the fixed size of a central header.
                    for (long n = 0; n < total && p + 46 <= dir.Length; n++) {
                        if (BitConverter.ToUInt32(dir, p) != 0x02014B50)
                            throw new InvalidDataException("entrada do diretorio central invalida");
                        // Central header fields: the method at offset 10, compressed and
                        // uncompressed sizes at 20 and 24, the name, extra and comment lengths at
                        // 28, 30 and 32, the local header offset at 42, and the name at 46.
                        ushort method = BitConverter.ToUInt16(dir, p + 10);
                        long cSize = BitConverter.ToUInt32(dir, p + 20);
                        long uSize = BitConverter.ToUInt32(dir, p + 24);
                        int nameLen = BitConverter.ToUInt16(dir, p + 28);
                        int extraLen = BitConverter.ToUInt16(dir, p + 30);
                        int commentLen = BitConverter.ToUInt16(dir, p + 32);
                        long local = BitConverter.ToUInt32(dir, p + 42);
                        string nm = Encoding.UTF8.GetString(dir, p + 46, nameLen);
                        // The ZIP64 extra block, tag 0x0001, holds only the fields saturated at
                        // 0xFFFFFFFF, in the order uncompressed size, compressed size, local
                        // offset. q advances only past fields that are present, so if only the
                        // local offset is saturated, it is read at x+4.
                        if (local == 0xFFFFFFFF || cSize == 0xFFFFFFFF || uSize == 0xFFFFFFFF) {
                            int x = p + 46 + nameLen;
                            int xe = x + extraLen;
                            while (x + 4 <= xe) {
                                ushort tag = BitConverter.ToUInt16(dir, x);
                                ushort len = BitConverter.ToUInt16(dir, x + 2);
                                if (tag == 0x0001) {
                                    int q = x + 4;
                                    if (uSize == 0xFFFFFFFF) { uSize = (long)BitConverter.ToUInt64(dir, q); q += 8; }
                                    if (cSize == 0xFFFFFFFF) { cSize = (long)BitConverter.ToUInt64(dir, q); q += 8; }
                                    if (local == 0xFFFFFFFF) local = (long)BitConverter.ToUInt64(dir, q);
                                    break;
                                }
                                // Skips any other extra block, meaning its 4-byte header plus its
                                // data length.
                                x += 4 + len;
                            }
                        }
                        if (nm.StartsWith("assets/", StringComparison.Ordinal)) {
                            map [nm] = new Entry {
                                apk = apk,
                                method = method,
                                localHeader = local,
                                size = cSize,
                            };
                        }
                        // The next record follows this one's fixed 46 bytes and its three
                        // variable-length parts.
                        p += 46 + nameLen + extraLen + commentLen;
                    }
                }
            }
            return map;
        }

        /// <summary>Comeco dos bytes do conteudo: depois do cabecalho local e dos campos de tamanho dele.</summary>
        public static long DataOffset(Entry e)
        {
            // Reads the local header because its extra length can differ from the one in the
            // central directory. For example, localHeader 1000, nameLen 20 and extraLen 4 give
            // 1054.
            using (FileStream fs = new FileStream(e.apk, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (BinaryReader br = new BinaryReader(fs)) {
                    fs.Seek(e.localHeader, SeekOrigin.Begin);
                    if (br.ReadUInt32() != 0x04034B50)
                        throw new InvalidDataException("cabecalho local invalido em " + e.localHeader);
                    fs.Seek(e.localHeader + 26, SeekOrigin.Begin);
                    int nameLen = br.ReadUInt16();
                    int extraLen = br.ReadUInt16();
                    return e.localHeader + 30 + nameLen + extraLen;
                }
            }
        }

        private static void Once(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
            if (s_Logged.Add(key))
                log(msg);
        }

        /// <summary>So teste: zera caches e logs.</summary>
        internal static void ResetForTests()
        {
            // Takes the same lock as TryResolve, so a clear cannot interleave with a lookup.
            lock (s_Lock) {
                s_Apks.Clear();
                s_OtherApks = null;
                s_Logged.Clear();
            }
        }
    }
}
