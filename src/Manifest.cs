using System;
using System.Collections.Generic;

namespace IxdeVio
{
    /// <summary>File entry from JSON manifest.</summary>
    public sealed class MFile
    {
        public string P;
        public long S;
        public string H;
        public int B;
    }

    /// <summary>Archive part.</summary>
    public sealed class MPart
    {
        public int I;
        public string Name;
        /// <summary>-1 if unknown.</summary>
        public long Size;
        public string Md5;
    }

    /// <summary>Remote manifest for patch server.</summary>
    public sealed class Manifest
    {
        public string Version = "";
        public string BaseUrl = "";
        public List<MFile> Files = new List<MFile>();
        public List<MPart> Parts = new List<MPart>();
        public List<string> Delete = new List<string>();
        public List<string> Dirs = new List<string>();
        /// <summary>Launcher self-update (optional).</summary>
        public string LauncherPath = "";
        public string LauncherFile = "";
        public string LauncherVersion = "";
        public string LauncherMd5 = "";
        public string LauncherSha256 = "";
        public string LauncherUrl = "";
        public long LauncherSize = -1;
        /// <summary>EN launcher self-update entry (optional, separate file).</summary>
        public string LauncherEnPath = "";
        public string LauncherEnFile = "";
        public string LauncherEnVersion = "";
        public string LauncherEnMd5 = "";
        public string LauncherEnSha256 = "";
        public string LauncherEnUrl = "";
        public long LauncherEnSize = -1;
        /// <summary>English language pack overlay (optional).</summary>
        public string LangEnManifestUrl = "";
        public string LangEnManifestSha256 = "";
        /// <summary>
        /// Read as-is from the totalSize and fileCount keys rather than computed from Files, so
        /// they can disagree with Files.Count or with the sum of S.
        /// </summary>
        public long TotalSize;
        public int FileCount;
        /// <summary>True when a launcher self-update entry is present.</summary>
        public bool HasLauncher;
        public bool HasLauncherEn;

