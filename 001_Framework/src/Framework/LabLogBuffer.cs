using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Fila de envio do registro do laboratorio.
    ///
    /// Fila limitada em bytes e em envios por sessao. Se passar do teto, uma
    /// vez, manda so a nota de que bateu o teto: o arquivo no aparelho continua inteiro.
    /// </summary>
    public sealed class LabLogBuffer
    {
        public const string Kind = "minono_boot_log";
        public const string CapNote = "[lab-log] teto da sessao atingido;"
            + " o resto fica so no arquivo do aparelho";

        /// <summary>
        /// A chunk stops before a line that would pass this. Its first line always goes in, even
        /// when that line alone is over the limit.
        /// </summary>
        public int chunkBytes = 8192;
        public int sessionCapBytes = 512 * 1024;
        /// <summary>
        /// Allows at most 599 ordinary posts. When the next post would be the 600th, the cap note
        /// takes its place.
        /// </summary>
        public int sessionCapPosts = 600;
        /// <summary>
        /// Past this, the oldest lines are dropped and counted, but the newest line always stays.
        /// </summary>
        public int pendingCapBytes = 256 * 1024;
        /// <summary>
        /// A longer line is cut to lineCapBytes - 16 bytes and marked. With 6144 that is 6128 + 13
        /// marker bytes + newline = 6142.
        /// </summary>
        public int lineCapBytes = 6 * 1024;

        public int pendingBytes {
            get {
                lock (m_Lock)
                    return m_PendingBytes;
            }
        }

        public int pendingLines {
            get {
                lock (m_Lock)
                    return m_Pending.Count;
            }
        }

        public int dropped {
            get {
                lock (m_Lock)
                    return m_Dropped;
            }
        }

        public int sentBytes {
            get {
                lock (m_Lock)
                    return m_SentBytes;
            }
        }

        public int posts {
            get {
                lock (m_Lock)
                    return m_Posts;
            }
        }

        /// <summary>
        /// True once the cap note has been acknowledged. After that Due is always false and Peek
        /// always null.
        /// </summary>
        public bool closed {
            get {
                lock (m_Lock)
                    return m_CapSent;
            }
        }

        /// <summary>
        /// Guards every field below. The limit settings above are read without it.
        /// </summary>
        private readonly object m_Lock = new object ();
        private readonly List<string> m_Pending = new List<string> ();
        /// <summary>
        /// Parallel to m_Pending, index by index, so every add or remove must touch both.
        /// </summary>
        private readonly List<double> m_PendingTime = new List<double> ();
        /// <summary>
        /// First lines of errors already queued. It is never cleared, so each distinct error goes
        /// out once per instance.
        /// </summary>
        private readonly HashSet<string> m_Errors = new HashSet<string> ();
        private readonly List<string> m_Secrets = new List<string> ();

        private int m_PendingBytes;
        private int m_Dropped; // linhas descartadas da fila
        private int m_DroppedReported; // quantas ja entraram em algum lote
        private int m_SentBytes;
        private int m_Posts;
        /// <summary>
        /// Peek stamps the current value. Each accepted Ack bumps it, which makes any other
        /// outstanding chunk stale.
        /// </summary>
        private int m_Seq; // dono do lote em voo: Ack confere
        /// <summary>
        /// Set when the next chunk would break a session cap. Later lines are then ignored and only
        /// the cap note remains.
        /// </summary>
        private bool m_Capped;
        private bool m_CapSent;
        /// <summary>
        /// Makes Due fire at urgentAge instead of maxAge. It is cleared only when an Ack empties
        /// the queue.
        /// </summary>
        private bool m_Urgent;

        // Redacao: pares chave=valor sensiveis e tokens de /dl/.
        // Segredos extras entram por AddSecret.
        private static readonly System.Text.RegularExpressions.Regex s_KeyValue
            = new System.Text.RegularExpressions.Regex (
                "(?i)(password|passwd|pwd|token|secret|sign|sessionkey)"
                + "(\"?\\s*[:=]\\s*\"?)([^\"&\\s,;}\\]]+)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Only tokens of 16 or more such characters after /dl/ are replaced.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex s_DlToken
            = new System.Text.RegularExpressions.Regex (
                "/dl/[A-Za-z0-9_\\-]{16,}",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Values under 4 characters after trimming are ignored, and a repeat is kept once.
        /// </summary>
        public void AddSecret(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return;
            secret = secret.Trim();
            if (secret.Length < 4)
                return;
            lock (m_Lock) {
                if (!m_Secrets.Contains(secret))
                    m_Secrets.Add(secret);
            }
        }

        /// <summary>
        /// Literal secrets are replaced first, in the order added, then the key=value pattern.
        /// Group 3 is the value, up to a quote, &amp;, space, comma, semicolon, } or ]. Example:
        /// "pwd": "x1" becomes "pwd": "&lt;redacted&gt;". Keys are case-insensitive and not
        /// word-bounded, so "design=x" is redacted too. Null returns "".
        /// </summary>
        public string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            lock (m_Lock) {
                foreach (string s in m_Secrets)
                    text = text.Replace(s, "<redacted>");
            }
            text = s_KeyValue.Replace(text, "$1$2<redacted>");
            return s_DlToken.Replace(text, "/dl/<redacted>");
        }

        /// <summary>
        /// Example: 3.5, "info", "ok" gives "    3.50 [info] ok". The invariant culture keeps the
        /// dot.
        /// </summary>
        public static string FormatLine(double seconds, string level, string msg)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0,8:F2} [{1}] {2}", seconds, level, msg);
        }

        /// <summary>Leva para a fila as linhas "[minono nivel] ..." e, uma vez cada, os erros do Unity.</summary>
        public void AddUnityLog(string condition, string stackTrace, int type, double seconds)
        {
            // Plain logs count only in the form "[minono LEVEL] text", and index 8 is just past
            // that 8-character prefix. So "[minono warn] disk" yields level "warn" and text
            // "disk". Warnings and all other plain logs are ignored.
            condition = condition ?? "";
            if (type == (int)LogType.Log) {
                if (!condition.StartsWith ("[minono ", StringComparison.Ordinal))
                    return;
                int e = condition.IndexOf ("] ", 8, StringComparison.Ordinal);
                if (e < 0)
                    return;
                string lvl = condition.Substring (8, e - 8);
                AddLine (seconds, lvl, condition.Substring (e + 2));
                return;
            }
            if (type != (int)LogType.Error && type != (int)LogType.Assert
                && type != (int)LogType.Exception)
                return;
            string head = condition;
            int nl = head.IndexOf ('\n');
            if (nl >= 0)
                head = head.Substring (0, nl);
            // Errors are told apart by their first line, cut to 300 characters. The full text and
            // stack trace are still queued.
            if (head.Length > 300)
                head = head.Substring (0, 300);
            lock (m_Lock) {
                if (!m_Errors.Add (head))
                    return; // mesmo erro: uma vez so
            }
            string kind = type == (int)LogType.Error ? "error"
                : type == (int)LogType.Assert ? "assert" : "exception";
            AddLine (seconds, "unity-" + kind,
                condition + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace.TrimEnd ('\n')));
        }

        public void AddLine(double seconds, string level, string msg)
        {
            // Redacting before cutting keeps a cut from leaving part of a secret where the pattern
            // no longer matches.
            string line = Redact(FormatLine (seconds, level, msg));
            if (Encoding.UTF8.GetByteCount (line) > lineCapBytes)
                line = CutUtf8 (line, lineCapBytes - 16) + " ...[cortado]";
            line += "\n";
            int b = Encoding.UTF8.GetByteCount (line);
            lock (m_Lock) {
                // Lines that arrive after the cap are discarded without counting as dropped.
                if (m_Capped)
                    return;
                m_Pending.Add (line);
                m_PendingTime.Add (seconds);
                m_PendingBytes += b;
                if (level == "fatal" || level == "error" || level.StartsWith("unity-", StringComparison.Ordinal))
                    m_Urgent = true;
                // Count > 1 keeps the newest line even if it alone passes the cap.
                while (m_PendingBytes > pendingCapBytes && m_Pending.Count > 1) {
                    m_PendingBytes -= Encoding.UTF8.GetByteCount (m_Pending [0]);
                    m_Pending.RemoveAt (0);
                    m_PendingTime.RemoveAt (0);
                    ++m_Dropped;
                }
            }
        }

        /// <summary>Deve sair o lote? force no fim e em erro; se nao, por volume ou por idade.</summary>
        public bool Due(double now, bool force, int minBytes = 4096,
            double maxAge = 5.0, double urgentAge = 1.0)
        {
            // Order matters. A sent cap note stops everything, and a pending cap is always due so
            // the note goes out. Next come force and volume, then the age of the oldest line. With
            // defaults, a line queued at 10.0 is due at 15.0, or at 11.0 once urgent.
            lock (m_Lock) {
                if (m_CapSent)
                    return false;
                if (m_Capped)
                    return true;
                if (m_Pending.Count == 0)
                    return false;
                if (force || m_PendingBytes >= minBytes)
                    return true;
                double age = now - m_PendingTime [0];
                return age >= maxAge || (m_Urgent && age >= urgentAge);
            }
        }

        /// <summary>
        /// O lote que sairia agora. A fila so anda no Ack.
        /// </summary>
        public Chunk Peek()
        {
            // Repeated calls return the same content and seq until Ack. The exception is reaching
            // a cap, which discards the queue here.
            lock (m_Lock) {
                if (m_CapSent)
                    return null;
                if (m_Capped) {
                    string note = CapNote + " (" + m_SentBytes + " bytes em "
                        + m_Posts + " envio(s))\n";
                    return new Chunk {
                        seq = m_Seq,
                        text = note,
                        lines = 0,
                        bytes = Encoding.UTF8.GetByteCount (note),
                        dropped = m_Dropped,
                        capNote = true
                    };
                }
                if (m_Pending.Count == 0)
                    return null;
                var sb = new StringBuilder ();
                // The notice takes the oldest pending line's time. It counts toward the chunk's
                // bytes but not its lines.
                if (m_Dropped > m_DroppedReported)
                    sb.Append (FormatLine (m_PendingTime [0], "lab-log",
                        (m_Dropped - m_DroppedReported) + " linha(s) descartada(s)"
                        + " enquanto o laboratorio nao respondia")).Append ('\n');
                int bytes = Encoding.UTF8.GetByteCount (sb.ToString ());
                int lineCount = 0;
                while (lineCount < m_Pending.Count) {
                    int lb = Encoding.UTF8.GetByteCount (m_Pending [lineCount]);
                    if (lineCount > 0 && bytes + lb > chunkBytes)
                        break;
                    sb.Append (m_Pending [lineCount]);
                    bytes += lb;
                    ++lineCount;
                }
                if (m_SentBytes + bytes > sessionCapBytes || m_Posts + 1 >= sessionCapPosts) {
                    m_Capped = true;
                    m_Pending.Clear ();
                    m_PendingTime.Clear ();
                    m_PendingBytes = 0;
                    // The buffer is now capped, so this call returns the cap note.
                    return Peek ();
                }
                return new Chunk {
                    seq = m_Seq,
                    text = sb.ToString (),
                    lines = lineCount,
                    bytes = bytes,
                    dropped = m_Dropped
                };
            }
        }

        /// <summary>Confirma o lote enviado: tira as linhas dele da fila. Resposta de lote antigo e ignorada.</summary>
        public void Ack(Chunk c)
        {
            // A null or stale chunk changes nothing. Lines are removed from the front by count,
            // since Peek took them from the front, less those AddLine has dropped from the front
            // since Peek: they went out in this chunk, so they no longer count as dropped.
            lock (m_Lock) {
                if (c == null || c.seq != m_Seq)
                    return; // resposta de um lote ja decidido
                m_Seq++;
                m_Posts++;
                m_SentBytes += c.bytes;
                // Drops counted up to this chunk are now reported and are not announced again.
                m_DroppedReported = c.dropped;
                if (c.capNote) {
                    m_CapSent = true;
                    return;
                }
                int gone = Math.Min (c.lines, m_Dropped - c.dropped);
                m_Dropped -= gone;
                for (int i = gone; i < c.lines && m_Pending.Count > 0; ++i) {
                    m_PendingBytes -= Encoding.UTF8.GetByteCount (m_Pending [0]);
                    m_Pending.RemoveAt (0);
                    m_PendingTime.RemoveAt (0);
                }
                if (m_Pending.Count == 0)
                    m_Urgent = false;
            }
        }

        /// <summary>Corpo x-www-form-urlencoded, na ordem dos campos.</summary>
        public static string EncodeForm(IList<KeyValuePair<string, string>> fields)
        {
            // Field order is kept, and a null value becomes empty.
            var sb = new StringBuilder ();
            foreach (var f in fields) {
                if (sb.Length > 0)
                    sb.Append ('&');
                Percent (sb, f.Key);
                sb.Append ('=');
                Percent (sb, f.Value ?? "");
            }
            return sb.ToString ();
        }

        private static void Percent(StringBuilder sb, string s)
        {
            // Each UTF-8 byte outside A-Z, a-z, 0-9 and -_.~ is escaped, and a space becomes %20,
            // not '+'. Example: "a bç" gives "a%20b%C3%A7". Casting a byte to char is harmless
            // here because only ASCII ranges are compared.
            foreach (byte b in Encoding.UTF8.GetBytes (s)) {
                char c = (char)b;
                bool unreserved = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~';
                if (unreserved)
                    sb.Append (c);
                else
                    sb.Append ('%').Append (((int)b).ToString ("X2", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Um prefixo de s que nao passa de maxBytes em UTF-8 e nao separa um caractere.</summary>
        public static string CutUtf8(string s, int maxBytes)
        {
            // Keeps a surrogate pair together. Example: "aé😀" with 4 bytes gives "aé", since the
            // emoji would need 4 more.
            if (maxBytes <= 0)
                return "";
            int used = 0, i = 0;
            while (i < s.Length) {
                int take = (char.IsHighSurrogate (s [i]) && i + 1 < s.Length
                    && char.IsLowSurrogate (s [i + 1])) ? 2 : 1;
                int w = Encoding.UTF8.GetByteCount (s.Substring (i, take));
                if (used + w > maxBytes)
                    break;
                used += w;
                i += take;
            }
            return s.Substring (0, i);
        }

        /// <summary>
        /// lines counts queued lines only, not the drop notice, while bytes includes the notice.
        /// dropped is the running total at Peek time.
        /// </summary>
        public sealed class Chunk
        {
            public int seq;
            public string text;
            public int lines;
            public int bytes;
            public int dropped;
            public bool capNote;
        }
    }
}
