/*
 * Downloads and installs a level's HD content as independently versioned parts. It keeps the
 * installed part versions in PlayerPrefs and in memory, and keeps the remote index both in memory
 * and cached in PlayerPrefs. Init restores the installed parts, deletes stale folders and fetches
 * the index; when a download is pending and the network is LAN, it restarts it. Start runs Run as
 * a coroutine on the host. Run works out which parts are missing, checks disk space, then calls
 * RunPart for each part in turn. RunPart fetches the part's manifest, resumes its chunks with HTTP
 * Range, checks each chunk's md5 and extracts the files that chunk holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace MinoNo.Render
{
    /// Baixa os pacotes HD de um level sob demanda. O pacote remoto e um
    /// conjunto de partes (a base do level + camadas), cada parte com a sua
    /// pasta e a sua versao, fatiada em pedacos com md5 que retomam de onde
    /// pararam.
    public static class HdDownload
    {
        /// <summary>
        /// PlayerPrefs key holding the id of the installed level.
        /// </summary>
        public const string LevelKey = "MinoNo.HdLevel";

        /// <summary>
        /// Older single-version key: ReadParts only uses it to rebuild a `base` entry when the
        /// per-level parts key is empty, and Forget deletes it.
        /// </summary>
        public const string VersionKey = "MinoNo.HdVer";

        /// level cujo download comecou e nao terminou: retomado na proxima abertura
        public const string PendingKey = "MinoNo.HdPending";
        /// <summary>
        /// The cached index is stored under this key plus "." and HdPack.Target, so each target
        /// keeps its own copy.
        /// </summary>
        public const string IndexKey = "MinoNo.HdIndex";
        /// <summary>
        /// The stored value is split on ';' and then on ':' by ReadParts, and is rewritten in full
        /// by WriteParts.
        /// </summary>
        public const string PartsKeyPrefix = "MinoNo.HdParts."; // + nivel: "base:2;texturas:3"

        public static readonly string[] Levels = { "leve", "hd", "max" };

        /// <summary>
        /// Busy treats Index, Downloading and Extracting as in progress. Extracting also covers the
        /// md5 check of a finished chunk.
        /// </summary>
        public enum Phase { Idle, Index, Downloading, Extracting, Done, NoSpace, Error, Cancelled }

        public sealed class PartInfo
        {
            /// <summary>
            /// Part name; "base" marks the level's base part, whose folder has no part suffix.
            /// </summary>
            public string part;
            public string level;
            /// <summary>
            /// Remote folder relative to HdPack.RemoteBase. For base parts built from an `l` line
            /// it is "&lt;level&gt;/&lt;version&gt;/".
            /// </summary>
            public string path;
            public int version;
            public int chunks;
            public int files;
            public long bytes;
        }

        public sealed class LevelInfo
        {
            public string id;
            /// <summary>
            /// Sum of every part's size in the index, whether or not it is installed.
            /// </summary>
            public long bytes => parts.Sum ( p => p.bytes );
            /// <summary>
            /// The highest part version, or 0 when the level has no parts.
            /// </summary>
            public int version => parts.Count > 0 ? parts.Max ( p => p.version ) : 0;
            public readonly List<PartInfo> parts = new List<PartInfo> ();
        }

        /// <summary>
        /// MonoBehaviour that runs every coroutine here; Start and RefreshIndex do nothing until
        /// Init has set it.
        /// </summary>
        private static MonoBehaviour s_Host;
        /// <summary>
        /// Set by Cancel and read by RunPart between attempts and on each frame of a transfer;
        /// Start clears it.
        /// </summary>
        private static bool s_Cancel;
        /// <summary>
        /// True after one index fetch has succeeded this session, so that Run does not fetch the
        /// index again.
        /// </summary>
        private static bool s_Fresh;
        private static float s_Started;

        /// <summary>
        /// The live index: level id to its parts. ParseIndex replaces all of it, and only when the
        /// new text yields at least one level.
        /// </summary>
        private static readonly Dictionary<string, LevelInfo> s_Index = new Dictionary<string, LevelInfo> ( StringComparer.Ordinal );

        /// <summary>
        /// Becomes true on the first successful parse, cached or remote, and is never reset.
        /// </summary>
        public static bool IndexOk { get; private set; }
        public static bool IndexLoading { get; private set; }
        public static string IndexError { get; private set; }
        public static int InstalledVersion { get; private set; }
        public static long InstalledBytes { get; private set; }
        /// <summary>
        /// 1-based number of the part Run is working on, out of PartCount.
        /// </summary>
        public static int PartNumber { get; private set; }
        public static int PartCount { get; private set; }
        /// <summary>
        /// Progress in bytes across every part of the current run, including partial chunk data
        /// already on disk.
        /// </summary>
        public static long DoneBytes { get; private set; }
        public static long TotalBytes { get; private set; }
        /// <summary>
        /// Space required by Run before it starts: the missing bytes plus 96 MB. RunPart overwrites
        /// it with its own figure when space runs short.
        /// </summary>
        public static long NeedBytes { get; private set; }
        /// <summary>
        /// Set when a downloaded part could not be loaded right away, because another level is
        /// loaded or the part is already loaded in an older version.
        /// </summary>
        public static bool RestartNeeded { get; private set; }
        public static string Working { get; private set; } = "";
        public static string WorkingPart { get; private set; } = "";
        /// <summary>
        /// Starts at -1 for unknown; FreeSpace also returns -1 on failure, and the space checks let
        /// a negative value through.
        /// </summary>
        public static long FreeBytes { get; private set; } = -1L;
        public static string Error { get; private set; } = "";

        public static Phase State { get; private set; } = Phase.Idle;
        public static string InstalledLevel { get; private set; } = "";

        /// parte -> versao instalada
        private static readonly Dictionary<string, int> s_Installed = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Installed parts as "part:version" pairs separated by spaces, e.g. "base:2 texturas:3",
        /// taken from the in-memory map.
        /// </summary>
        public static string InstalledParts => string.Join(" ", s_Installed.Select(kv => kv.Key + ":" + kv.Value));

        public static int InstalledCount => s_Installed.Count;

        public static bool Busy => State == Phase.Downloading || State == Phase.Extracting || State == Phase.Index;

        public static long MissingBytes ( string level )
        {
            // Counts only the parts Missing reports, so a level that is fully installed gives 0,
            // and so does a level absent from the index.
            return Missing ( level ).Sum ( p => p.bytes );
        }

        /// <summary>
        /// The root is per HdPack.Target under persistentDataPath, ending in '/'. Every part folder
        /// sits directly beneath it.
        /// </summary>
        private static string Root => Path.Combine ( Path.Combine ( Application.persistentDataPath, "HdPack" ), HdPack.Target ) + "/";

        // ---- pasta de cada parte: "<level>[-<parte>]-<versao>/" ----
        private static string DirOf ( string level, string part, int ver ) =>
            Root + level + ( part == "base" ? "" : "-" + part ) + "-" + ver.ToString ( CultureInfo.InvariantCulture ) + "/";

        /// <summary>
        /// Folder name without the root: for level "hd", part "base" at version 3 this gives
        /// "hd-3", and for part "texturas" at version 2 it gives "hd-texturas-2".
        /// </summary>
        private static string Tag ( string level, string part, int ver ) =>
            Path.GetFileName ( DirOf ( level, part, ver ).TrimEnd ( '/' ) );

        /// <summary>
        /// Returns null for a level the current index does not list; Start and the pending resume
        /// check this before going on.
        /// </summary>
        public static LevelInfo Info ( string level ) => s_Index.TryGetValue ( level, out var l ) ? l : null;

        private static Dictionary<string, int> ReadParts ( string level )
        {
            var d = new Dictionary<string, int> ( StringComparer.Ordinal );
            // A missing key reads as an empty string, and the split then drops empty entries, so
            // an unknown level yields an empty map.
            foreach ( var kv in PlayerPrefs.GetString ( PartsKeyPrefix + level, "" ).Split ( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                var p = kv.Split ( ':' );
                // Entries whose text does not split into exactly two fields on ':', or whose
                // version is not an integer, are skipped. A repeated part name keeps its last
                // value.
                if ( p.Length == 2 && int.TryParse ( p[ 1 ], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v ) )
                    d[ p[ 0 ] ] = v;
            }
            // Migration: when nothing is stored per part, but this level matches the saved
            // LevelKey and the old VersionKey is positive, that version is taken as the `base`
            // part.
            if ( d.Count == 0 && level == PlayerPrefs.GetString ( LevelKey, "" ) && PlayerPrefs.GetInt ( VersionKey, 0 ) > 0 )
                d[ "base" ] = PlayerPrefs.GetInt ( VersionKey, 0 ); // migracao
            return d;
        }

        private static void WriteParts ( string level, Dictionary<string, int> d )
        {
            PlayerPrefs.SetString ( PartsKeyPrefix + level, string.Join ( ";", d.Select ( kv => kv.Key + ":" + kv.Value.ToString ( CultureInfo.InvariantCulture ) ) ) );
            PlayerPrefs.Save ();
        }

        internal static void Init ( MonoBehaviour host )
        {
            // The host must be set before anything else, because FetchIndex and Start both run
            // their coroutines on it.
            s_Host = host;
            InstalledLevel = PlayerPrefs.GetString ( LevelKey, "" );
            // The cached index is parsed first, so Info and Missing work offline and before the
            // remote fetch finishes.
            ParseIndex ( PlayerPrefs.GetString ( IndexKey + "." + HdPack.Target, "" ) );
            string pending = PlayerPrefs.GetString ( PendingKey, "" );

            if ( InstalledLevel.Length > 0 )
            {
                // A part recorded in PlayerPrefs only counts as installed when its folder still
                // holds hdpack.txt. RunPart writes that file last, so a part cut off mid-download
                // is dropped here.
                foreach ( var kv in ReadParts ( InstalledLevel ) )
                {
                    string d = DirOf ( InstalledLevel, kv.Key, kv.Value );
                    if ( File.Exists ( d + "hdpack.txt" ) )
                    {
                        s_Installed[ kv.Key ] = kv.Value;
                        HdPack.Load ( d, InstalledLevel, kv.Value, kv.Key, false );
                    }
                    else
                    {
                        // The forgotten part is left out of s_Installed. WriteParts below then
                        // saves only the parts that survived.
                        HdPack.Log ( "hd", "parte " + kv.Key + " v" + kv.Value + " sem arquivos: esquecida" );
                    }
                }
                // When none of the recorded parts survived, all installed state is cleared,
                // including the PlayerPrefs keys.
                if ( s_Installed.Count == 0 ) Forget ();
                else
                {
                    WriteParts ( InstalledLevel, s_Installed );
                    // Shows the newest part version and the actual disk usage of the part folders
                    // that remain.
                    InstalledVersion = s_Installed.Values.Max ();
                    InstalledBytes = s_Installed.Sum ( kv => DirBytes ( DirOf ( InstalledLevel, kv.Key, kv.Value ) ) );
                }
            }

            // This runs after s_Installed is rebuilt, because Cleanup keeps only the folders that
            // map holds, plus the active and pending ones.
            Cleanup ( pending );
            // sempre olha o indice ao iniciar; um download pendente so e
            // retomado em rede local
            host.StartCoroutine ( FetchIndex ( () =>
            {
                // The callback runs whether or not the fetch succeeded, and then uses whatever
                // index is loaded. Resuming also requires the level to be in that index.
                if ( pending.Length > 0 && Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork )
                {
                    var l = pending.Split ( '-' )[ 0 ];
                    if ( Info ( l ) != null ) Start ( l );
                }
            } ) );
        }

        private static void Forget ()
        {
            // The parts key can only be found through InstalledLevel, so it is deleted before the
            // level is cleared.
            if ( InstalledLevel.Length > 0 ) PlayerPrefs.DeleteKey ( PartsKeyPrefix + InstalledLevel );
            InstalledLevel = "";
            InstalledVersion = 0;
            InstalledBytes = 0L;
            s_Installed.Clear ();
            PlayerPrefs.DeleteKey ( LevelKey );
            PlayerPrefs.DeleteKey ( VersionKey );
            PlayerPrefs.Save ();
        }

        /// limpeza ao iniciar: apaga as pastas que nao sao das partes instaladas,
        /// nem a ativa, nem a do download pendente
        private static void Cleanup ( string pending )
        {
            try
            {
                // When the root folder is missing there is nothing to delete; any error in the
                // scan is logged and not rethrown.
                if ( !Directory.Exists ( Root ) ) return;
                var keep = new System.Collections.Generic.HashSet<string> (
                    s_Installed.Select ( kv => Tag ( InstalledLevel, kv.Key, kv.Value ) ), StringComparer.Ordinal );
                // Any folder whose name starts with the pending level plus '-' is kept, e.g.
                // pending "hd" keeps "hd-3" and "hd-texturas-2" with their .dl staging data.
                string leftover = pending.Length > 0 ? pending.Split ( '-' )[ 0 ] : null;
                foreach ( var d in Directory.GetDirectories ( Root ) )
                {
                    string tag = Path.GetFileName ( d );
                    // A folder HdPack reports as active is never deleted, even when it no longer
                    // belongs to the installed parts.
                    if ( keep.Contains ( tag ) || HdPack.IsActiveDir ( d ) ) continue;
                    if ( leftover != null && tag.StartsWith ( leftover + "-", StringComparison.Ordinal ) ) continue; // download pendente: fica
                    try { Directory.Delete ( d, true ); HdPack.Log ( "hd", "pacote HD antigo apagado: " + tag ); }
                    catch ( Exception e ) { HdPack.Log ( "hd", "nao apagou " + tag + ": " + e.Message ); }
                }
            }
            catch ( Exception e ) { HdPack.Log ( "hd", "limpeza: " + e.Message ); }
        }

        /// Busca de novo o indice remoto
        public static void RefreshIndex ()
        {
            // Only one index fetch runs at a time, and before Init has run this call does nothing.
            if ( s_Host != null && !IndexLoading )
                s_Host.StartCoroutine ( FetchIndex () );
        }

        private static IEnumerator FetchIndex ( Action then = null )
        {
            // IndexLoading stays true until a response or error arrives, which keeps RefreshIndex
            // from starting a second fetch.
            IndexLoading = true;
            using ( var req = UnityWebRequest.Get ( HdPack.RemoteBase + "index.txt" ) )
            {
                req.timeout = 20;
                yield return req.SendWebRequest ();
                IndexLoading = false;
                // On failure the previous index stays in memory and in the cache; only IndexError
                // changes.
                if ( req.result != UnityWebRequest.Result.Success ) { IndexError = req.error; HdPack.Log ( "hd", "indice do HD: " + req.error ); }
                else { string text = req.downloadHandler.text; if ( ParseIndex ( text ) ) { PlayerPrefs.SetString ( IndexKey + "." + HdPack.Target, text ); PlayerPrefs.Save (); IndexError = null; s_Fresh = true; } }
            }

            // The optional continuation runs after both success and failure.
            then?.Invoke ();
        }

        /// levels / partes do indice: "p|<parte>|<level>|<versao>|<bytes>|<pedacos>|<arquivos>|<path>" (camada)
        /// e "l|<level>|<versao>|<bytes>|<pedacos>|<arquivos>" (base, parte `base`)
        private static bool ParseIndex ( string text )
        {
            // Returns false without touching s_Index on empty text or when no level could be
            // parsed. A failed or odd fetch therefore keeps the cached index.
            if ( string.IsNullOrEmpty ( text ) ) return false;
            var inv = CultureInfo.InvariantCulture;
            var levels = new Dictionary<string, LevelInfo> ( StringComparer.Ordinal );
            var bases = new List<PartInfo> ();
            foreach ( var line in text.Split ( '\n' ) )
            {
                // Trim removes a trailing '\r', so CRLF text parses the same as LF text. An empty
                // line yields one empty field and matches neither prefix.
                var f = line.Trim ().Split ( '|' );
                try
                {
                    PartInfo p = null;
                    if ( f[ 0 ] == "p" && f.Length >= 8 )
                        p = new PartInfo { part = f[ 1 ], level = f[ 2 ], version = int.Parse ( f[ 3 ], inv ), bytes = long.Parse ( f[ 4 ], inv ), chunks = int.Parse ( f[ 5 ], inv ), files = int.Parse ( f[ 6 ], inv ), path = f[ 7 ] };
                    else if ( f[ 0 ] == "l" && f.Length >= 6 )
                        bases.Add ( new PartInfo { part = "base", level = f[ 1 ], version = int.Parse ( f[ 2 ], inv ), bytes = long.Parse ( f[ 3 ], inv ), chunks = int.Parse ( f[ 4 ], inv ), files = int.Parse ( f[ 5 ], inv ), path = f[ 1 ] + "/" + f[ 2 ] + "/" } );
                    // Lines with too few fields, an unknown prefix or an unparseable number are
                    // skipped; parse exceptions are swallowed by the catch below.
                    if ( p == null ) continue;
                    // `l` lines are gathered apart and merged after the loop, so that the check
                    // for an existing `p|base|...` line sees every `p` line first.
                    if ( !levels.TryGetValue ( p.level, out var l ) ) levels[ p.level ] = l = new LevelInfo { id = p.level };
                    l.parts.Add ( p );
                }
                catch ( Exception ) { }
            }
            foreach ( var b in bases ) // linha `l`: entra como parte `base` se o level nao tiver uma
            {
                if ( !levels.TryGetValue ( b.level, out var l ) ) levels[ b.level ] = l = new LevelInfo { id = b.level };
                // An explicit `p` line for base wins over the `l` line; a level made only of an
                // `l` line gets a single base part.
                if ( !l.parts.Any ( x => x.part == "base" ) ) l.parts.Add ( b );
            }
            // indice vazio nao apaga o que ja se conhece
            if ( levels.Count == 0 ) return false;
            // The new map replaces the old one entirely, so levels missing from the new text
            // disappear.
            s_Index.Clear ();
            foreach ( var kv in levels ) s_Index[ kv.Key ] = kv.Value;
            IndexOk = true;
            return true;
        }

        /// Partes que o indice pede e o level ainda nao tem (ou tem numa versao antiga)
        private static List<PartInfo> Missing ( string level )
        {
            // An unknown level gives an empty list, which means nothing to download.
            var info = Info ( level );
            if ( info == null ) return new List<PartInfo> ();
            // For the installed level the in-memory map is used, since Init has already dropped
            // parts without files; other levels read what PlayerPrefs recorded.
            var have = level == InstalledLevel ? s_Installed : ReadParts ( level );
            // A part is missing when it is not recorded, its recorded version is lower than the
            // index's, or its folder has no hdpack.txt (startup cleanup deletes the folders of
            // levels other than the installed one).
            return info.parts.Where ( p => !have.TryGetValue ( p.part, out var v ) || v < p.version || !File.Exists ( DirOf ( level, p.part, v ) + "hdpack.txt" ) ).ToList ();
        }

        /// O que o nivel pede e o pacote instalado ainda nao tem
        public static bool UpdateAvailable => InstalledLevel.Length > 0 && Missing ( InstalledLevel ).Count > 0;

        public static void Start ( string level )
        {
            // A second Start while a run is active is ignored. State is set to Index before the
            // coroutine starts, so Busy is true at once.
            if ( Busy || s_Host == null ) return;
            // With no index entry the call fails at once, without a coroutine, and the reason goes
            // in Error.
            if ( Info ( level ) == null ) { State = Phase.Error; Error = "nivel sem indice"; return; }
            s_Cancel = false;
            RestartNeeded = false;
            Working = level;
            State = Phase.Index;
            s_Host.StartCoroutine ( Run ( level ) );
        }

        public static void Cancel ()
        {
            // Only raises the flag. RunPart sees it at its next check, aborts the request, and
            // leaves finished chunks and partial data for a later resume.
            if ( Busy ) s_Cancel = true;
        }

        public static void Delete ()
        {
            // Deleting is refused during a download and when nothing is installed.
            if ( Busy || InstalledLevel.Length == 0 ) return;
            bool live = false;
            foreach ( var kv in s_Installed )
            {
                var d = DirOf ( InstalledLevel, kv.Key, kv.Value );
                // A folder HdPack is using right now is left on disk; only its record is cleared
                // below, and HD visuals are switched off.
                if ( HdPack.IsActiveDir ( d ) ) { live = true; continue; }
                // Delete errors are ignored: the record is forgotten even when the files could not
                // all be removed.
                try { Directory.Delete ( d, true ); } catch ( Exception ) { }
            }
            HdPack.Log ( "hd", "pacote " + InstalledLevel + " apagado pelo jogador" + ( live ? " (o que vale agora sai na proxima abertura)" : "" ) );
            if ( live ) HdVisual.Set ( false );
            Forget ();
            State = Phase.Idle;
        }

        private static IEnumerator Run ( string level )
        {
            // The index is fetched at most once per session. When the level vanished from the
            // index, the run ends with IndexError, or a generic message when there is none.
            if ( !s_Fresh ) { yield return FetchIndex (); if ( Info ( level ) == null ) { State = Phase.Error; Error = IndexError ?? "nivel sem indice"; yield break; } }
            var todo = Missing ( level );
            s_Started = Time.realtimeSinceStartup;
            Error = "";

            PartCount = todo.Count; PartNumber = 0;
            TotalBytes = todo.Sum ( p => p.bytes );
            DoneBytes = 0;
            // Example: 500 MB of missing parts gives NeedBytes of 596 MB; a FreeBytes of -1
            // (unknown) skips the check.
            NeedBytes = TotalBytes + 96L * 1024 * 1024; // download + folga
            FreeBytes = FreeSpace ( Root );
            if ( FreeBytes >= 0 && FreeBytes < NeedBytes ) { State = Phase.NoSpace; yield break; }

            // marca o download pendente: se cair, a proxima abertura retoma
            PlayerPrefs.SetString ( PendingKey, level );
            PlayerPrefs.Save ();

            // A copy, so that recording a finished part does not change s_Installed for a
            // different level while parts are still downloading.
            var have = level == InstalledLevel ? new Dictionary<string, int> ( s_Installed ) : ReadParts ( level );
            long before = 0;
            foreach ( var p in todo )
            {
                PartNumber++; WorkingPart = p.part;
                bool ok = false;
                // RunPart sets State itself on failure, so Run just stops and keeps the parts
                // finished so far.
                yield return RunPart ( p, before, r => ok = r );
                if ( !ok ) yield break;
                // `before` carries the byte offset of the finished parts, so DoneBytes keeps
                // rising across parts instead of starting over at each one.
                before += p.bytes;
                have[ p.part ] = p.version;
                // Saved after each part, so a crash later in the run keeps the parts already
                // finished.
                WriteParts ( level, have );
                var d = DirOf ( level, p.part, p.version );
                // A part is loaded at once only when no pack is loaded, or the same level is
                // loaded and lacks this part. Otherwise it takes effect after a restart.
                if ( !HdPack.Installed || HdPack.Level == level )
                {
                    if ( !HdPack.LoadedParts.ContainsKey ( p.part ) )
                    {
                        // When no pack is installed yet and the graphics tier is Classic, the tier
                        // is raised to High before the first HD part loads.
                        if ( !HdPack.Installed && GraphicsTier.Current == GfxTier.Classic ) GraphicsTier.Set ( GfxTier.High, true );
                        if ( !HdPack.Installed ) HdVisual.Set ( true );
                        HdPack.Load ( d, level, p.version, p.part, true );
                    }
                    else RestartNeeded = true;
                }
                else RestartNeeded = true;
                // When the level is the installed one, or none is installed, each finished part is
                // recorded in memory right away. When a different level is installed, it stays in
                // place until every part of the new one is done.
                if ( level == InstalledLevel || InstalledLevel.Length == 0 )
                {
                    InstalledLevel = level; s_Installed[ p.part ] = p.version;
                    PlayerPrefs.SetString ( LevelKey, level ); PlayerPrefs.Save ();
                }
            }
            if ( level != InstalledLevel )
            {
                // outro level: troca total
                InstalledLevel = level; s_Installed.Clear ();
                // Switching levels: the in-memory map takes every recorded part of the new level,
                // including parts that were already present before this run.
                foreach ( var kv in have ) s_Installed[ kv.Key ] = kv.Value;
                PlayerPrefs.SetString ( LevelKey, level );
            }
            PlayerPrefs.DeleteKey ( PendingKey ); PlayerPrefs.Save ();
            // Recomputed from the in-memory map and the folder sizes on disk, as Init does.
            InstalledVersion = s_Installed.Count > 0 ? s_Installed.Values.Max () : 0;
            InstalledBytes = s_Installed.Sum ( kv => DirBytes ( DirOf ( InstalledLevel, kv.Key, kv.Value ) ) );
            // Turns HD visuals on only when every part downloaded in this run was loaded right
            // away.
            if ( HdPack.Installed && !RestartNeeded ) HdVisual.Set ( true );

            HdPack.Log ( "hd", string.Format ( CultureInfo.InvariantCulture, "pacote HD {0}: {1} parte(s), {2:0.0} MB em {3:0} s{4}",
                level, todo.Count, TotalBytes / 1048576.0, Time.realtimeSinceStartup - s_Started, RestartNeeded ? " (parte vale na proxima abertura)" : "" ) );
            State = Phase.Done;
            // Telemetry event. TotalBytes >> 20 is whole MB rounded down, e.g. 630 MB plus a few
            // KB reports 630.
            HdPack.Emit ( "{\"ev\":\"dl\",\"level\":" + HdPack.Q ( level ) + ",\"parts\":" + todo.Count.ToString () + ",\"MB\":" + ( TotalBytes >> 20 ).ToString () + ",\"s\":" + ( (int) ( Time.realtimeSinceStartup - s_Started ) ).ToString () + ",\"reopen\":" + ( RestartNeeded ? 1 : 0 ).ToString () + ",\"installed\":" + HdPack.Q ( string.Join ( " ", s_Installed.Select ( kv => kv.Key + ":" + kv.Value ) ) ) + "}" );
        }

        private static IEnumerator RunPart ( PartInfo p, long before, Action<bool> result )
        {
            // Chunks are staged in a ".dl/" subfolder of the part's own folder, so Cleanup keeps
            // or deletes them along with the part folder.
            string level = p.level, dir = DirOf ( level, p.part, p.version ), stage = dir + ".dl/";
            State = Phase.Index;

            // manifesto: "c|<hash>|<pedaco>|<bytes>|<md5>" (pedaco) e
            // "f|<arquivo>|<hash do pedaco>|<offset>|<tamanho>|<md5>"
            string url = HdPack.RemoteBase + p.path;
            string manifest = null;
            // Up to three tries, waiting 2, 4 and 6 seconds after each failure; the wait also
            // follows the last failure.
            for ( int attempt = 0; attempt < 3 && manifest == null; attempt++ )
            {
                using ( var req = UnityWebRequest.Get ( url + "hdpack.txt" ) )
                {
                    req.timeout = 30;
                    yield return req.SendWebRequest ();
                    if ( req.result == UnityWebRequest.Result.Success ) manifest = req.downloadHandler.text;
                    else { Error = req.error; yield return new WaitForSecondsRealtime ( 2f * ( attempt + 1 ) ); }
                }
            }
            // The last request error is kept in Error and also sent as a dlerr event.
            if ( manifest == null ) { State = Phase.Error; HdPack.Emit ( "{\"ev\":\"dlerr\",\"part\":" + HdPack.Q ( p.part ) + ",\"err\":" + HdPack.Q ( Error ) + "}" ); result ( false ); yield break; }

            var chunks = new List<string[]> ();
            var files = new List<string[]> ();
            foreach ( var line in manifest.Split ( '\n' ) )
            {
                var f = line.Trim ().Split ( '|' );
                // Each chunk row keeps its fields by index: 1 hash, 2 remote file name, 3 size, 4
                // md5. Each file row: 1 relative path, 2 chunk hash, 3 offset, 4 length, 5 md5.
                if ( f[ 0 ] == "c" && f.Length >= 5 ) chunks.Add ( f );
                else if ( f[ 0 ] == "f" && f.Length >= 6 ) files.Add ( f );
            }
            if ( chunks.Count == 0 || files.Count == 0 ) { State = Phase.Error; Error = "manifesto sem pedacos"; result ( false ); yield break; }
            // cada pedaco fica em .dl/ e cada arquivo dentro da pasta da parte
            foreach ( var c in chunks )
                if ( !Within ( stage, c[ 2 ] + ".part" ) ) { State = Phase.Error; Error = "pedaco " + c[ 2 ] + " fora da pasta"; result ( false ); yield break; }
            // Both checks run before anything is written, so a manifest naming a path outside its
            // folder stops the part without creating files.
            foreach ( var f in files )
                if ( !Within ( dir, f[ 1 ] ) ) { State = Phase.Error; Error = "arquivo " + f[ 1 ] + " fora da pasta"; result ( false ); yield break; }

            try { Directory.CreateDirectory ( stage ); }
            catch ( Exception e ) { State = Phase.Error; Error = e.Message; result ( false ); yield break; }

            // o que ja terminou da ultima vez (sobrevive a queda)
            var done = new HashSet<string> ();
            // done.txt holds one chunk hash per line, for every chunk already extracted in an
            // earlier run; those chunks are neither downloaded nor extracted again.
            if ( File.Exists ( stage + "done.txt" ) )
                foreach ( var l in File.ReadAllLines ( stage + "done.txt" ) )
                    if ( l.Length > 0 ) done.Add ( l.Trim () );

            var inv = CultureInfo.InvariantCulture;
            // espaco: o maior pedaco que falta, mais os arquivos a extrair,
            // menos o que ja esta em disco
            long need = 0, have = 0, extract = 0;
            // Example: largest missing chunk 100 MB, 40 MB of partial .part data on disk, 300 MB
            // of files still to extract gives 300 + 100 + 64 - 40 = 424 MB required.
            foreach ( var c in chunks ) if ( !done.Contains ( c[ 1 ] ) )
                {
                    need = Math.Max ( need, long.Parse ( c[ 3 ], inv ) );
                    var part = stage + c[ 2 ] + ".part";
                    if ( File.Exists ( part ) ) have += new FileInfo ( part ).Length;
                }
            foreach ( var f in files ) if ( !done.Contains ( f[ 2 ] ) ) extract += long.Parse ( f[ 4 ], inv );
            long needNow = extract + need + 64L * 1024 * 1024 - have;
            FreeBytes = FreeSpace ( Root );
            if ( FreeBytes >= 0 && FreeBytes < needNow ) { NeedBytes = needNow; State = Phase.NoSpace; result ( false ); yield break; }

            State = Phase.Downloading;
            foreach ( var c in chunks )
            {
                if ( done.Contains ( c[ 1 ] ) ) continue;
                long size = long.Parse ( c[ 3 ], inv );
                string part = stage + c[ 2 ] + ".part";

                bool ok = false;
                // Six attempts per chunk. A failed request, an ignored Range header or a bad md5
                // each use one attempt; an extraction error ends the part at once.
                for ( int attempt = 0; attempt < 6 && !ok; attempt++ )
                {
                    if ( s_Cancel ) { State = Phase.Cancelled; result ( false ); yield break; }
                    // A partial .part file from a cancel or crash is resumed from its length; a
                    // file longer than the chunk is discarded.
                    long got = File.Exists ( part ) ? new FileInfo ( part ).Length : 0;
                    if ( got > size ) { File.Delete ( part ); got = 0; } // lixo: recomeca o pedaco

                    // bytes ja terminados (pedacos anteriores deste mesmo download)
                    long doneHere = 0;
                    // Recomputed on every attempt from the done set, so progress counts the chunks
                    // extracted so far, including those from earlier runs.
                    foreach ( var other in chunks ) if ( done.Contains ( other[ 1 ] ) ) doneHere += long.Parse ( other[ 3 ], inv );

                    // When the .part file already has exactly the chunk's size, the request is
                    // skipped and the file goes straight to the md5 check.
                    if ( got < size )
                    {
                        var handler = new AppendFile ( part );
                        using ( var req = new UnityWebRequest ( url + c[ 2 ], UnityWebRequest.kHttpVerbGET, handler, null ) )
                        {
                            // With got bytes present, the request asks for the rest, e.g. got
                            // 1048576 sends "bytes=1048576-", and AppendFile adds to the end of
                            // the file.
                            if ( got > 0 ) req.SetRequestHeader ( "Range", "bytes=" + got.ToString ( inv ) + "-" );
                            req.timeout = 900;
                            var op = req.SendWebRequest ();
                            while ( !op.isDone )
                            {
                                if ( s_Cancel ) { req.Abort (); break; }
                                // Progress combines earlier parts, finished chunks, bytes on disk
                                // before this request and bytes received so far.
                                DoneBytes = before + doneHere + got + handler.Received;
                                yield return null;
                            }
                            // The handler's file stream is closed here, because CompleteContent
                            // only flushes. This must happen before the md5 check reopens the
                            // file.
                            handler.Close ();
                            if ( s_Cancel ) { State = Phase.Cancelled; result ( false ); yield break; }
                            if ( req.result != UnityWebRequest.Result.Success )
                            {
                                Error = req.error;
                                HdPack.Log ( "hd", "pedaco " + p.part + "/" + c[ 2 ] + ": " + req.error + " (tentativa " + ( attempt + 1 ) + ")" );
                                if ( req.responseCode == 416 ) // faixa invalida: recomeca o pedaco
                                { try { File.Delete ( part ); } catch ( Exception ) { } }
                                // Waits 2, 4, 8, 16, 30, 30 seconds over the six attempts: 2 x
                                // 2^attempt, capped at 30.
                                yield return new WaitForSecondsRealtime ( Mathf.Min ( 30f, 2f * ( 1 << attempt ) ) );
                                continue;
                            }
                            if ( got > 0 ) HdPack.Log ( "hd", "pedaco " + p.part + "/" + c[ 2 ] + " retomado de " + got + " bytes: HTTP " + req.responseCode );
                            // A 200 on a resumed request means the full body was appended after
                            // the old data; the file is deleted and the next attempt starts from
                            // zero, without waiting.
                            if ( got > 0 && req.responseCode == 200 ) // servidor nao honrou o Range
                            { try { File.Delete ( part ); } catch ( Exception ) { } continue; }
                        }
                    }

                    // pedaco inteiro: confere tamanho e md5
                    State = Phase.Extracting;
                    // One frame passes so the Extracting state can be shown before the hash is
                    // computed in a single blocking call.
                    yield return null;
                    string sum = Md5File ( part );
                    // Both size and hash must match. The hash is compared ordinally with lowercase
                    // hex from Md5File, so the manifest must list lowercase md5 values.
                    if ( new FileInfo ( part ).Length != size || sum != c[ 4 ] )
                    {
                        HdPack.Log ( "hd", "pedaco " + p.part + "/" + c[ 2 ] + " com tamanho/md5 errado: recomeca" );
                        try { File.Delete ( part ); } catch ( Exception ) { }
                        State = Phase.Downloading; continue;
                    }

                    // extrai os arquivos deste pedaco, cada um com o seu md5
                    string err = null;
                    // Files are taken from the verified chunk by offset and length; only file rows
                    // whose chunk hash matches this chunk are used.
                    using ( var fs = new FileStream ( part, FileMode.Open, FileAccess.Read, FileShare.Read ) )
                    {
                        int n = 0;
                        foreach ( var f in files )
                        {
                            if ( f[ 2 ] != c[ 1 ] ) continue;
                            long off = long.Parse ( f[ 3 ], inv );
                            int len = int.Parse ( f[ 4 ], inv );
                            var buf = new byte[ len ];
                            fs.Seek ( off, SeekOrigin.Begin );
                            // Reads loop until len bytes arrive. A short read leaves filled below
                            // len and is reported as an md5 error.
                            int filled = 0; while ( filled < len ) { int r = fs.Read ( buf, filled, len - filled ); if ( r <= 0 ) break; filled += r; }
                            // A file read short, or with a wrong md5, stops extraction of the
                            // whole part; it is not retried like a download error.
                            if ( filled != len || HdPack.Md5 ( buf ) != f[ 5 ] ) { err = "arquivo " + f[ 1 ] + " com md5 errado"; break; }
                            string fp = dir + f[ 1 ];
                            try
                            {
                                Directory.CreateDirectory ( Path.GetDirectoryName ( fp ) );
                                File.WriteAllBytes ( fp, buf );
                            }
                            catch ( Exception e ) { err = e.Message; break; }
                            // Yields a frame after every 64 files, so a chunk with many small
                            // files does not stall the frame for long.
                            if ( ++n % 64 == 0 ) yield return null;
                        }
                    }
                    // Files already written from this chunk stay on disk; the chunk is not marked
                    // done, so a later run extracts it again.
                    if ( err != null ) { State = Phase.Error; Error = err; result ( false ); yield break; } // corrupcao: para aqui

                    // pedaco terminado: apaga e anota em done.txt
                    try { File.Delete ( part ); } catch ( Exception ) { }
                    // The chunk is recorded only after all of its files are written, so a crash
                    // before this line causes the chunk to be downloaded and extracted again.
                    File.AppendAllText ( stage + "done.txt", c[ 1 ] + "\n" );
                    done.Add ( c[ 1 ] );
                    ok = true;
                    State = Phase.Downloading;
                }
                if ( !ok )
                {
                    State = Phase.Error;
                    if ( Error.Length == 0 ) Error = "falha no pedaco " + c[ 2 ];
                    result ( false ); yield break;
                }
            }

            // manifesto por ultimo: a pasta com hdpack.txt tem a parte inteira
            File.WriteAllText ( dir + "hdpack.txt", manifest );
            // Writing hdpack.txt comes before the staging folder is removed. If that delete fails
            // the leftover is harmless, since the part already counts as complete.
            try { Directory.Delete ( stage, true ); } catch ( Exception ) { }
            HdPack.Log ( "hd", string.Format ( CultureInfo.InvariantCulture, "parte {0} ({1} v{2}) baixada: {3:0.0} MB", p.part, level, p.version, p.bytes / 1048576.0 ) );
            result ( true );
        }

        /// Escreve a resposta direto no arquivo, em modo append (o pedaco nao fica na RAM)
        private sealed class AppendFile : DownloadHandlerScript
        {
            /// <summary>
            /// Opened in Append mode in the constructor, so a resumed chunk continues after the
            /// bytes already on disk.
            /// </summary>
            private FileStream m_Fs;
            /// <summary>
            /// Counts only the bytes of the current request, not earlier data in the file; Run adds
            /// got to it for progress.
            /// </summary>
            public long Received = 0;

            /// <summary>
            /// The 64 KB buffer given to the base class is reused for each block handed to
            /// ReceiveData.
            /// </summary>
            public AppendFile ( string path ) : base ( new byte[ 65536 ] )
            {
                m_Fs = new FileStream ( path, FileMode.Append, FileAccess.Write, FileShare.Read );
            }

            protected override bool ReceiveData ( byte[] data, int dataLength )
            {
                // Returning false after Close has set the stream to null tells Unity to stop
                // delivering data.
                if ( m_Fs == null || data == null ) return false;
                m_Fs.Write ( data, 0, dataLength );
                Received += dataLength;
                return true;
            }

            public void Close () { if ( m_Fs != null ) { m_Fs.Flush (); m_Fs.Dispose (); m_Fs = null; } }
            protected override void CompleteContent () { if ( m_Fs != null ) { m_Fs.Flush (); } }
        }

        /// O caminho relativo fica dentro da pasta base
        private static bool Within ( string baseDir, string rel )
        {
            // Both paths are made absolute and compared ordinally. The base gets a trailing
            // separator, so a sibling such as "hd-3x" does not pass as inside "hd-3".
            try
            {
                string root = Path.GetFullPath ( baseDir );
                if ( !root.EndsWith ( Path.DirectorySeparatorChar.ToString (), StringComparison.Ordinal ) && !root.EndsWith ( Path.AltDirectorySeparatorChar.ToString (), StringComparison.Ordinal ) )
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath ( Path.Combine ( baseDir, rel ) );
                // The full path must be longer than the root. For example, with base ".../hd-3/",
                // rel "a/b.png" passes, while "../x" and "" (which resolves to the base itself)
                // fail; an invalid path throws and also returns false.
                return full.Length > root.Length && full.StartsWith ( root, StringComparison.Ordinal );
            }
            catch ( Exception ) { return false; }
        }

        private static string Md5File (string path)
        {
            using ( var md5 = MD5.Create () )
            using ( var fs = new FileStream ( path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024 ) )
            {
                // Hashes the whole file as a stream, so a large chunk is not loaded into memory at
                // once.
                var hash = md5.ComputeHash ( fs );
                var sb = new StringBuilder ( 32 );
                foreach ( var b in hash ) sb.Append ( b.ToString ( "x2" ) );
                return sb.ToString ();
            }
        }

        private static long DirBytes ( string dir )
        {
            long s = 0;
            // Sums every file under the folder recursively; any error ends the scan and returns
            // what was counted so far, or 0 when the folder is missing.
            try { foreach ( var f in Directory.GetFiles ( dir, "*", SearchOption.AllDirectories ) ) s += new FileInfo ( f ).Length; }
            catch ( Exception ) { }
            return s;
        }

        /// Espaco livre no volume do caminho; -1 se nao der para saber
        public static long FreeSpace ( string path )
        {
            // The folder is created first, so the path resolves to an existing location when the
            // drive is looked up.
            try { Directory.CreateDirectory ( path ); return new DriveInfo ( Path.GetPathRoot ( Path.GetFullPath ( path ) ) ).AvailableFreeSpace; }
            catch ( Exception e ) { HdPack.Log ( "hd", "espaco livre: " + e.Message ); return -1; }
        }

        // ---- telemetria ----
        internal static string ReportJson () => ",\"hdInstalled\":\"" + InstalledLevel + "\",\"hdParts\":\"" + string.Join ( " ", s_Installed.Select ( kv => kv.Key + ":" + kv.Value ) ) + "\",\"hdDl\":\"" + State + "\",\"hdDlMB\":" + ( DoneBytes / 1048576.0 ).ToString ( "0", CultureInfo.InvariantCulture ) + ( Error.Length > 0 ? ",\"hdDlErr\":\"" + Error.Replace ( "\"", "'" ) + "\"" : "" );

        /// Linha do overlay
        internal static string OverlayLine ()
        {
            // Returns an empty line when HdPack.Remote is false; part and MB progress is shown
            // only while Busy.
            if ( !HdPack.Remote ) return "";
            return "\ninstalado: " + ( InstalledLevel.Length > 0 ? InstalledLevel + " [" + string.Join ( " ", s_Installed.Select ( kv => kv.Key + " v" + kv.Value ) ) + "] (" + ( InstalledBytes / 1048576.0 ).ToString ( "0", CultureInfo.InvariantCulture ) + " MB)" : "nenhum" )
                + " · download: " + State + ( Busy ? " parte " + PartNumber + "/" + PartCount + " " + WorkingPart + " " + ( DoneBytes / 1048576.0 ).ToString ( "0", CultureInfo.InvariantCulture ) + "/" + ( TotalBytes / 1048576.0 ).ToString ( "0", CultureInfo.InvariantCulture ) + " MB" : "" )
                + ( Error.Length > 0 ? " · " + Error : "" );
        }
    }
}
