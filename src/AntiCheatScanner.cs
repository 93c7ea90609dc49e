/*
 * Flags a process as a forbidden tool by its name and main window title, scans the running
 * processes until the first hit, and can kill the game processes that WinManager.GamePids reports
 * for a directory. DetectHit is the pure classifier that ScanRunning calls for each process. Name
 * checks run first and report the bare process name. A title check runs only when no name matched,
 * and its result carries the title in parentheses. TerminateManagedGames does not depend on the
 * scan and returns how many kills went through without throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace IxdeVio
{
    /// <summary>
    /// Detects running cheat tools, debuggers and macro programs by process
    /// name and main window title, and can close the managed game processes.
    /// </summary>
    public static class AntiCheatScanner
    {
        public const string ForbiddenMessagePrefix = "除官方 VIP 內掛外嚴禁任何外掛腳本或改檔";

        // Tokens substring-matched against the normalized process name.
        private static readonly string[] ContainsProcessTokens = new string[]
        {
            "cheatengine",
            "ollydbg",
            "x64dbg",
            "x32dbg",
            "processhacker",
            "systeminformer",
            "autohotkey",
            "autoit",
            "quickmacro",
            "按鍵精靈",
            "按键精灵",
            "pkobot",
            "topbot",
            "speedgear",
            "artmoney",
            "tinytask",
            "gsautoclicker",
            "opautoclicker",
            "macrorecorder",
            // Conservative substring hits for the known single-purpose tools;
            // avoid generic "hacker" / "trainer" which could false-positive.
            "wpepro",
            "pchunter",
            "ce-x86_64"
        };

        // Very short tokens that are too generic to substring-match globally.
        // We match these only as the full process name base after dropping ext.
        private static readonly string[] ExactProcessTokens = new string[]
        {
            "wpe", "rpe", "ahk"
        };

        // Browsers / unrelated host exes: never scan their titles.
        private static readonly string[] SafeProcessesForTitleSkip = new string[]
        {
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "explorer",
            "launcher", "game", "telegram", "discord", "wechat", "line",
            "code", "devenv", "python", "pythonw", "cmd", "powershell", "pwsh",
            "conhost", "windows terminal", "windowsterminal"
        };

        /// <summary>
        /// Matched against the lowercased title without NormToken, so spaces stay significant; that
        /// is why both "speed gear" and "speedgear" are listed.
        /// </summary>
        private static readonly string[] TitleKeywords = new string[]
        {
            "cheat engine", "wpe pro", "ollydbg", "x64dbg", "x32dbg", "process hacker",
            "system informer", "按鍵精靈", "按键精灵", "pkobot", "topbot",
            "speed gear", "speedgear", "quickmacro"
        };

        /// <summary>
        /// Lowercases invariantly and drops spaces, underscores, hyphens and dots, so
        /// "Cheat_Engine-7.5" becomes "cheatengine75"; null or empty input gives "".
        /// </summary>
        private static string NormToken(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ' || c == '_' || c == '-' || c == '.')
                    continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when the normalized name equals or starts with a list entry, so "gameclient" is
        /// also skipped because of "game", and an empty name is never a safe host.
        /// </summary>
        private static bool IsSafeTitleHost(string normProc)
        {
            for (int i = 0; i < SafeProcessesForTitleSkip.Length; i++)
            {
                if (normProc == SafeProcessesForTitleSkip[i]
                    || normProc.StartsWith(SafeProcessesForTitleSkip[i], StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>Pure classifier for unit tests. Returns matched display name or null.</summary>
        public static string DetectHit(string processName, string windowTitle)
        {
            // Both the process name and every token go through NormToken, so "ce-x86_64" is
            // compared as "cex8664".
            string procNorm = NormToken(processName);
            if (procNorm.Length > 0)
            {
                // never name-block these exact host names
                if (procNorm == "game" || procNorm == "launcher")
                    return null;
                // Short tokens must equal the whole normalized name: "ahk" hits, while "ahkhelper"
                // matches no exact token and none of the substring tokens either.
                for (int i = 0; i < ExactProcessTokens.Length; i++)
                {
                    if (procNorm == ExactProcessTokens[i])
                        return processName;
                }
                // Substring search: a process named "cheatengine-x86_64" normalizes to
                // "cheatenginex8664", which contains "cheatengine" and returns the raw process
                // name.
                for (int i = 0; i < ContainsProcessTokens.Length; i++)
                {
                    if (procNorm.IndexOf(NormToken(ContainsProcessTokens[i]), StringComparison.Ordinal) >= 0)
                        return processName;
                }
            }

            // Titles are checked only after the name checks found nothing, and never for "game" or
            // "launcher", which returned earlier; an empty name skips the name checks but its
            // title is still scanned.
            if (!string.IsNullOrEmpty(windowTitle) && !IsSafeTitleHost(procNorm))
            {
                string low = windowTitle.ToLowerInvariant();
                for (int i = 0; i < TitleKeywords.Length; i++)
                {
                    // Ordinal search in the lowercased title; the CJK keywords have no case, so
                    // they match as written.
                    if (low.IndexOf(TitleKeywords[i], StringComparison.Ordinal) >= 0)
                        return processName + " (" + windowTitle + ")";
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true with the first match's display text and PID, and false when nothing matches
        /// or the process list cannot be read.
        /// </summary>
        public static bool ScanRunning(out string hitTool, out int hitPid)
        {
            hitTool = null;
            hitPid = 0;
            int selfPid = 0;
            // If the own PID cannot be read, selfPid stays 0, which the low-PID filter below
            // excludes anyway.
            try { selfPid = Process.GetCurrentProcess().Id; } catch (Exception) { }

            Process[] procs = null;
            try { procs = Process.GetProcesses(); }
            catch (Exception) { return false; }
            if (procs == null)
                return false;
            for (int i = 0; i < procs.Length; i++)
            {
                Process p = procs[i];
                try
                {
                    // Skips this process and the lowest Windows system PIDs.
                    if (p.Id == selfPid || p.Id <= 4)
                        continue;
                    string name = p.ProcessName ?? "";
                    string title = "";
                    // MainWindowTitle is often "" for minimized / tray-only
                    // tools, but some (Cheat Engine) keep titled windows.
                    try { title = p.MainWindowTitle ?? ""; } catch (Exception) { }
                    string hit = DetectHit(name, title);
                    if (hit != null)
                    {
                        hitTool = hit;
                        hitPid = p.Id;
                        return true;
                    }
                }
                catch (Exception) { }
                finally
                {
                    // The finally block also runs on the continue and return paths, so each
                    // process inspected up to the hit is disposed.
                    try { p.Dispose(); } catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>Kill any game process still running from the game directory.</summary>
        public static int TerminateManagedGames(string gameDir, Log log)
        {
            // Counts only kills that did not throw.
            int killed = 0;
            try
            {
                // The outer catch covers a failure here, in which case 0 is returned.
                var pids = WinManager.GamePids(gameDir);
                for (int i = 0; i < pids.Count; i++)
                {
                    // Each kill has its own try, so a process that has already exited does not
                    // stop the remaining ones.
                    try
                    {
                        using (Process x = Process.GetProcessById((int)pids[i]))
                        {
                            x.Kill();
                            killed++;
                            if (log != null)
                                log.Say("ANTI-CHEAT 已強制關閉遊戲 PID=" + pids[i].ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return killed;
        }
    }
}
