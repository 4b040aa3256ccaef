using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Framework
{
    /// <summary>
    /// A bundle list (bundles.txt, bundles.txt.v{N}): one line per bundle,
    /// "path:version:size:package", for example "ui/icons.u3d:12:20480:0". path is the bundle name
    /// under Bundles/ (the manifest bundle of version N is listed as "Bundles.v{N}"), version the
    /// resource version that last changed it, size its length in bytes and package the download
    /// package it belongs to. Blank lines and lines without exactly four fields are skipped; '\r'
    /// is trimmed, so CRLF files read the same.
    /// </summary>
    public class Bundles
    {
        public class Info
        {
            public string path;
            public int version;
            public int size;
            public int package;

            /// <summary>
            /// Where a downloaded copy lives under the persistent data folder, the same place
            /// BundlesFile.Load reads it from.
            /// </summary>
            public string GetLocalPath()
            {
                return BundlesFile.BUNDLES_DIR + path;
            }
        }

        public Dictionary<string, Info> infos = new Dictionary<string, Info>();

        public Info GetInfo(string path)
        {
            Info info;
            infos.TryGetValue(path, out info);
            return info;
        }

        public bool Contains(string path, int version)
        {
            Info info = GetInfo(path);
            return info != null && info.version == version;
        }

        /// <summary>
        /// Replaces the list with the one in data. A repeated path keeps its last line.
        /// </summary>
        public void Load(byte[] data)
        {
            infos.Clear();
            string[] lines = Encoding.UTF8.GetString(data).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] fields = lines[i].Trim().Split(':');
                if (fields.Length != 4)
                    continue;
                var info = new Info
                {
                    path = fields[0],
                    version = int.Parse(fields[1], CultureInfo.InvariantCulture),
                    size = int.Parse(fields[2], CultureInfo.InvariantCulture),
                    package = int.Parse(fields[3], CultureInfo.InvariantCulture),
                };
                infos[info.path] = info;
            }
        }

        public byte[] Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in infos)
            {
                Info info = kv.Value;
                sb.Append(info.path).Append(':').Append(info.version).Append(':').Append(info.size).Append(':').Append(info.package).Append('\n');
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
