/*
 * Runs the pre-launch gate that fills an IntegrityCheckResult. It requires a configured base URL
 * and a non-empty manifest, checks the launcher's own hash, deletes unlisted files that have
 * plugin-like extensions, and verifies and repairs every listed file before checking the result
 * again. VerifyAndRepairBeforeLaunch runs these steps in a fixed order. It returns at the first
 * fatal stage with ErrorMessage set and Ok still false. FindRogueFiles runs both before and after
 * the repairs, so an unlisted file present after repair also blocks launch. In English mode an
 * overlay manifest overrides root entries by path and adds its own files, and those paths are
 * restored through LangOverlayManager rather than the parallel downloader.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeVio
{
    /// <summary>
    /// Result of the pre-launch integrity gate: every launch verifies the
    /// manifest files, purges unauthorized script / plugin drops and
    /// self-verifies the launcher executable.
    /// </summary>
    public sealed class IntegrityCheckResult
    {
        /// <summary>
        /// Stays false unless every stage passes; ErrorMessage holds the reason otherwise.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Number of entries sent to verification: root entries minus Launcher.exe, manifest.json
        /// and announcement.json, plus overlay-only files.
        /// </summary>
        public int CheckedCount;
        /// <summary>
        /// Sum of overlay restores, cache restores and downloader successes; a file counted here
        /// can still land in FailedFiles after re-verification.
        /// </summary>
        public int RepairedCount;
        /// <summary>
        /// Counts only files that existed and were deleted.
        /// </summary>
        public int RogueRemovedCount;
        public string ErrorMessage = "";
        /// <summary>
        /// Entries are formatted as "relative/path (exception message)".
        /// </summary>
        public List<string> RogueRemaining = new List<string>();
        /// <summary>
        /// Filled by overlay restore failures, by the downloader, which receives this list
        /// directly, and by re-verification.
        /// </summary>
        public List<string> FailedFiles = new List<string>();
    }

    /// <summary>
    /// Holds no mutable state; every call works only from its arguments and the fixed lists.
    /// </summary>
    public static class IntegrityEngine
    {
        /// <summary>Root / subtree scanned for unauthorized drops.</summary>
        private static readonly string[] RogueScanRoots = new string[]
        {
            "", "system", "scripts", "effect"
        };

        /// <summary>
        /// Compared with EndsWith on lowercased relative paths, so "X.DLL" also matches; ".bin" is
        /// handled separately in HasRogueExtension.
        /// </summary>
        private static readonly string[] RogueExtensions = new string[]
        {
            ".lua", ".luac", ".asi", ".flt", ".mix", ".m3d",
            ".clef", ".dll", ".exe"
        };

        /// <summary>
        /// Critical subtrees and file types: system/, scripts/table/,
        /// scripts/lua/, effect/ and executable / script / table files.
        /// </summary>
        public static bool IsCriticalRelPath(string rel)
        {
            if (string.IsNullOrEmpty(rel))
                return false;
            // Normalizes separators, leading slashes and case: "\System\a.txt" becomes
            // "system/a.txt" and is critical by prefix.
            string r = rel.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
            // Self-exe handled by VerifySelfExecutable
            if (r == "launcher.exe")
                return false;
            if (r.StartsWith("system/", StringComparison.Ordinal))
                return true;
            if (r.StartsWith("scripts/table/", StringComparison.Ordinal))
                return true;
            if (r.StartsWith("scripts/lua/", StringComparison.Ordinal))
                return true;
            if (r.StartsWith("effect/", StringComparison.Ordinal))
                return true;
            // Outside the listed subtrees only the extension decides: "scripts/other/x.lua" is
            // critical, "scripts/other/x.txt" is not.
            if (r.EndsWith(".dll", StringComparison.Ordinal)
                || r.EndsWith(".exe", StringComparison.Ordinal)
                || r.EndsWith(".asi", StringComparison.Ordinal)
                || r.EndsWith(".bin", StringComparison.Ordinal)
                || r.EndsWith(".lua", StringComparison.Ordinal)
                || r.EndsWith(".luac", StringComparison.Ordinal))
                return true;
            return false;
        }

        /// <summary>
        /// Applies only to files directly in the install root, case-insensitively;
        /// "system/launcher.json" gets no exemption.
        /// </summary>
        private static readonly HashSet<string> AllowedUnmanifestedRootFiles
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "launcher.exe", "launcher.exe.old", "launcher_en.exe", "launcher_en.exe.old",
            "launcher_new.tmp", "launcher_selfupdate.cmd", "selfupdate.state.json",
            "launcher.json", "accounts.json", "launcher.log", "undo_locale.txt",
            "manifest.json", "calua_err.txt", "lua_err.txt"
        };

        /// <summary>
        /// Expects an already lowercased path. A ".bin" file counts only under scripts/table/, so a
        /// root "x.bin" is not flagged.
        /// </summary>
        private static bool HasRogueExtension(string relLower)
        {
            for (int i = 0; i < RogueExtensions.Length; i++)
            {
                if (relLower.EndsWith(RogueExtensions[i], StringComparison.Ordinal))
                    return true;
            }
            // Unknown scripts/table/*.bin also counts as rogue (not in manifest)
            if (relLower.StartsWith("scripts/table/", StringComparison.Ordinal)
                && relLower.EndsWith(".bin", StringComparison.Ordinal))
                return true;
            return false;
        }

        /// <summary>Enumerate unauthorized plugin files (not in the manifest nor the English overlay).</summary>
        public static List<string> FindRogueFiles(string targetDir, Manifest man, LangOverlayManifest enMan = null)
        {
            List<string> rogues = new List<string>();
            // A missing or empty directory yields an empty list, not an error.
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(Engine.Lp(targetDir)))
                return rogues;

            // Paths from both manifests use forward slashes with no leading slash and compare
            // case-insensitively, matching the form of rel built below.
            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (man != null && man.Files != null)
            {
                for (int i = 0; i < man.Files.Count; i++)
                    allowed.Add(man.Files[i].P.Replace('\\', '/').TrimStart('/'));
            }
            if (enMan != null && enMan.Files != null)
            {
                for (int i = 0; i < enMan.Files.Count; i++)
                    allowed.Add(enMan.Files[i].P.Replace('\\', '/').TrimStart('/'));
            }

            // Removing any trailing separator makes the "+1" below skip exactly one separator when
            // cutting the relative path.
            string basePath = Path.GetFullPath(targetDir).TrimEnd('\\', '/');

            for (int r = 0; r < RogueScanRoots.Length; r++)
            {
                string sub = RogueScanRoots[r];
                // The root is listed one level deep and the three subtrees recursively, so
                // "bin/x.dll" is never seen while "scripts/a/b/c.lua" is.
                string scanDir = sub.Length == 0 ? basePath : Path.Combine(basePath, sub);
                if (!Directory.Exists(Engine.Lp(scanDir)))
                    continue;
                SearchOption so = sub.Length == 0
                    ? SearchOption.TopDirectoryOnly
                    : SearchOption.AllDirectories;
                string[] files;
                try
                {
                    // A directory that cannot be listed is skipped silently and does not fail the
                    // scan.
                    files = Directory.GetFiles(Engine.Lp(scanDir), "*", so);
                }
                catch (Exception)
                {
                    continue;
                }
                for (int i = 0; i < files.Length; i++)
                {
                    string fullPath = files[i];
                    // If a returned path carries the "\\?\" prefix, it is stripped so the
                    // substring against basePath lines up.
                    if (fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
                        fullPath = fullPath.Substring(4);
                    // With basePath "C:\G" and "C:\G\system\a.dll", rel becomes "system/a.dll";
                    // paths not longer than the base fall back to the bare file name.
                    string rel = fullPath.Length > basePath.Length + 1
                        ? fullPath.Substring(basePath.Length + 1).Replace('\\', '/')
                        : Path.GetFileName(fullPath);
                    string relLower = rel.ToLowerInvariant();
                    // Paths under these directories are never reported.
                    if (relLower.StartsWith("log/", StringComparison.Ordinal)
                        || relLower.StartsWith("logfile/", StringComparison.Ordinal)
                        || relLower.StartsWith("user/", StringComparison.Ordinal)
                        || relLower.StartsWith(".partial/", StringComparison.Ordinal))
                        continue;
                    // The exemption list applies only to root-level names, which have no '/'.
                    if (rel.IndexOf('/') < 0 && AllowedUnmanifestedRootFiles.Contains(relLower))
                        continue;
                    if (!HasRogueExtension(relLower))
                        continue;
                    // The manifest lookup ignores case, so "System/A.dll" matches a listed
                    // "system/a.dll".
                    if (allowed.Contains(rel))
                        continue;
                    rogues.Add(rel);
                }
            }

            // Sorting keeps error messages and logs in a stable order.
            rogues.Sort(StringComparer.OrdinalIgnoreCase);
            return rogues;
        }

        /// <summary>
        /// Verify Launcher.exe matches the manifest entry of either the
        /// Traditional Chinese or the English launcher build.
        /// </summary>
        public static bool VerifySelfExecutable(string currentExePath, Manifest man,
            bool requireLauncherEntry, out string errMsg)
        {
            errMsg = "";
            // A null manifest always fails, whatever requireLauncherEntry says.
            if (man == null)
            {
                errMsg = "無法讀取官方 manifest.json";
                return false;
            }

            // The running build is chosen by file name, but the other build's entry is accepted
            // too, so either launcher binary passes when its hash matches.
            bool isEnExe = !string.IsNullOrEmpty(currentExePath)
                && Cfg.IsEnExeName(Path.GetFileName(currentExePath));
            LauncherEntry tcEntry = LauncherEntry.FromManifest(man, false);
            LauncherEntry enEntry = LauncherEntry.FromManifest(man, true);
            LauncherEntry myEntry = isEnExe ? enEntry : tcEntry;
            LauncherEntry alt = isEnExe ? tcEntry : enEntry;

            bool myHas = myEntry.Present && SelfUpdate.HashesPresent(myEntry);
            bool altHas = alt.Present && SelfUpdate.HashesPresent(alt);
            // With no hashes for either build, requireLauncherEntry alone decides; when it is
            // false, the executable is not hashed at all.
            if (!myHas && !altHas)
            {
                if (!requireLauncherEntry)
                    return true;
                errMsg = "官方 manifest 缺少啟動器 SHA256/MD5 校驗資訊，拒絕啟動遊戲。";
                return false;
            }

            if (string.IsNullOrEmpty(currentExePath) || !File.Exists(Engine.Lp(currentExePath)))
            {
                errMsg = "無法定位目前啟動器執行檔進行自我校驗。";
                return false;
            }

            // Both digests are computed once and compared against each entry that has hashes.
            string md5 = SelfUpdate.Md5Of(currentExePath);
            string sha = SelfUpdate.Sha256File(currentExePath);
            bool okMine = myHas && SelfUpdate.HashMatches(md5, sha, myEntry);
            bool okAlt = altHas && SelfUpdate.HashMatches(md5, sha, alt);
            if (!(okMine || okAlt))
            {
                errMsg = "啟動器本身未通過 SHA256/MD5 完整性校驗（疑似遭修改或版本過舊），請更新或重新下載官方啟動器！";
                return false;
            }
            return true;
        }

        /// <summary>Full pre-launch verify + rogue purge + repair.</summary>
        public static IntegrityCheckResult VerifyAndRepairBeforeLaunch(Engine engine,
            string currentExePath, bool requireLauncherEntry,
            Action<string> statusCallback)
        {
            IntegrityCheckResult result = new IntegrityCheckResult();
            // Without a base URL the gate refuses at once, before any file is touched.
            if (engine == null || engine.Cfg == null || string.IsNullOrEmpty(engine.Cfg.BaseUrl))
            {
                result.ErrorMessage = "未設定官方更新伺服器位址 (baseUrl)，離線禁止啟動遊戲。";
                return result;
            }

            Manifest man;
            try
            {
                if (statusCallback != null)
                    statusCallback("正在連線核對官方最新檔案清單 (manifest.json)…");
                // A load failure returns with the exception message appended to the error.
                man = engine.LoadManifest();
            }
            catch (Exception e)
            {
                result.ErrorMessage = "無法連線官方伺服器核對檔案完整性（離線禁止啟動遊戲）："
                    + e.Message;
                return result;
            }
            // An empty file list is refused, so an empty manifest cannot turn every local file
            // into an unlisted one.
            if (man == null || man.Files.Count == 0)
            {
                result.ErrorMessage = "伺服器回傳的 manifest.json 無效或為空，拒絕啟動遊戲。";
                return result;
            }

            string selfErr;
            // The self-check runs before any deletion or repair, so a failing launcher changes
            // nothing on disk.
            if (!VerifySelfExecutable(currentExePath, man, requireLauncherEntry, out selfErr))
            {
                result.ErrorMessage = selfErr;
                return result;
            }

            string target = engine.Cfg.InstallDir;
            string partialDir = Path.Combine(target, ".partial");
            // Creation errors are ignored here.
            try { Directory.CreateDirectory(Engine.Lp(partialDir)); }
            catch (Exception) { }

            // Normalize locale before hashing: Traditional runs must see
            // pristine TC files; English runs hash the official EN overlay.
            string lang = L10n.Normalize(engine.Cfg.Language);
            LangOverlayManifest enMan = null;
            // Normalize maps anything other than "en" to "tc", so an unset language takes the
            // Traditional path.
            if (lang == "en")
            {
                string enMsg;
                if (statusCallback != null)
                    statusCallback("Loading English language manifest...");
                // When the overlay manifest cannot be loaded, the gate stops with its message.
                enMan = LangOverlayManager.LoadTrustedEnManifest(engine, man, out enMsg);
                if (enMan == null)
                {
                    result.ErrorMessage = enMsg;
                    return result;
                }
                // The snapshot is taken before the purge and the repairs rewrite any files.
                LangOverlayManager.SnapshotTcFiles(target, man, enMan);
            }

            if (statusCallback != null)
                statusCallback(L10n.T("正在掃描異常腳本與未授權檔案…",
                                      "Scanning for unauthorized scripts and files..."));

            List<string> rogues = FindRogueFiles(target, man, enMan);
            for (int ri = 0; ri < rogues.Count; ri++)
            {
                string rel = rogues[ri];
                string full = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    // A rogue file that disappeared after the scan is neither counted nor reported
                    // as remaining.
                    if (File.Exists(Engine.Lp(full)))
                    {
                        // Clearing attributes drops read-only, so Delete does not fail on such
                        // files.
                        try { File.SetAttributes(Engine.Lp(full), FileAttributes.Normal); }
                        catch (Exception) { }
                        File.Delete(Engine.Lp(full));
                        result.RogueRemovedCount++;
                        if (engine.Log != null)
                            engine.Log.Say("INTEGRITY 移除未授權檔案: " + rel);
                    }
                }
                catch (Exception e)
                {
                    result.RogueRemaining.Add(rel + " (" + e.Message + ")");
                }
            }
            // Any file that could not be deleted stops the gate before verification.
            if (result.RogueRemaining.Count > 0)
            {
                result.ErrorMessage = L10n.T("偵測到異常未授權檔案且無法自動移除，拒絕啟動：",
                    "Unauthorized files detected and could not be removed: ")
                    + string.Join(", ", result.RogueRemaining.ToArray());
                return result;
            }

            // In EN mode, verify official overlay files inside EN manifest (not stale
            // Traditional hashes from the root manifest).
            if (statusCallback != null)
                statusCallback(L10n.T("正在多核心並行校驗全量檔案完整性 (", "Verifying client integrity (") + man.Files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + L10n.T(" 檔)…", " files)..."));

            // Check all files
            var checkFiles = new List<MFile>();
            // Maps each path that Verify may report back to the entry that was expected, root or
            // overlay.
            var expectedByPath = new Dictionary<string, MFile>(StringComparer.OrdinalIgnoreCase);
            var enOverlayPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < man.Files.Count; i++)
            {
                MFile f = man.Files[i];
                // Launcher.exe is covered by the self-check; the manifest and announcement are
                // skipped too, matched ignoring case.
                if (string.Equals(f.P, "Launcher.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.P, "manifest.json", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.P, "announcement.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                MFile expect = f;
                // When both manifests list "ui/a.txt", the overlay hash is expected and the path
                // is marked for overlay repair.
                if (enMan != null && enMan.ByPath.TryGetValue(f.P, out MFile enF))
                {
                    expect = enF;
                    enOverlayPaths.Add(f.P);
                }
                checkFiles.Add(expect);
                expectedByPath[expect.P] = expect;
            }
            if (enMan != null)
            {
                for (int i = 0; i < enMan.Files.Count; i++)
                {
                    MFile f = enMan.Files[i];
                    // Overlay-only files are added after the root pass; paths already present are
                    // skipped so none is checked twice.
                    if (expectedByPath.ContainsKey(f.P))
                        continue;
                    checkFiles.Add(f);
                    expectedByPath[f.P] = f;
                    enOverlayPaths.Add(f.P);
                }
            }

            result.CheckedCount = checkFiles.Count;
            Manifest checkMan = new Manifest();
            checkMan.Files = checkFiles;
            VerifyResult vr = engine.Verify(checkMan, true);
            List<MFile> badRepair = new List<MFile>();
            List<MFile> badOverlay = new List<MFile>();
            for (int i = 0; i < vr.BadFiles.Count; i++)
            {
                // Reported paths that are not in the expected map are ignored.
                if (expectedByPath.TryGetValue(vr.BadFiles[i], out MFile expect))
                {
                    if (enOverlayPaths.Contains(expect.P))
                        badOverlay.Add(expect);
                    else
                        badRepair.Add(expect);
                    if (engine.Log != null)
                        engine.Log.Say("INTEGRITY 異常檔案準備並發還原: " + expect.P);
                }
            }

            // Repair English overlay files
            if (badOverlay.Count > 0)
            {
                if (statusCallback != null)
                    statusCallback("Restoring " + badOverlay.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " English overlay files...");
                for (int i = 0; i < badOverlay.Count; i++)
                {
                    string failed;
                    // Overlay files are restored one at a time; a failed path is added once.
                    if (LangOverlayManager.EnsureSingleOverlayFile(engine, badOverlay[i], true, out failed))
                        result.RepairedCount++;
                    else if (!result.FailedFiles.Contains(failed))
                        result.FailedFiles.Add(failed);
                }
            }

            if (badRepair.Count > 0)
            {
                // Attempt offline cache restoration first for Traditional cache path,
                // then fallback to parallel network download for all failures.
                List<MFile> network = new List<MFile>();
                // In Traditional mode a cached copy is used when its hash matches, and only the
                // rest go to the network; English mode downloads all of them.
                if (lang == "tc")
                {
                    for (int i = 0; i < badRepair.Count; i++)
                    {
                        MFile f = badRepair[i];
                        string cachePath = Path.Combine(LangOverlayManager.TcCacheDir(target),
                            f.P.Replace('/', Path.DirectorySeparatorChar));
                        string failed;
                        if (LangOverlayManager.FileMatches(cachePath, f)
                            && LangOverlayManager.EnsureSingleOverlayFile(engine, f, false, out failed))
                        {
                            result.RepairedCount++;
                        }
                        else
                        {
                            network.Add(f);
                        }
                    }
                }
                else
                {
                    network.AddRange(badRepair);
                }

                if (network.Count > 0)
                {
                    if (statusCallback != null)
                        statusCallback(L10n.T("偵測到 ", "Restoring ") + network.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + L10n.T(" 個異常檔案，正在並發還原官方原版…", " files from official server..."));

                    // FailedFiles is passed directly, so the downloader records its own failures;
                    // the saved and elapsed outputs are not used here.
                    engine.DownloadFilesParallel(network,
                        L10n.T("完整性修復", "Integrity Repair"), false, true, 8,
                        out int repaired, out long saved, out long elapsed, result.FailedFiles);

                    result.RepairedCount += repaired;
                    if (engine.Log != null)
                        engine.Log.Say("INTEGRITY 並發修復完成: " + repaired.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + network.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // Re-verify the repaired subset
            List<MFile> repairedFiles = new List<MFile>();
            // Re-verification covers every file first found bad, whichever path restored it.
            repairedFiles.AddRange(badOverlay);
            repairedFiles.AddRange(badRepair);
            if (repairedFiles.Count > 0)
            {
                Manifest repairMan = new Manifest();
                repairMan.Files = repairedFiles;
                VerifyResult re = engine.Verify(repairMan);
                for (int i = 0; i < re.BadFiles.Count; i++)
                {
                    // Adds only paths not already listed.
                    if (!result.FailedFiles.Contains(re.BadFiles[i]))
                        result.FailedFiles.Add(re.BadFiles[i]);
                }
            }

            // One more rogue sweep after repairs
            List<string> rogues2 = FindRogueFiles(target, man, enMan);
            // This sweep deletes nothing; any hit at this point is fatal.
            if (rogues2.Count > 0)
            {
                result.ErrorMessage = "檔案清理後仍存在未授權檔案："
                    + string.Join(", ", rogues2.ToArray());
                return result;
            }

            // Unrestorable files block launch, and all of them are listed in the message.
            if (result.FailedFiles.Count > 0)
            {
                result.ErrorMessage = "除官方 VIP 內掛外嚴禁任何外掛腳本或改檔！下列檔案無法通過完整性校驗或還原："
                    + string.Join("; ", result.FailedFiles.ToArray());
                return result;
            }

            result.Ok = true;
            return result;
        }
    }
}
