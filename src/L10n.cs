/*
 * Holds the process-wide language as "tc" or "en", and T picks between a Traditional and an
 * English string by it. LangOverlayManifest parses the English overlay file list into an ordered
 * list plus a case-insensitive index by path.
 */
using System;

namespace IxdeVio
{

    public static class L10n
    {
        /// <summary>
        /// Static and shared by all callers; it stays "tc" until Current is set.
        /// </summary>
        private static string current = "tc";

        /// <summary>Active locale: <c>tc</c> or <c>en</c>.</summary>
        public static string Current
        {
            get { return current; }
            // Normalizes, so " EN " stores "en" and "fr" stores "tc".
            set { current = Normalize(value); }
        }

        public static bool IsEn
        {
            get { return string.Equals(current, "en", StringComparison.OrdinalIgnoreCase); }
        }

        public static string Normalize(string v)
        {
            // Only a trimmed, case-insensitive "en" maps to "en"; null, empty and any other value
            // give "tc".
            if (!string.IsNullOrEmpty(v)
                && string.Equals(v.Trim(), "en", StringComparison.OrdinalIgnoreCase))
                return "en";
            return "tc";
        }

        /// <summary>Pick traditional Chinese or English copy.</summary>
        public static string T(string tc, string en)
        {
            return IsEn ? en : tc;
        }
    }

    public sealed class LangOverlayManifest
    {
        public string Version = "";
        public string RawSha256 = "";
        public readonly System.Collections.Generic.List<MFile> Files = new System.Collections.Generic.List<MFile>();
        public readonly System.Collections.Generic.Dictionary<string, MFile> ByPath =
            new System.Collections.Generic.Dictionary<string, MFile>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Throws FormatException when the root is not a JSON object; a missing or non-list "files"
        /// yields an empty manifest.
        /// </summary>
        public static LangOverlayManifest Parse(string json, string sha256)
        {
            var root = JsonMini.AsObj(JsonMini.Parse(json));
            if (root == null)
                throw new System.FormatException("manifest_en: not a json object");
            var m = new LangOverlayManifest();
            m.Version = JsonMini.Str(root, "version", "");
            // Stored trimmed and lowercased; nothing in this method compares it.
            m.RawSha256 = (sha256 ?? "").Trim().ToLowerInvariant();
            var arr = root.ContainsKey("files") ? JsonMini.AsList(root["files"]) : null;
            if (arr != null)
                for (int i = 0; i < arr.Count; i++)
                {
                    var o = JsonMini.AsObj(arr[i]);
                    if (o == null) continue;
                    MFile f = new MFile();
                    f.P = JsonMini.Str(o, "p", "").Replace('\\', '/').TrimStart('/');
                    f.S = JsonMini.Num(o, "s", 0);
                    f.H = JsonMini.Str(o, "h", "").Trim().ToLowerInvariant();
                    f.B = -1;
                    // Entries with an empty path or a hash that is not 32 characters long are
                    // dropped.
                    if (f.P.Length == 0 || f.H.Length != 32)
                        continue;
                    m.Files.Add(f);
                    // A repeated path keeps both entries in Files, but ByPath points to the last
                    // one.
                    m.ByPath[f.P] = f;
                }
            return m;
        }
    }
}