        public static Manifest Parse(string json)
        {
            var o = JsonMini.AsObj(JsonMini.Parse(json));
            // Rejecting here means callers never receive a Manifest whose root was not an object.
            if (o == null) throw new FormatException("manifest: not a json object");
            Manifest m = new Manifest();
            m.Version = JsonMini.Str(o, "version", "");
            m.BaseUrl = JsonMini.Str(o, "baseUrl", "");
            m.TotalSize = JsonMini.Num(o, "totalSize", 0);
            m.FileCount = JsonMini.Int(o, "fileCount", 0);
            // A missing key leaves the list empty, and elements that are not objects are skipped
            // instead of aborting the parse.
            List<object> farr = o.ContainsKey("files") ? JsonMini.AsList(o["files"]) : null;
            if (farr != null)
            {
                foreach (object o0 in farr)
                {
                    Dictionary<string, object> en = JsonMini.AsObj(o0);
                    if (en == null) continue;
                    MFile f = new MFile();
                    f.P = JsonMini.Str(en, "p", "");
                    f.S = JsonMini.Num(en, "s", 0);
                    f.H = JsonMini.Str(en, "h", "");
                    f.B = JsonMini.Int(en, "b", -1);
                    // Entries with an empty P are dropped, so every kept MFile has a non-empty P.
                    // Duplicates are kept as they appear.
                    if (f.P.Length > 0) m.Files.Add(f);
                }
            }
            List<object> parr = o.ContainsKey("parts") ? JsonMini.AsList(o["parts"]) : null;
            if (parr != null)
            {
                foreach (object o0 in parr)
                {
                    Dictionary<string, object> en = JsonMini.AsObj(o0);
                    if (en == null) continue;
                    MPart pt = new MPart();
                    pt.I = JsonMini.Int(en, "i", 0);
                    pt.Name = JsonMini.Str(en, "name", "");
                    // -1 is passed as the fallback, which is the value MPart.Size documents as
                    // unknown.
                    pt.Size = JsonMini.Num(en, "size", -1);
                    pt.Md5 = JsonMini.Str(en, "md5", "");
                    if (pt.Name.Length > 0) m.Parts.Add(pt);
                }
            }
            List<object> darr = o.ContainsKey("delete") ? JsonMini.AsList(o["delete"]) : null;
            if (darr != null)
                foreach (object o0 in darr) if (o0 is string) m.Delete.Add((string)o0);
            List<object> dra = o.ContainsKey("dirs") ? JsonMini.AsList(o["dirs"]) : null;
            if (dra != null)
                foreach (object o0 in dra) if (o0 is string) m.Dirs.Add((string)o0);

            object launch = null;
            if (o.ContainsKey("launcher")) launch = o["launcher"];
            Dictionary<string, object> lel = JsonMini.AsObj(launch);
            if (lel != null)
            {
                m.LauncherPath = Flex(lel, "p");
                m.LauncherFile = Flex(lel, "file");
                // file falls back to p, so a manifest giving only p still yields a non-empty
                // LauncherFile. This must run before HasLauncher is computed.
                if (m.LauncherFile.Length == 0) m.LauncherFile = m.LauncherPath;
                m.LauncherVersion = Flex(lel, "version");
                m.LauncherMd5 = Flex(lel, "md5");
                // md5 wins, and h is consulted only when md5 is absent or empty. For example, an
                // object with only h set to x gives LauncherMd5 = x.
                if (m.LauncherMd5.Length == 0) m.LauncherMd5 = Flex(lel, "h");
                m.LauncherSha256 = Flex(lel, "sha256");
                m.LauncherUrl = Flex(lel, "url");
                // Size is read numerically with -1 as the fallback, unlike the other launcher
                // fields, which go through Flex.
                m.LauncherSize = JsonMini.Num(lel, "s", -1);
                // Any one of file, path, url or version being non-empty marks the entry present;
                // hashes and size alone do not. An object holding only sha256 leaves HasLauncher
                // false.
                m.HasLauncher = m.LauncherFile.Length > 0 || m.LauncherPath.Length > 0 || m.LauncherUrl.Length > 0 || m.LauncherVersion.Length > 0;
            }

            object launchEn = null;
            if (o.ContainsKey("launcherEn")) launchEn = o["launcherEn"];
            Dictionary<string, object> lenObj = JsonMini.AsObj(launchEn);
            if (lenObj != null)
            {
                m.LauncherEnPath = Flex(lenObj, "p");
                m.LauncherEnFile = Flex(lenObj, "file");
                if (m.LauncherEnFile.Length == 0) m.LauncherEnFile = m.LauncherEnPath;
                m.LauncherEnVersion = Flex(lenObj, "version");
                m.LauncherEnMd5 = Flex(lenObj, "md5");
                if (m.LauncherEnMd5.Length == 0) m.LauncherEnMd5 = Flex(lenObj, "h");
                m.LauncherEnSha256 = Flex(lenObj, "sha256");
                m.LauncherEnUrl = Flex(lenObj, "url");
                m.LauncherEnSize = JsonMini.Num(lenObj, "s", -1);
                // Same rules as the main launcher block, applied to launcherEn on its own, so
                // either entry can be present without the other.
                m.HasLauncherEn = m.LauncherEnFile.Length > 0 || m.LauncherEnPath.Length > 0 || m.LauncherEnUrl.Length > 0 || m.LauncherEnVersion.Length > 0;
            }

            // Only the en key under langPacks is read. manifestUrl and manifestSha256 take
            // priority, with url and sha256 as fallbacks.
            if (o.ContainsKey("langPacks"))
            {
                var lp = JsonMini.AsObj(o["langPacks"]);
                var en = lp != null && lp.ContainsKey("en") ? JsonMini.AsObj(lp["en"]) : null;
                if (en != null)
                {
                    m.LangEnManifestUrl = Flex(en, "manifestUrl");
                    if (m.LangEnManifestUrl.Length == 0) m.LangEnManifestUrl = Flex(en, "url");
                    m.LangEnManifestSha256 = Flex(en, "manifestSha256");
                    if (m.LangEnManifestSha256.Length == 0) m.LangEnManifestSha256 = Flex(en, "sha256");
                }
            }
            m.Parts.Sort(delegate(MPart a, MPart b) { return a.I.CompareTo(b.I); });
            // Ordinal comparison orders by character code, independent of culture, so B sorts
            // before a.
            m.Files.Sort(delegate(MFile a, MFile b) { return string.CompareOrdinal(a.P, b.P); });
            return m;
        }

        /// <summary>Tolerant JSON field read: accepts string, number or bool values.</summary>
        static string Flex(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key or a null value gives an empty string. Strings pass through unchanged,
            // and objects or arrays also give an empty string.
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            if (v is string) return (string)v;
            if (v is double)
            {
                double dv = (double)v;
                // Whole numbers below 1e15 in magnitude print without a fraction, which keeps the
                // long cast in range: 42.0 becomes 42. Others use round-trip format, so 1.5 stays
                // 1.5 and 1e20 becomes 1E+20.
                if (dv == Math.Floor(dv) && Math.Abs(dv) < 1e15)
                    return ((long)dv).ToString(System.Globalization.CultureInfo.InvariantCulture);
                return dv.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (v is bool) return (bool)v ? "true" : "false";
            return "";
        }
    }
}
