/*
 * Decides once per run whether the running launcher exe should be replaced by the build a manifest
 * describes and, if so, downloads, verifies and swaps it. Run drives the process. It reads the
 * manifest entry through LauncherEntry.FromManifest, hashes its own exe and asks the pure Decide
 * method for a SelfUpdateAction. It then cleans up, gives up, or stages Launcher_new.tmp through
 * DownloadVerified and starts a worker copy of the same exe with StartWorker. WorkerMain waits for
 * the parent PID to exit, swaps the staged file in through ApplyStaged and relaunches with
 * --selfupdate-applied or --selfupdate-failed. A SelfUpdateStamp JSON file beside the exe persists
 * across runs and counts attempts per target, so a swap that never produces the expected hash
 * stops after MaxApplyPerTarget tries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace IxdeVio
{
    /// <summary>Launcher entry taken from a manifest.</summary>
    public sealed class LauncherEntry
    {
        /// <summary>
        /// Set only when the manifest carries the entry for the wanted language; Decide maps false
        /// to SkipNoEntry.
        /// </summary>
        public bool Present;
        public string File = "";       // relative 'file' (path-like), e.g. "Launcher.exe"
        public string RelPath = "";    // legacy fileList path, e.g. "Launcher/Launcher_EN.exe"
        /// <summary>
        /// Required by Decide; an empty version makes the entry SkipLegacy even when hashes are
        /// present.
        /// </summary>
        public string Version = "";
        /// <summary>
        /// Stored trimmed and lower-cased by FromManifest. An empty string means that hash is not
        /// checked, but at least one of Md5 and Sha256 must be non-empty for any update to go
        /// ahead.
        /// </summary>
        public string Md5 = "";
        public string Sha256 = "";
        /// <summary>
        /// Optional explicit download URL; when empty, ResolveUrl builds one from the base URL and
        /// File or RelPath.
        /// </summary>
        public string Url = "";
        /// <summary>
        /// Expected byte length; a negative value skips the size check in VerifyFile. The value is
        /// also handed to the fetcher.
        /// </summary>
        public long Size = -1;

        public static LauncherEntry FromManifest(Manifest m)
        {
            // The one-argument form always reads the Chinese launcher fields.
            return FromManifest(m, false);
        }

        /// <summary>
        /// Pull the launcher entry from a manifest. Chinese build reads m.launcher;
        /// English build prefers m.launcherEn and PRESERVES its own launcher when that
        /// entry is absent (returns Present=false rather than falling back to the
        /// Chinese launcher, which would be a cross-language bug).
        /// </summary>
        public static LauncherEntry FromManifest(Manifest m, bool wantEn)
        {
            // A fresh entry has Present=false, so every early return below yields an entry that
            // Decide maps to SkipNoEntry.
            LauncherEntry e = new LauncherEntry();
            if (m == null) return e;
            if (wantEn)
            {
                if (!m.HasLauncherEn) return e;   // English: absent -> preserve current EN exe
                e.Present = true;
                string enRel = m.LauncherEnPath == null ? "" : m.LauncherEnPath;
                string enFile = m.LauncherEnFile == null ? "" : m.LauncherEnFile;
                // The explicit file name wins, otherwise the legacy relative path is used; for the
                // English entry a final default of Launcher_EN.exe applies when both are empty.
                e.File = enFile.Length > 0 ? enFile : enRel;
                e.RelPath = enRel;
                if (e.File.Length == 0) e.File = "Launcher_EN.exe";
                e.Version = m.LauncherEnVersion == null ? "" : m.LauncherEnVersion;
                // Hashes are trimmed and lower-cased so they line up with the lower-case hex from
                // Sha256File, and the later comparisons also ignore case.
                e.Md5 = m.LauncherEnMd5 == null ? "" : m.LauncherEnMd5.Trim().ToLowerInvariant();
                e.Sha256 = m.LauncherEnSha256 == null ? "" : m.LauncherEnSha256.Trim().ToLowerInvariant();
                e.Url = m.LauncherEnUrl == null ? "" : m.LauncherEnUrl.Trim();
                e.Size = m.LauncherEnSize;
                return e;
            }
            if (!m.HasLauncher) return e;
            e.Present = true;
            string rel = m.LauncherPath == null ? "" : m.LauncherPath;
            string file = m.LauncherFile == null ? "" : m.LauncherFile;
            // Unlike the English branch, no default name is filled in here; an empty File later
            // falls back to Launcher.exe in ResolveUrl.
            e.File = file.Length > 0 ? file : rel;
            e.RelPath = rel;
            e.Version = m.LauncherVersion == null ? "" : m.LauncherVersion;
            e.Md5 = m.LauncherMd5 == null ? "" : m.LauncherMd5.Trim().ToLowerInvariant();
            e.Sha256 = m.LauncherSha256 == null ? "" : m.LauncherSha256.Trim().ToLowerInvariant();
            e.Url = m.LauncherUrl == null ? "" : m.LauncherUrl.Trim();
            e.Size = m.LauncherSize;
            return e;
        }
    }

    /// <summary>Persisted breadcrumb written next to the launcher.</summary>
    public sealed class SelfUpdateStamp
    {
        /// <summary>
        /// Together with TargetMd5 and TargetSha256 this identifies the build the last attempt
        /// aimed at; SameTarget compares all three to decide whether ApplyCount still applies.
        /// </summary>
        public string TargetVersion = "";
        public string TargetMd5 = "";
        public string TargetSha256 = "";
        /// <summary>
        /// Incremented by Run just before each hand-off to the worker, reset to 0 when the hash
        /// matches, and decremented again when the UAC prompt is cancelled.
        /// </summary>
        public int ApplyCount = 0;
        public string Phase = "";        // applying | gaveup | ok | need_elevation
        public string ReplacedName = ""; // launcher file targeted on the previous swap (self-heal)

        public static SelfUpdateStamp Load(string path)
        {
            // Any failure yields a default stamp: a missing file, JSON that is not an object, or a
            // read or parse exception. A damaged file therefore just restarts the attempt count at
            // zero.
            SelfUpdateStamp s = new SelfUpdateStamp();
            try
            {
                if (!System.IO.File.Exists(path)) return s;
                string text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                Dictionary<string, object> obj = JsonMini.AsObj(JsonMini.Parse(text));
                if (obj == null) return s;
                s.TargetVersion = JsonMini.Str(obj, "targetVersion", "");
                s.TargetMd5 = JsonMini.Str(obj, "targetMd5", "");
                s.TargetSha256 = JsonMini.Str(obj, "targetSha256", "");
                s.ApplyCount = JsonMini.Int(obj, "applyCount", 0);
                s.Phase = JsonMini.Str(obj, "phase", "");
                s.ReplacedName = JsonMini.Str(obj, "replacedName", "");
            }
            catch (Exception) { /* corrupt -> fresh */ }
            return s;
        }

        public void Save(string path)
        {
            // Writes UTF-8 without a BOM and adds updatedAt in UTC, which Load does not read back.
            // Exceptions propagate, and Run wraps every Save in a try.
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["targetVersion"] = TargetVersion;
            o["targetMd5"] = TargetMd5;
            o["targetSha256"] = TargetSha256;
            o["applyCount"] = ApplyCount;
            o["phase"] = Phase;
            o["replacedName"] = ReplacedName;
            o["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            System.IO.File.WriteAllText(path, JsonMini.Write(o), new System.Text.UTF8Encoding(false));
        }
    }

    /// <summary>Outcome of the once-per-run self-update evaluation.</summary>
    public sealed class SelfUpdatePlan
    {
        /// <summary>
        /// Chosen by Decide. Reason is human-readable text that Run logs and, for the two skip
        /// actions, returns as the message.
        /// </summary>
        public SelfUpdateAction Action;
        public string Reason = "";
    }

    /// <summary>Launcher self-update logic.</summary>
    public static class SelfUpdate
    {
        /// <summary>Compile-time build identity.</summary>
        public const string BuildId = "w906b";
        /// <summary>
        /// Default name used when no running or target name is known, and the name whose .old
        /// backup CleanupOld always removes.
        /// </summary>
        public const string CanonicalExe = "Launcher.exe";
        /// <summary>
        /// Staging name for the downloaded build, placed in the launcher folder or, when that
        /// folder is not writable, in a temp subfolder.
        /// </summary>
        public const string TmpName = "Launcher_new.tmp";
        public const string UpdaterCmdName = "launcher_selfupdate.cmd"; // written with the system ANSI code page
        public const string StampName = "selfupdate.state.json";
        /// <summary>
        /// Added to the command line of the exe started after a successful swap, both by the
        /// updater script and by WorkerMain.
        /// </summary>
        public const string AppliedArg = "--selfupdate-applied";
        /// <summary>
        /// Added when the swap failed and a launcher is restarted anyway.
        /// </summary>
        public const string FailedArg = "--selfupdate-failed";
        /// <summary>
        /// First argument StartWorker gives the spawned copy of the exe; WorkerMain reads the
        /// remaining arguments by position.
        /// </summary>
        public const string WorkerArg = "--selfupdate-worker";
        /// <summary>
        /// Number of download-and-verify attempts in DownloadVerified.
        /// </summary>
        public const int DownloadRetries = 3;
        /// <summary>
        /// With 2, the first two runs that see a mismatched target both apply it, and the third run
        /// that still sees the same target gets GiveUpLoop.
        /// </summary>
        public const int MaxApplyPerTarget = 2;

        public static string CurrentExePath()
        {
            try
            {
                // Uses the location of the executing assembly; an empty or unreadable location
                // returns an empty string, which Run treats as skipped.
                Assembly a = Assembly.GetExecutingAssembly();
                string loc = a.Location;
                if (loc != null && loc.Length > 0) return loc;
            }
            catch (Exception) { }
            return "";
        }

        public static bool ArgPresent(string[] args, string flag)
        {
            if (args == null || flag == null) return false;
            // Exact whole-argument match ignoring case, so --SELFUPDATE-APPLIED counts but
            // --selfupdate-applied=1 does not.
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool HashesPresent(LauncherEntry e)
        {
            if (e == null) return false;
            // True when at least one of the two hashes is non-empty; null counts as empty.
            return (e.Md5 != null && e.Md5.Length > 0) || (e.Sha256 != null && e.Sha256.Length > 0);
        }

        public static bool HashMatches(string currentMd5, string currentSha, LauncherEntry remote)
        {
            // Every hash the remote entry provides must match, and a hash it omits is ignored. An
            // entry with only Md5 matches on Md5 alone, and an empty currentMd5 from a failed hash
            // never matches a provided Md5.
            if (remote == null || !HashesPresent(remote)) return false;
            if (remote.Md5 != null && remote.Md5.Length > 0)
            {
                if (currentMd5 == null || !string.Equals(currentMd5, remote.Md5, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            if (remote.Sha256 != null && remote.Sha256.Length > 0)
            {
                if (currentSha == null || !string.Equals(currentSha, remote.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        public static bool SameTarget(SelfUpdateStamp stamp, LauncherEntry remote)
        {
            if (stamp == null || remote == null) return false;
            // Version is compared exactly and the hashes ignoring case, with null equal to empty.
            // A stamp for the same version but different hashes is therefore a different target,
            // and its ApplyCount does not carry over.
            return string.Equals(stamp.TargetVersion ?? "", remote.Version ?? "", StringComparison.Ordinal)
                && string.Equals(stamp.TargetMd5 ?? "", remote.Md5 ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(stamp.TargetSha256 ?? "", remote.Sha256 ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Pure decision, correctness checks first.</summary>
        public static SelfUpdatePlan Decide(
            string currentMd5,
            string currentSha,
            LauncherEntry remote,
            SelfUpdateStamp stamp,
            bool justApplied)
        {
            // Checks run in a fixed order and the first hit wins: missing entry, missing version,
            // missing hashes, matching hash, the anti-loop rules, and only then DownloadAndApply.
            // It reads nothing but its arguments.
            SelfUpdatePlan plan = new SelfUpdatePlan();

            if (remote == null || !remote.Present)
            {
                plan.Action = SelfUpdateAction.SkipNoEntry;
                plan.Reason = "manifest 沒有 launcher 條目";
                return plan;
            }

            // Reject incomplete metadata rather than swap to an unknown version.
            if (remote.Version == null || remote.Version.Length == 0)
            {
                plan.Action = SelfUpdateAction.SkipLegacy;
                plan.Reason = "launcher 條目沒有 version（舊格式），跳過以免覆蓋成舊檔";
                return plan;
            }

            // An entry with a version but no hash is refused rather than skipped, and Run reports
            // it as failed.
            if (!HashesPresent(remote))
            {
                plan.Action = SelfUpdateAction.RefuseNoHash;
                plan.Reason = "launcher 條目沒有 md5/sha256，拒絕更新";
                return plan;
            }

            // Already the target exe for this version and hash matches -> uptodate
            if (HashMatches(currentMd5, currentSha, remote))
            {
                plan.Action = SelfUpdateAction.UpToDate;
                plan.Reason = "hash 相符 version=" + remote.Version;
                return plan;
            }

            // The anti-loop rules below only count attempts aimed at this exact version-and-hash
            // pair. A new manifest target starts clean even when the stamp says gaveup.
            bool sameTarget = SameTarget(stamp, remote);
            if (sameTarget)
            {
                // Being relaunched after a swap while the hash still differs means the swap
                // produced the wrong file, so retrying this target would restart endlessly.
                if (justApplied)
                {
                    plan.Action = SelfUpdateAction.GiveUpLoop;
                    plan.Reason = "同一版本換檔後 hash 仍不符，停止以免無限重啟";
                    return plan;
                }
            }

            // Anti-loop counter (only for the same target)
            if (sameTarget && stamp != null && stamp.Phase == "gaveup")
            {
                plan.Action = SelfUpdateAction.GiveUpLoop;
                plan.Reason = "同一版本先前已放棄";
                return plan;
            }
            // With ApplyCount 2 for this target and MaxApplyPerTarget 2 this gives GiveUpLoop;
            // ApplyCount 1 falls through to another download.
            if (sameTarget && stamp != null && stamp.ApplyCount >= MaxApplyPerTarget)
            {
                plan.Action = SelfUpdateAction.GiveUpLoop;
                plan.Reason = "同一版本已嘗試 " + stamp.ApplyCount.ToString(CultureInfo.InvariantCulture) + " 次，停止";
                return plan;
            }

            // Reached when the hash differs and either the stamp names another target or this
            // target still has attempts left.
            plan.Action = SelfUpdateAction.DownloadAndApply;
            plan.Reason = "hash 不符，準備下載 version=" + remote.Version;
            return plan;
        }

        public static string Sha256File(string path)
        {
            // Streams the file in 1 MiB blocks rather than loading it whole, and opens it with
            // ReadWrite sharing so other handles open for writing do not block the read. It
            // returns 64 lower-case hex characters.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(IxdeVio.Engine.Lp(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buf = new byte[1048576];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                // The empty final block completes the hash; sha.Hash is only available after
                // TransformFinalBlock.
                sha.TransformFinalBlock(buf, 0, 0);
                byte[] hash = sha.Hash;
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static string Md5Of(string path)
        {
            // reuse Engine.Md5File semantics
            return IxdeVio.Engine.Md5File(path);
        }

        /// <summary>Verify file against entry md5/sha256/size.</summary>
        public static bool VerifyFile(string path, LauncherEntry remote, out string why)
        {
            // Checks from cheapest to costliest: existence, size, MD5, then SHA-256. It stops at
            // the first mismatch and puts a short reason in why for logging. With no hash at all
            // it fails, so a file never verifies on size alone.
            why = "";
            if (remote == null || !HashesPresent(remote)) { why = "no hash"; return false; }
            if (!System.IO.File.Exists(path)) { why = "missing"; return false; }
            long len = new FileInfo(path).Length;
            // A negative Size means unknown and skips this check.
            if (remote.Size >= 0 && len != remote.Size) { why = "size " + len + " != " + remote.Size; return false; }
            if (remote.Md5 != null && remote.Md5.Length > 0)
            {
                string m = Md5Of(path);
                if (!string.Equals(m, remote.Md5, StringComparison.OrdinalIgnoreCase))
                { why = "md5 " + m + " != " + remote.Md5; return false; }
            }
            if (remote.Sha256 != null && remote.Sha256.Length > 0)
            {
                string s = Sha256File(path);
                if (!string.Equals(s, remote.Sha256, StringComparison.OrdinalIgnoreCase))
                { why = "sha256 " + s + " != " + remote.Sha256; return false; }
            }
            return true;
        }

        public static string ResolveUrl(string baseUrl, LauncherEntry e)
        {
            // An explicit URL wins. Otherwise the name comes from File, then RelPath, with
            // backslashes turned into slashes and Launcher.exe as the last fallback;
            // Launcher\Launcher_EN.exe becomes Launcher/Launcher_EN.exe before Engine.UrlFor joins
            // it to the base URL.
            if (e != null && e.Url != null && e.Url.Length > 0) return e.Url;
            string name = e == null ? "" : e.File;
            if (name == null || name.Length == 0) name = e == null ? "" : e.RelPath;
            if (name == null) name = "";
            name = name.Replace('\\', '/');
            if (name.Length == 0) name = CanonicalExe;
            return Engine.UrlFor(baseUrl ?? "", name);
        }

        public static bool CanWriteDir(string dir)
        {
            // Probes by actually creating and deleting a small file. Any exception, including one
            // from CreateDirectory, means not writable.
            try
            {
                if (dir == null || dir.Length == 0) return false;
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".selfupdate_write_probe");
                File.WriteAllText(probe, "ok", Encoding.ASCII);
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool IsElevated()
        {
            try
            {
                // Checks the current Windows identity for the built-in Administrators role; any
                // exception counts as not elevated.
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Remove an old Launcher_new.tmp that no longer matches the target.</summary>
        public static void CleanupBadTmp(string dir, LauncherEntry remote)
        {
            // A leftover staged file is deleted unless it still verifies against the current
            // entry. A null entry deletes it unconditionally, which Run uses on GiveUpLoop, and
            // deletion errors are swallowed.
            string tmp = Path.Combine(dir, TmpName);
            if (!File.Exists(tmp)) return;
            string why;
            if (remote == null || !VerifyFile(tmp, remote, out why))
            {
                try { File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>Remove stale .old backups (launcher + previously replaced launcher filename).</summary>
        public static void CleanupOld(string dir, SelfUpdateStamp stamp)
        {
            // Removes Launcher.exe.old and the updater script left by an earlier swap. It also
            // removes the .old backup of the stamp's ReplacedName when that differs from
            // Launcher.exe, so Launcher_EN.exe.old is cleaned as well.
            TryDelete(Path.Combine(dir, CanonicalExe + ".old"));
            TryDelete(Path.Combine(dir, UpdaterCmdName));
            if (stamp != null && stamp.ReplacedName != null && stamp.ReplacedName.Length > 0
                && !string.Equals(stamp.ReplacedName, CanonicalExe, StringComparison.OrdinalIgnoreCase))
                TryDelete(Path.Combine(dir, stamp.ReplacedName + ".old"));
        }

        /// <summary>
        /// Bounded retry download + verify. Returns true only when the downloaded file verifies.
        /// </summary>
        public static bool DownloadVerified(
            IxdeVio.Engine engine,
            string url,
            string dest,
            LauncherEntry remote,
            Log log,
            SelfUpdateFetcher fetcher)
        {
            // Each attempt first removes any leftover destination, so a partial file from a failed
            // attempt is never verified. The method returns true on the first attempt whose file
            // verifies; after DownloadRetries failures it returns false with dest deleted.
            for (int attempt = 1; attempt <= DownloadRetries; attempt++)
            {
                try
                {
                    if (File.Exists(dest)) File.Delete(dest);
                }
                catch (Exception) { }

                try
                {
                    if (fetcher != null)
                    {
                        // A supplied fetcher is used instead of the engine, and remote must not be
                        // null here. A false result is turned into an exception so it is logged
                        // and cleaned up by the same catch as a network error.
                        if (!fetcher(url, dest, remote.Size, remote.Md5, attempt))
                            throw new IOException("fetcher returned false");
                    }
                    else
                    {
                        if (engine == null) throw new InvalidOperationException("no engine");
                        // The full VerifyFile check below still runs, whatever Fetch did with the
                        // size and MD5 it was given.
                        engine.Fetch(url, dest, remote.Size, remote.Md5, false, null);
                    }

                    string why;
                    // A failed verification deletes the file and moves on to the next attempt
                    // without throwing.
                    if (!VerifyFile(dest, remote, out why))
                    {
                        try { if (File.Exists(dest)) File.Delete(dest); } catch (Exception) { }
                        if (log != null) log.Say("自我更新校驗失敗 (" + attempt + "/" + DownloadRetries + "): " + why);
                        continue;
                    }
                    if (log != null) log.Say("自我更新下載校驗通過 (" + attempt + "/" + DownloadRetries + ")");
                    return true;
                }
                catch (Exception ex)
                {
                    try { if (File.Exists(dest)) File.Delete(dest); } catch (Exception) { }
                    if (log != null) log.Say("自我更新下載失敗 (" + attempt + "/" + DownloadRetries + "): " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Updater .cmd text: polls tasklist until the given PID is gone, swaps the staged
        /// file into place and restarts the launcher (rolls back on failure).
        /// </summary>
        public static string BuildUpdaterCmd(int pid, string dir, string runningName)
        {
            // EXE and RUNNING are both set from runningName, defaulting to Launcher.exe, and every
            // file name in the script is relative to DIR after the cd.
            if (runningName == null || runningName.Length == 0) runningName = CanonicalExe;
            string target = runningName;
            string tmp = TmpName;
            string old = target + ".old";

            StringBuilder sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("setlocal EnableExtensions\r\n");
            // Each value goes inside a quoted set assignment, so spaces in the folder path
            // survive.
            sb.Append("set \"PID=").Append(pid.ToString(CultureInfo.InvariantCulture)).Append("\"\r\n");
            sb.Append("set \"DIR=").Append(dir).Append("\"\r\n");
            sb.Append("set \"EXE=").Append(target).Append("\"\r\n");
            sb.Append("set \"TMP=").Append(tmp).Append("\"\r\n");
            sb.Append("set \"OLD=").Append(old).Append("\"\r\n");
            sb.Append("set \"RUNNING=").Append(runningName).Append("\"\r\n");
            sb.Append(":waitpid\r\n");
            // tasklist prints a CSV row with the PID in quotes only while that process exists, and
            // findstr succeeds on that quoted PID, so errorlevel 0 means it is still running. ping
            // -n 2 to localhost acts as a roughly one-second pause before polling again.
            sb.Append("tasklist /FI \"PID eq %PID%\" /FO CSV /NH 2>nul | findstr /C:\"\\\"%PID%\\\"\" >nul\r\n");
            sb.Append("if not errorlevel 1 (\r\n");
            sb.Append("  ping -n 2 127.0.0.1 >nul\r\n");
            sb.Append("  goto waitpid\r\n");
            sb.Append(")\r\n");
            sb.Append("cd /d \"%DIR%\"\r\n");
            // When the running file differs from the target, move it aside as <name>.old first.
            sb.Append("if /I not \"%RUNNING%\"==\"%EXE%\" if exist \"%RUNNING%\" ren \"%RUNNING%\" \"%RUNNING%.old\"\r\n");
            sb.Append("if exist \"%OLD%\" del /f /q \"%OLD%\"\r\n");
            // Moving the current exe aside before bringing the staged file in is what lets
            // rollback restore it. If this rename fails nothing has changed yet, so the script
            // jumps straight to fail.
            sb.Append("if exist \"%EXE%\" ren \"%EXE%\" \"%OLD%\"\r\n");
            sb.Append("if errorlevel 1 goto fail\r\n");
            sb.Append("ren \"%TMP%\" \"%EXE%\"\r\n");
            // If the staged file cannot take the exe name, rollback renames the backup back before
            // falling through into fail.
            sb.Append("if errorlevel 1 goto rollback\r\n");
            // start returns immediately; the short pause that follows lets the new process launch
            // before the backups are deleted.
            sb.Append("start \"\" /D \"%DIR%\" \"%DIR%\\%EXE%\" --selfupdate-applied\r\n");
            sb.Append("ping -n 2 127.0.0.1 >nul\r\n");
            // Cleanup of the backups left by the swap.
            sb.Append("if exist \"%OLD%\" del /f /q \"%OLD%\"\r\n");
            sb.Append("if /I not \"%RUNNING%\"==\"%EXE%\" if exist \"%RUNNING%.old\" del /f /q \"%RUNNING%.old\"\r\n");
            // %~f0 expands to the script's own full path, so the script deletes itself last.
            sb.Append("del /f /q \"%~f0\"\r\n");
            sb.Append("exit /b 0\r\n");
            sb.Append(":rollback\r\n");
            sb.Append("if exist \"%OLD%\" ren \"%OLD%\" \"%EXE%\"\r\n");
            sb.Append(":fail\r\n");
            // The fail path writes a marker file and relaunches whatever exe now exists, with
            // --selfupdate-failed.
            sb.Append("echo FAIL> \"%DIR%\\selfupdate.fail.txt\"\r\n");
            sb.Append("if exist \"%DIR%\\%EXE%\" start \"\" /D \"%DIR%\" \"%DIR%\\%EXE%\" --selfupdate-failed\r\n");
            sb.Append("del /f /q \"%~f0\"\r\n");
            sb.Append("exit /b 1\r\n");
            return sb.ToString();
        }

        public static string WriteUpdaterCmd(string dir, int pid, string runningName)
        {
            // Encoding.GetBytes emits no byte-order mark, so the first thing cmd.exe reads is
            // @echo off.
            string path = Path.Combine(dir, UpdaterCmdName);
            string content = BuildUpdaterCmd(pid, dir, runningName);
            Encoding enc = Encoding.Default;
            File.WriteAllBytes(path, enc.GetBytes(content));
            return path;
        }

        public static bool TryRename(string src, string dest, out string error)
        {
            error = "";
            // Up to 25 attempts 200 ms apart, about 4.8 s of waiting in all, so a brief lock does
            // not fail the swap. An existing destination is deleted before each move because
            // File.Move does not overwrite. error keeps the last exception message.
            for (int i = 0; i < 25; i++)
            {
                try
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(src, dest);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    if (i == 24) return false;
                    Thread.Sleep(200);
                }
            }
            return false;
        }

        public static void TryDelete(string path)
        {
            // Best effort: null paths, missing files and delete errors are all ignored.
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>Synchronous helper: rename in dir (used by the worker).</summary>
        public static bool ApplyStaged(string dir, string runningName, out string error)
        {
            // Renames exe to exe.old and then Launcher_new.tmp to exe, both inside dir. A missing
            // staged file fails before anything is touched. When only the second rename fails, the
            // backup is renamed back so the folder is not left without an exe.
            error = "";
            if (runningName == null || runningName.Length == 0) runningName = CanonicalExe;
            string exe = Path.Combine(dir, runningName);
            string tmp = Path.Combine(dir, TmpName);
            string old = exe + ".old";
            if (!File.Exists(tmp)) { error = "missing Launcher_new.tmp"; return false; }
            // A first install with no existing exe skips the backup step.
            if (File.Exists(exe))
            {
                if (!TryRename(exe, old, out error)) return false;
            }
            if (!TryRename(tmp, exe, out error))
            {
                if (File.Exists(old) && !File.Exists(exe)) { string ig; TryRename(old, exe, out ig); }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Worker entry. Invoked with:
        ///   args[0]=--selfupdate-worker, args[1]=ParentPid, args[2]=Dir, args[3]=ExternalTmpPath
        ///   optional args[4]=ReplacedName (target filename to swap, e.g. Launcher.exe or Launcher_EN.exe)
        /// </summary>
        public static int WorkerMain(string[] args)
        {
            // Arguments are positional. A non-numeric PID leaves pid at 0 and skips the wait;
            // fewer than three arguments leave dir empty, which exits with code 2.
            int pid = 0;
            string dir = "";
            string externalTmp = "";
            if (args != null && args.Length >= 3)
            {
                int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                dir = args[2];
            }
            if (args != null && args.Length >= 4) externalTmp = args[3];
            string replacedName = "";
            if (args != null && args.Length >= 5) replacedName = args[4];
            if (dir == null || dir.Length == 0) return 2;

            // Wait for parent exit (up to 60s)
            if (pid > 0)
            {
                try
                {
                    // Waits at most 60 seconds. GetProcessById throws ArgumentException when no
                    // such process is running, meaning the parent has already exited. After a
                    // timeout the swap is still attempted.
                    Process p = Process.GetProcessById(pid);
                    if (p != null) p.WaitForExit(60000);
                }
                catch (ArgumentException) { /* already gone */ }
                catch (Exception) { }
            }

            try
            {
                string tmp = Path.Combine(dir, TmpName);
                // When the file was staged in a temp folder because the launcher folder was not
                // writable, this worker copies it into the launcher folder first. The copy is
                // skipped when both paths name the same file.
                if (externalTmp != null && externalTmp.Length > 0 && File.Exists(externalTmp))
                {
                    Directory.CreateDirectory(dir);
                    if (!string.Equals(Path.GetFullPath(externalTmp), Path.GetFullPath(tmp), StringComparison.OrdinalIgnoreCase))
                        File.Copy(externalTmp, tmp, true);
                }

                string target = CanonicalExe;
                // Load stamp first so fallback uses the persisted replacedName (e.g. Launcher_EN.exe) rather
                // than defaulting to Launcher.exe.
                string stampPath = Path.Combine(dir, StampName);
                SelfUpdateStamp st = SelfUpdateStamp.Load(stampPath);
                // The target name comes from the command line first, then from the stamp's
                // ReplacedName, then Launcher.exe.
                if (replacedName != null && replacedName.Length > 0) target = replacedName;
                else if (st.ReplacedName != null && st.ReplacedName.Length > 0) target = st.ReplacedName;
                string err;
                // On failure the worker writes selfupdate.fail.txt and tries to restart, in order,
                // the target, Launcher.exe, then the target's .old backup, passing
                // --selfupdate-failed. It exits with 1.
                if (!ApplyStaged(dir, target, out err))
                {
                    TryWriteFail(dir, err);
                    string restart = Path.Combine(dir, target);
                    if (!File.Exists(restart)) restart = Path.Combine(dir, CanonicalExe);
                    if (!File.Exists(restart) && target.Length > 0)
                        restart = Path.Combine(dir, target + ".old");
                    if (File.Exists(restart))
                    {
                        try { Process.Start(restart, FailedArg); } catch (Exception) { }
                    }
                    return 1;
                }

                string finalPath = Path.Combine(dir, target);
                // Success relaunches the swapped exe through the shell with --selfupdate-applied
                // and the launcher folder as working directory, then returns 0.
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = finalPath;
                psi.Arguments = AppliedArg;
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                Process.Start(psi);
                return 0;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, such as from Copy or Process.Start, is recorded in
                // selfupdate.fail.txt without restarting anything.
                TryWriteFail(dir, ex.Message);
                return 1;
            }
        }

        static void TryWriteFail(string dir, string msg)
        {
            // Overwrites any earlier fail marker; write errors are ignored.
            try { File.WriteAllText(Path.Combine(dir, "selfupdate.fail.txt"), msg ?? "fail", Encoding.UTF8); }
            catch (Exception) { }
        }

        /// <summary>Spawn worker. elevate=true uses UAC verb runas.</summary>
        public static bool StartWorker(string exePath, int pid, string dir, string externalTmp, bool elevate, out string error)
        {
            error = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                // The worker is the same exe, given the worker flag, this PID, the launcher
                // folder, the external staged path (empty when staged in place) and the running
                // file name, matching WorkerMain's argument positions.
                psi.FileName = exePath;
                // args: worker <pid> <dir> <tmp> <replacedName>
                // A trailing backslash, as in a drive root, is doubled so it does not escape the quote.
                string args = "--selfupdate-worker " + pid.ToString(CultureInfo.InvariantCulture) + " \"" + dir + (dir.EndsWith("\\") ? "\\" : "") + "\"";
                args += " \"" + (externalTmp ?? "") + "\"";
                args += " \"" + Path.GetFileName(exePath) + "\"";
                psi.Arguments = args;
                psi.WorkingDirectory = dir;
                // runas needs UseShellExecute to show the UAC prompt; the non-elevated path starts
                // without the shell and without a window.
                if (elevate)
                {
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                }
                else
                {
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                }
                Process started = Process.Start(psi);
                if (started == null) { error = "Process.Start returned null"; return false; }
                return true;
            }
            catch (System.ComponentModel.Win32Exception wx)
            {
                // Native error 1223 is reported as UAC cancelled, and Run compares against this
                // exact text to undo the attempt count.
                if (wx.NativeErrorCode == 1223) error = "UAC cancelled";
                else error = wx.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// High-level once-per-run API. Returns an ApplyResult describing whether
        /// the process should exit because a worker was started.
        /// </summary>
        public static ApplyResult Run(
            IxdeVio.Engine engine,
            string exePath,
            string embeddedVersion,
            bool justApplied,
            Log log,
            Manifest manOverride,
            SelfUpdateFetcher fetcher,
            bool? forceCanWrite,
            bool startUpdater,
            bool allowElevate)
        {
            // Bails out when the exe path is unusable, then loads the stamp and manifest, picks
            // the language entry, hashes the exe, runs Decide and acts on the plan. ShouldExit
            // ends up true only on the DownloadAndApply path, and only after a worker was actually
            // started.
            ApplyResult r = new ApplyResult();
            if (exePath == null || exePath.Length == 0 || !System.IO.File.Exists(exePath))
            {
                r.Status = "skipped";
                r.Message = "找不到自身執行檔，跳過自我更新";
                return r;
            }

            // The stamp lives beside the running exe, so each install folder keeps its own attempt
            // history.
            string dir = Path.GetDirectoryName(exePath);
            string runningName = Path.GetFileName(exePath);
            string stampPath = Path.Combine(dir, StampName);
            SelfUpdateStamp stamp = SelfUpdateStamp.Load(stampPath);

            // manOverride lets the caller supply a manifest. Otherwise an engine is required, and
            // its absence throws rather than returning a result.
            Manifest man = manOverride;
            if (man == null)
            {
                if (engine == null) throw new InvalidOperationException("no engine");
                man = engine.LoadManifest();
            }
            // The language comes from the running file name through Cfg.IsEnExeName.
            bool isEn = Cfg.IsEnExeName(runningName);
            LauncherEntry remote = LauncherEntry.FromManifest(man, isEn);

            // English build without an explicit launcherEn still preserves itself.
            if (isEn && !remote.Present)
            {
                r.Status = "skipped";
                r.Message = "manifest 沒有 launcherEn 條目，保留現有英文版啟動器（不會覆寫成中文版）。";
                if (log != null) log.Say("自我更新: " + r.Message);
                return r;
            }

            // A hashing failure leaves an empty string, which never matches a provided hash, so an
            // unreadable exe leads to a download rather than UpToDate.
            string curMd5 = "";
            string curSha = "";
            try { curMd5 = Md5Of(exePath); } catch (Exception) { }
            try { curSha = Sha256File(exePath); } catch (Exception) { }

            SelfUpdatePlan plan = Decide(curMd5, curSha, remote, stamp, justApplied);
            if (log != null) log.Say("自我更新: " + plan.Action + " " + plan.Reason + " build=" + (embeddedVersion ?? ""));

            if (plan.Action == SelfUpdateAction.UpToDate)
            {
                // An up-to-date run removes leftovers from an earlier swap and resets the stamp to
                // ok, with ApplyCount 0 for this target.
                CleanupOld(dir, stamp);
                CleanupBadTmp(dir, remote);
                stamp.Phase = "ok";
                stamp.ApplyCount = 0;
                stamp.TargetVersion = remote.Version;
                stamp.TargetMd5 = remote.Md5;
                stamp.TargetSha256 = remote.Sha256;
                try { stamp.Save(stampPath); } catch (Exception) { }
                r.Status = "uptodate";
                r.Message = "啟動器已是最新 (" + remote.Version + ")";
                return r;
            }

            // Skip results leave the stamp untouched.
            if (plan.Action == SelfUpdateAction.SkipNoEntry || plan.Action == SelfUpdateAction.SkipLegacy)
            {
                r.Status = "skipped";
                r.Message = plan.Reason;
                return r;
            }

            if (plan.Action == SelfUpdateAction.RefuseNoHash)
            {
                r.Status = "failed";
                r.Message = "啟動器更新已取消：伺服器沒有提供校驗碼，為免換壞檔案，繼續使用現有版本。";
                return r;
            }

            // Marks the target as given up, so later runs stop at Decide's gaveup check until the
            // manifest names a different target. The staged file is deleted unconditionally.
            if (plan.Action == SelfUpdateAction.GiveUpLoop)
            {
                stamp.Phase = "gaveup";
                try { stamp.Save(stampPath); } catch (Exception) { }
                CleanupBadTmp(dir, null);
                r.Status = "gaveup";
                r.Message = "啟動器更新未能套用（同一版本不會再自動重啟）。請繼續使用現有版本，或到官網再下載一次 Launcher.exe。";
                return r;
            }

            // DownloadAndApply
            bool canWrite = forceCanWrite.HasValue ? forceCanWrite.Value : CanWriteDir(dir);
            string tmpPath = Path.Combine(dir, TmpName);
            string externalTmp = "";
            if (!canWrite)
            {
                string ext = Path.Combine(Path.GetTempPath(), "IxdeVioSelfUpdate");
                try { Directory.CreateDirectory(ext); } catch (Exception) { }
                tmpPath = Path.Combine(ext, TmpName);
                externalTmp = tmpPath;
            }

            // Cleanup runs in whichever folder will hold the staged file, so a verified leftover
            // survives to be reused just below.
            CleanupBadTmp(Path.GetDirectoryName(tmpPath), remote);

            // Reuse an existing Launcher_new.tmp instead of re-downloading when it already
            // verifies against the manifest hash.
            string why;
            bool reuseTmp = File.Exists(tmpPath) && VerifyFile(tmpPath, remote, out why);
            if (!reuseTmp)
            {
                // Without an engine the base URL is empty, and ResolveUrl then relies on the
                // entry's own URL.
                string url = ResolveUrl(engine == null ? "" : engine.Cfg.BaseUrl, remote);
                if (log != null) log.Say("自我更新下載: " + url);
                bool ok = DownloadVerified(engine, url, tmpPath, remote, log, fetcher);
                if (!ok)
                {
                    r.Status = "failed";
                    r.Message = "啟動器新版本下載或校驗失敗（已重試 " + DownloadRetries.ToString(CultureInfo.InvariantCulture) +
                                " 次）。已保留現有版本。";
                    return r;
                }
            }
            else if (log != null) log.Say("自我更新: 已有校驗通過的暫存檔，不再下載");
            r.TmpPath = tmpPath;

            // Write updater cmd (best effort)
            try
            {
                // The script goes beside the launcher when that folder is writable, otherwise
                // beside the staged file. It gets this process's PID to wait on, and a failure
                // here only logs a warning.
                r.UpdaterPath = WriteUpdaterCmd(canWrite ? dir : Path.GetDirectoryName(tmpPath), Process.GetCurrentProcess().Id, runningName);
            }
            catch (Exception wx)
            {
                if (log != null) log.Say("WARN 無法寫入 updater cmd: " + wx.Message);
            }

            // Persist anti-loop stamp before handing control to the worker
            stamp.TargetVersion = remote.Version;
            stamp.TargetMd5 = remote.Md5;
            stamp.TargetSha256 = remote.Sha256;
            // The attempt is counted before the worker starts, so a swap that crashes or never
            // reports back still uses up one of the MaxApplyPerTarget attempts.
            stamp.ApplyCount = stamp.ApplyCount + 1;
            stamp.Phase = "applying";
            stamp.ReplacedName = runningName;   // self-heal orphan .old during re-entry
            try
            {
                stamp.Save(stampPath);
            }
            catch (Exception sx)
            {
                // If this dir cannot hold the stamp, keep a copy near temp tmp (UAC re-entry)
                if (!canWrite)
                {
                    try
                    {
                        string ext = Path.Combine(Path.GetDirectoryName(tmpPath), StampName);
                        stamp.Save(ext);
                    }
                    catch (Exception) { }
                }
                if (log != null) log.Say("WARN 無法寫入 selfupdate.state.json: " + sx.Message);
            }

            // With startUpdater false the file is staged and verified but nothing is swapped, and
            // the caller keeps running.
            if (!startUpdater)
            {
                // Prepare-only: leave the old exe untouched.
                r.Status = canWrite ? "ready" : "need_elevation";
                r.Message = canWrite
                    ? "已下載並校驗，等待換檔"
                    : "權限不足，無法寫入啟動器所在資料夾。請右鍵以系統管理員身分執行，或把啟動器移出受保護資料夾。現有版本會繼續運行。";
                r.ShouldExit = false;
                return r;
            }

            // Launch the worker; it waits on our PID then swaps.
            bool needsUac = !canWrite;
            // Without a writable launcher folder the swap needs elevation. When the caller forbids
            // prompting, Run stops here and leaves the verified file staged.
            if (needsUac && !allowElevate)
            {
                r.Status = "need_elevation";
                r.Message = "權限不足，無法寫入啟動器所在資料夾。請右鍵以系統管理員身分執行，或把啟動器移出受保護資料夾。現有版本會繼續運行。";
                return r;
            }
            // An already elevated process would gain nothing from a prompt, so Run fails here
            // instead of starting a worker.
            if (needsUac && IsElevated())
            {
                // Already admin but still cannot write: hard failure (no consent screen)
                r.Status = "need_elevation";
                r.Message = "即使已是系統管理員，仍無法寫入啟動器所在資料夾。請把 Launcher.exe 移到可寫入的資料夾。現有版本會繼續運行。";
                return r;
            }

            string serr;
            int curPid = Process.GetCurrentProcess().Id;
            // The external staged path is passed only in the elevated case; in the writable case
            // the worker finds Launcher_new.tmp in the launcher folder.
            bool started = StartWorker(exePath, curPid, dir, needsUac ? tmpPath : "", needsUac, out serr);
            if (!started)
            {
                if (serr == "UAC cancelled")
                {
                    // A declined UAC prompt gives back the attempt counted above, never going
                    // below zero, and records need_elevation so it does not count toward giving
                    // up.
                    stamp.ApplyCount = Math.Max(0, stamp.ApplyCount - 1);
                    stamp.Phase = "need_elevation";
                    try { stamp.Save(stampPath); } catch (Exception) { }
                }
                r.Status = needsUac ? "need_elevation" : "failed";
                r.Message = needsUac
                    ? "權限不足，無法置換啟動器檔案（系統權限確認已取消或失敗）。現有版本會繼續運行。"
                    : "無法啟動換檔程序：" + serr + "。現有版本會繼續運行。";
                r.ShouldExit = false;
                return r;
            }

            r.Status = "applied";
            r.Message = "正在更新啟動器，即將重新開啟。";
            // The caller should exit now, so the worker's wait on this PID ends and the exe can be
            // renamed.
            r.ShouldExit = true;
            return r;
        }
    }

    /// <summary>
    /// Result of Run. Status is one of skipped, uptodate, failed, gaveup, ready, need_elevation or
    /// applied, and Message is text meant for the user.
    /// </summary>
    public sealed class ApplyResult
    {
        /// <summary>
        /// True only when Run started a worker and the caller should exit.
        /// </summary>
        public bool ShouldExit;
        public string Status = "";
        public string Message = "";
        /// <summary>
        /// Path of the written updater script; empty when writing it failed or Run returned before
        /// that step.
        /// </summary>
        public string UpdaterPath = "";
        /// <summary>
        /// Staged file path, set once a verified file exists there.
        /// </summary>
        public string TmpPath = "";
    }
}
