/*
 * Turns a character's hunt state into the toggle button's text, colour and status line, and stores
 * each character's on/off choice as one tab-separated line of "k=v" pairs in a code page 950 text
 * file. The UI methods share one ordering: no character first, then VIP or free-tier eligibility,
 * then a pending request, then the server's autohunt flag. A pending request is pendingWant (0 or
 * 1, negative for none) together with secondsLeft, the countdown while it is not yet applied.
 * WriteToggle rewrites the character's line through Upsert, and ReadAutohunt reads the same line
 * back with the same parsing rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeVio
{
    public static class VipHuntCfg
    {
        public const string OriginHere = "here";
        public const int ReloadSeconds = 2;
        public const string ToneGold = "gold";
        public const string ToneRed  = "red";
        public const string ToneGrey = "grey";

        public static string PendingStatus
        {
            get { return L10n.T("待生效…≤2秒", "Applying... <=2s"); }
        }

        public static string EffectHint
        {
            get { return L10n.T("原點＝啟動當下位置；伺服器 2 秒內生效", "Origin = Current spot; takes effect <=2s"); }
        }

        public static string FreeOriginHint
        {
            get
            {
                return L10n.T("免費版限三幻副本（雷霆/沙嵐/冰狼）· 半徑1000 · 僅普攻",
                              "Free: 3 Phantoms (Thunder/Sand/Ice) · R=1000 · Basic Only");
            }
        }

        public static string EffectTip
        {
            get { return L10n.T("啟動以當前位置鎖定原點，伺服器 2 秒內生效。", "Locks current position as origin; takes effect within 2s."); }
        }

        public static string SavedEffect
        {
            get { return L10n.T("（伺服器 2 秒內生效）", " (effective within 2s)"); }
        }

        public static string NonVipHint
        {
            get { return L10n.T("你不是 VIP，或 VIP 已到期，無法使用自動內掛", "VIP required or expired — Auto-Hunt disabled"); }
        }

        public static string FreeQuotaEmptyHint
        {
            get { return L10n.T("免費版今日 1 小時已用完（00:00 重置）", "Free 1H quota exhausted (00:00 reset)"); }
        }

        public static string StartText
        {
            get { return L10n.T("啟動掛機", "Start Hunt"); }
        }

        public static string StopText
        {
            get { return L10n.T("停止掛機", "Stop Hunt"); }
        }

        /// <summary>
        /// Negative input is clamped to zero, giving "0m 00s". For 3725 seconds, h=1, m=2, s=5, so
        /// the result is "1h 02m" and the seconds are dropped. For 125 seconds, h=0, so the result
        /// is "2m 05s".
        /// </summary>
        public static string FormatRemaining(int sec)
        {
            if (sec < 0) sec = 0;
            int h = sec / 3600;
            int m = (sec % 3600) / 60;
            int s = sec % 60;
            if (h > 0)
            {
                string s1 = h + "時" + m.ToString("00") + "分";
                return L10n.T(s1, h + "h " + m.ToString("00") + "m");
            }
            string s2 = m + "分" + s.ToString("00") + "秒";
            return L10n.T(s2, m + "m " + s.ToString("00") + "s");
        }

        public static bool IsStartAction(string buttonText)
        {
            // A null label counts as empty and so is not a start action.
            string t = buttonText ?? "";
            return t.IndexOf("啟動", StringComparison.Ordinal) >= 0
                || t.IndexOf("Start", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool ButtonEnabled(bool hasChar, bool isVip,
            bool freeEnabled = false, int freeRemainingSec = 0, int serverAutohunt = 0)
        {
            if (!hasChar) return false;
            if (isVip) return true;
            // A free-tier user whose quota is used up can still press the button while the server
            // reports autohunt=1, so a running session can be stopped.
            return freeEnabled && (freeRemainingSec > 0 || serverAutohunt == 1);
        }

        public static string ButtonText(bool hasChar, bool isVip, int serverAutohunt, int pendingWant, int secondsLeft,
            bool freeEnabled = false, int freeRemainingSec = 0)
        {
            if (!ButtonEnabled(hasChar, isVip, freeEnabled, freeRemainingSec, serverAutohunt)) return StartText;
            // A pending request within its countdown wins over the server flag, so the button
            // offers the opposite of the request. With pendingWant=1, secondsLeft=2 and
            // serverAutohunt=0, the text is StopText.
            if (pendingWant == 1 && secondsLeft > 0) return StopText;   //「啟動」→ 停止掛機
            if (pendingWant == 0 && secondsLeft > 0) return StartText;  //「停止」→ 啟動掛機
            if (serverAutohunt != 1) return StartText;
            return StopText;
        }

        public static string ButtonTone(bool hasChar, bool isVip, int serverAutohunt, int pendingWant, int secondsLeft,
            bool freeEnabled = false, int freeRemainingSec = 0)
        {
            if (!ButtonEnabled(hasChar, isVip, freeEnabled, freeRemainingSec, serverAutohunt)) return ToneGrey;
            // The colour follows the text, so red appears exactly when ButtonText returns
            // StopText.
            return ButtonText(hasChar, isVip, serverAutohunt, pendingWant, secondsLeft, freeEnabled, freeRemainingSec) == StopText ? ToneRed : ToneGold;
        }

        public static string StatusText(bool hasChar, bool isVip, int serverAutohunt, int pendingWant, int secondsLeft,
            bool freeEnabled = false, int freeRemainingSec = 0)
        {
            if (!hasChar) return L10n.T("等待同步角色…", "Syncing character...");
            if (!isVip)
            {
                if (!freeEnabled) return NonVipHint;
                // The pending message comes before the quota check, so a just-sent request shows
                // as applying even when the quota reads zero.
                if (pendingWant >= 0 && secondsLeft > 0) return PendingStatus;
                // The empty-quota hint appears only while the server is not hunting. A session
                // still running at zero falls through to the hunting line.
                if (freeRemainingSec <= 0 && serverAutohunt != 1) return FreeQuotaEmptyHint;
                if (serverAutohunt != 1) return L10n.T("免費版 · 剩 ", "Free Tier · ") + FormatRemaining(freeRemainingSec);
                return L10n.T("免費掛機中 · 剩 ", "Free Hunting · ") + FormatRemaining(freeRemainingSec);
            }
            if (pendingWant >= 0 && secondsLeft > 0) return PendingStatus;
            if (serverAutohunt != 1) return L10n.T("已停止", "Stopped");
            return L10n.T("掛機中", "Hunting");
        }

        /// <summary>
        /// Parses "k=v;k=v", keeping keys in first-seen order. A repeated key keeps its first
        /// position but takes the last value. Segments with no '=', or with '=' first, are dropped.
        /// For example, Upsert("radius=1000;origin_x=5", true) gives
        /// "radius=1000;autohunt=1;origin=here".
        /// </summary>
        public static string Upsert(string kv, bool start)
        {
            var order = new List<string>();
            var d = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(kv))
            {
                foreach (var p in kv.Split(';'))
                {
                    int eq = p.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = p.Substring(0, eq).Trim();
                    string v = p.Substring(eq + 1).Trim();
                    if (k.Length == 0) continue;
                    if (!d.ContainsKey(k)) order.Add(k);
                    d[k] = v;
                }
            }
            if (!d.ContainsKey("autohunt")) order.Add("autohunt");
            d["autohunt"] = start ? "1" : "0";
            if (start)
            {
                if (!d.ContainsKey("origin")) order.Add("origin");
                d["origin"] = OriginHere;
                // Starting pins the origin to the current spot, so any stored map and coordinates
                // are removed from both the values and the order.
                foreach (var k in new[] { "origin_map", "origin_x", "origin_y" })
                {
                    d.Remove(k);
                    order.Remove(k);
                }
            }
            else
            {
                // Stopping removes the origin key entirely instead of blanking it.
                d.Remove("origin");
                order.Remove("origin");
            }
            var parts = new List<string>();
            foreach (var k in order)
                if (d.TryGetValue(k, out string v)) parts.Add(k + "=" + v);
            return string.Join(";", parts.ToArray());
        }

        public static void WriteToggle(string cfgPath, string charName, bool start)
        {
            if (string.IsNullOrEmpty(cfgPath)) throw new ArgumentException("cfgPath");
            // The name becomes the text before the first tab of a line, and lines are split on CR
            // and LF, so any of these characters would corrupt the layout.
            if (string.IsNullOrEmpty(charName) || charName.IndexOf('\t') >= 0
                || charName.IndexOf('\r') >= 0 || charName.IndexOf('\n') >= 0)
                throw new ArgumentException("charName");
            var sj = Encoding.GetEncoding(950);
            var lines = new List<string>();
            bool found = false;
            if (File.Exists(cfgPath))
            {
                string raw = File.ReadAllText(cfgPath, sj);
                // Converts CRLF first and then lone CR, so every line ending becomes a single LF
                // before splitting.
                string norm = raw.Replace("\r\n", "\n").Replace('\r', '\n');
                foreach (var line in norm.Split('\n'))
                {
                    // Blank lines are skipped here and never written back, so rewriting the file
                    // removes them.
                    if (line.Length == 0) continue;
                    int tab = line.IndexOf('\t');
                    // Only the first non-comment line whose name matches exactly is rewritten.
                    // Later duplicates are copied unchanged, and ReadAutohunt also stops at the
                    // first match.
                    if (!line.StartsWith("#") && tab > 0 && line.Substring(0, tab) == charName && !found)
                    {
                        lines.Add(charName + "\t" + Upsert(line.Substring(tab + 1), start));
                        found = true;
                    }
                    else
                        lines.Add(line);
                }
            }
            else
                lines.Add("# charname<TAB>k=v;k=v");
            // A character with no line yet gets these defaults, with autohunt and origin applied
            // on top by Upsert.
            if (!found) lines.Add(charName + "\t" + Upsert("radius=1000;skills=auto;normal=0;loot=all", start));
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            // Lines are joined with CRLF, plus a trailing CRLF, in the same encoding used for
            // reading.
            File.WriteAllText(cfgPath, string.Join("\r\n", lines.ToArray()) + "\r\n", sj);
        }

        /// <summary>
        /// Returns 1 only when the character's autohunt value is exactly "1". It returns 0, with
        /// origin left empty, when the path is empty, the file is missing or no line matches.
        /// </summary>
        public static int ReadAutohunt(string cfgPath, string charName, out string origin)
        {
            origin = "";
            if (string.IsNullOrEmpty(cfgPath) || !File.Exists(cfgPath)) return 0;
            var sj = Encoding.GetEncoding(950);
            string raw = File.ReadAllText(cfgPath, sj);
            string norm = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var line in norm.Split('\n'))
            {
                int tab = line.IndexOf('\t');
                // Lines with no tab, with a tab in the first column, or starting with '#' are
                // ignored.
                if (tab <= 0 || line.StartsWith("#")) continue;
                if (line.Substring(0, tab) != charName) continue;
                int ah = 0;
                foreach (var p in line.Substring(tab + 1).Split(';'))
                {
                    int eq = p.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = p.Substring(0, eq).Trim();
                    string v = p.Substring(eq + 1).Trim();
                    // If a key repeats within the line, the last occurrence wins, which matches
                    // how Upsert keeps the last value.
                    if (k == "autohunt") ah = (v == "1") ? 1 : 0;
                    else if (k == "origin") origin = v;
                }
                return ah;
            }
            return 0;
        }
    }
}
