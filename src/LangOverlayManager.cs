/*
 * Switches the installed game files between an English overlay and the Traditional Chinese copies
 * listed in the main manifest. ApplyLanguageOverlay loads the English overlay manifest through
 * LoadTrustedEnManifest, from the local cache or the network, checked against a pinned SHA-256. It
 * then snapshots the current Chinese files into lang_cache/tc and calls EnsureSingleOverlayFile
 * for each affected path. That call keeps a matching installed file, copies from the matching
 * cache, or downloads into the cache and installs from there. The lang_cache/en and lang_cache/tc
 * folders are the state shared between calls and between runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVio
{
    /// <summary>English client overlay from lang_en/ (manifest_en.json).</summary>
    public static class LangOverlayManager
    {
        /// <summary>
        /// Pin used only when the main manifest supplies no LangEnManifestSha256 of its own.
        /// </summary>
        public const string EmbeddedEnManifestSha256 =
            "5157a4d427995d1c10964b217b9044f5d4e3ced781d826a5c9165e6138efacb3";

        /// <summary>
        /// For an install directory of C:\Game this yields C:\Game\lang_cache\en; TcCacheDir below
        /// yields the sibling lang_cache\tc.
        /// </summary>
        public static string EnCacheDir(string installDir)
        {
            return Path.Combine(Path.Combine(installDir, "lang_cache"), "en");
        }

        public static string TcCacheDir(string installDir)
        {
            return Path.Combine(Path.Combine(installDir, "lang_cache"), "tc");
        }

        /// <summary>
        /// True only when the file exists, its length equals expected.S and the Engine.Md5File
        /// result equals expected.H ignoring case; a null entry, an empty path or any exception
        /// counts as no match, so callers treat the file as needing replacement.
        /// </summary>
        public static bool FileMatches(string path, MFile expected)
        {
            if (expected == null || string.IsNullOrEmpty(path)) return false;
            try
            {
                FileInfo fi = new FileInfo(Engine.Lp(path));
                // The cheap length check comes first, so files of the wrong size are never hashed.
                if (!fi.Exists || fi.Length != expected.S) return false;
                return string.Equals(Engine.Md5File(path), expected.H, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Picks the expected hash from the main manifest or the embedded pin, tries the cached
        /// manifest_en.json, then the network, and returns null with err set when neither yields a
        /// matching manifest.
        /// </summary>
        public static LangOverlayManifest LoadTrustedEnManifest(Engine engine, Manifest mainMan, out string err)
        {
            err = "";
            if (engine == null || engine.Cfg == null)
            {
                err = L10n.T("缺少啟動器設定", "Missing launcher configuration");
                return null;
            }

            string installDir = engine.Cfg.InstallDir ?? "";
            string expectedSha = "";
            string pinUrl = "";
            if (mainMan != null && !string.IsNullOrEmpty(mainMan.LangEnManifestSha256))
            {
                // Trimmed so stray whitespace in the main manifest cannot break the comparison;
                // the comparisons below ignore case anyway.
                expectedSha = mainMan.LangEnManifestSha256.Trim().ToLowerInvariant();
                pinUrl = mainMan.LangEnManifestUrl ?? "";
            }
            else
            {
                expectedSha = EmbeddedEnManifestSha256;
            }

            string localCached = Path.Combine(EnCacheDir(installDir), "manifest_en.json");
            // The cache is used only if its SHA-256 equals the current pin, so after the pin
            // changes a stale cached manifest is ignored and fetched again.
            if (File.Exists(Engine.Lp(localCached)))
            {
                try
                {
                    string hash = SelfUpdate.Sha256File(localCached);
                    if (string.Equals(hash, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        string json = File.ReadAllText(Engine.Lp(localCached), Encoding.UTF8);
                        return LangOverlayManifest.Parse(json, hash);
                    }
                }
                catch (Exception) { /* fall through to network */ }
            }

            string baseUrl = engine.Cfg.BaseUrl ?? "";
            if (!string.IsNullOrEmpty(baseUrl))
            {
                // An empty pin URL becomes BaseUrl plus lang_en/manifest_en.json, a relative one
                // such as lang_en/v2.json is resolved against BaseUrl, and an http or https URL is
                // used as given.
                string url = pinUrl;
                if (string.IsNullOrEmpty(url))
                    url = Engine.UrlFor(baseUrl, "lang_en/manifest_en.json");
                else if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                         !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    url = Engine.UrlFor(baseUrl, url);
                try
                {
                    string json = engine.GetText(url);
                    // The hash is taken over the UTF-8 bytes of the fetched text; the cache is
                    // written with a BOM-free UTF8Encoding, so the cached file holds exactly these
                    // bytes and passes the check on the next load.
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    string hash = Sha256Bytes(bytes);
                    if (!string.Equals(hash, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        err = L10n.T("英文語系清單 SHA256 校驗失敗", "English language pack manifest SHA256 mismatch");
                        return null;
                    }
                    try
                    {
                        // A failed cache write is ignored; the verified manifest is still
                        // returned, and the next run simply fetches it again.
                        Directory.CreateDirectory(Engine.Lp(EnCacheDir(installDir)));
                        File.WriteAllText(Engine.Lp(localCached), json, new UTF8Encoding(false));
                    }
                    catch (Exception) { }
                    return LangOverlayManifest.Parse(json, hash);
                }
                catch (Exception ex)
                {
                    // Network, hash and parse errors all end here as a null result with the
                    // exception message appended.
                    err = L10n.T("無法取得英文語系檔清單：", "Failed to fetch English language pack manifest: ") + ex.Message;
                    return null;
                }
            }

            // Reached only when no matching cache exists and BaseUrl is empty, so no fetch could
            // be attempted.
            err = L10n.T("找不到已驗證的英文語系清單 (manifest_en.json)", "Verified English language manifest (manifest_en.json) not found");
            return null;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters for the 32-byte digest, the same form as the
        /// lowercased pin.
        /// </summary>
        private static string Sha256Bytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(64);
                for (int i = 0; i < h.Length; i++)
                    sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Cache current TC copies of overlaid files listed in the main manifest.</summary>
        public static void SnapshotTcFiles(string installDir, Manifest mainMan, LangOverlayManifest enMan)
        {
            // Caches only paths present in both manifests, and only while the installed copy still
            // matches the main manifest entry; copy failures are ignored, which leaves a later
            // restore to download that file instead.
            if (string.IsNullOrEmpty(installDir) || mainMan == null || enMan == null) return;
            string tcDir = TcCacheDir(installDir);
            for (int i = 0; i < mainMan.Files.Count; i++)
            {
                MFile mf = mainMan.Files[i];
                if (!enMan.ByPath.ContainsKey(mf.P)) continue;
                string installPath = Path.Combine(installDir, mf.P.Replace('/', Path.DirectorySeparatorChar));
                string cachePath = Path.Combine(tcDir, mf.P.Replace('/', Path.DirectorySeparatorChar));
                if (!FileMatches(installPath, mf)) continue;
                if (FileMatches(cachePath, mf)) continue;
                try
                {
                    Directory.CreateDirectory(Engine.Lp(Path.GetDirectoryName(cachePath)));
                    File.Copy(Engine.Lp(installPath), Engine.Lp(cachePath), true);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Tries three sources in order: the installed file itself, the cache for the chosen
        /// language, then a download; toEnglish selects both the cache folder and the URL prefix.
        /// </summary>
        public static bool EnsureSingleOverlayFile(Engine engine, MFile ef, bool toEnglish, out string err)
        {
            err = "";
            string installDir = engine.Cfg.InstallDir;
            string installPath = Path.Combine(installDir, ef.P.Replace('/', Path.DirectorySeparatorChar));
            // Already correct: no copy and no network use.
            if (FileMatches(installPath, ef)) return true;

            string cacheDir = toEnglish ? EnCacheDir(installDir) : TcCacheDir(installDir);
            string cachePath = Path.Combine(cacheDir, ef.P.Replace('/', Path.DirectorySeparatorChar));

            if (FileMatches(cachePath, ef))
            {
                try
                {
                    Directory.CreateDirectory(Engine.Lp(Path.GetDirectoryName(installPath)));
                    // The cached copy goes through a .lang.tmp sibling and Engine.AtomicPut rather
                    // than straight onto the installed file, and the cache copy stays in place for
                    // later switches.
                    string tmp = installPath + ".lang.tmp";
                    File.Copy(Engine.Lp(cachePath), Engine.Lp(tmp), true);
                    Engine.AtomicPut(tmp, installPath);
                    return true;
                }
                catch (Exception ex) { err = ef.P + " (" + ex.Message + ")"; return false; }
            }

            string baseUrl = engine.Cfg.BaseUrl ?? "";
            if (string.IsNullOrEmpty(baseUrl))
            {
                err = ef.P + " (" + L10n.T("缺少快取且無網路來源", "missing local cache and offline") + ")";
                return false;
            }

            // English files come from lang_en/ under BaseUrl, Chinese ones from the root, so
            // data/ui.pak maps to lang_en/data/ui.pak or data/ui.pak.
            string url = Engine.UrlFor(baseUrl, toEnglish ? "lang_en/" + ef.P : ef.P);
            try
            {
                Directory.CreateDirectory(Engine.Lp(Path.GetDirectoryName(cachePath)));
                string tmp = cachePath + ".dl.tmp";
                // Downloads into the cache first and installs from there, so the next switch in
                // either direction can run offline.
                engine.Fetch(url, tmp, ef.S, ef.H, false, null);
                Engine.AtomicPut(tmp, cachePath);
                Directory.CreateDirectory(Engine.Lp(Path.GetDirectoryName(installPath)));
                string tmp2 = installPath + ".lang.tmp";
                File.Copy(Engine.Lp(cachePath), Engine.Lp(tmp2), true);
                Engine.AtomicPut(tmp2, installPath);
                return true;
            }
            catch (Exception ex) { err = ef.P + " (" + ex.Message + ")"; return false; }
        }

        /// <summary>
        /// Any target other than normalized "en" restores Chinese; it stops at the first failing
        /// file, leaving earlier files already switched.
        /// </summary>
        public static bool ApplyLanguageOverlay(Engine engine, string targetLang, Manifest mainMan,
            Action<string> statusCb, out string err)
        {
            err = "";
            string target = L10n.Normalize(targetLang);
            string installDir = engine.Cfg.InstallDir ?? "";
            if (!Directory.Exists(Engine.Lp(installDir)))
            {
                err = L10n.T("遊戲目錄尚未建立", "Game directory not installed yet");
                return false;
            }

            string loadErr;
            LangOverlayManifest enMan = LoadTrustedEnManifest(engine, mainMan, out loadErr);
            if (enMan == null) { err = loadErr; return false; }

            // Runs before any English file is written, so Chinese copies are cached while they
            // still match the main manifest; without a main manifest nothing is cached.
            if (mainMan != null) SnapshotTcFiles(installDir, mainMan, enMan);

            if (target == "en")
            {
                if (statusCb != null) statusCb("Switching game files to English...");
                int applied = 0;
                for (int i = 0; i < enMan.Files.Count; i++)
                {
                    MFile ef = enMan.Files[i];
                    string oneErr;
                    if (!EnsureSingleOverlayFile(engine, ef, true, out oneErr))
                    { err = "EN overlay apply failed: " + oneErr; return false; }
                    applied++;
                }
                if (engine.Log != null)
                    engine.Log.Say("LANG 已切換為英文語系 (" + applied.ToString(CultureInfo.InvariantCulture) + " 檔)");
                return true;
            }

            // Chinese restore needs the main manifest for each file's expected length and hash.
            if (mainMan == null || mainMan.Files == null)
            {
                err = "缺少繁中官方 manifest.json，無法還原繁體中文檔案";
                return false;
            }

            if (statusCb != null) statusCb("正在切換回繁體中文語系檔…");
            int restored = 0;
            for (int i = 0; i < mainMan.Files.Count; i++)
            {
                MFile mf = mainMan.Files[i];
                // Only paths that the English overlay replaces are restored; all other files are
                // left as they are.
                if (!enMan.ByPath.ContainsKey(mf.P)) continue;
                string oneErr;
                if (!EnsureSingleOverlayFile(engine, mf, false, out oneErr))
                { err = "TC restore failed: " + oneErr; return false; }
                restored++;
            }
            if (engine.Log != null)
                engine.Log.Say("LANG 已切換為繁體中文語系 (" + restored.ToString(CultureInfo.InvariantCulture) + " 檔)");
            return true;
        }
    }
}
