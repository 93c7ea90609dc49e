/*
 * Keeps per-user VIP session tokens, each user's last character id, a process-id-to-login map and
 * a per-window identity cache, and persists all of them except the window cache to one JSON file.
 * Every method here reads or writes the shared dictionaries, LastActiveUser and the in-flight auth
 * set under the single sync lock. Load replaces the persisted sections from disk and unprotects
 * each token through AccountStore. Save protects the tokens and writes a temp file that is then
 * copied over the target. The setters change memory under the lock and then call Save unless save
 * is false, and ResolveAccountForGameHwnd walks a chain of fallbacks from the window cache down to
 * the saved accounts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace IxdeVio
{
    /// <summary>
    /// Per-user VIP session tokens, last-picked character, and process→account binding,
    /// persisted as JSON via <see cref="JsonMini"/>; tokens are stored through <see cref="AccountStore"/>.
    /// </summary>
    public sealed class VipSessionState
    {
        /// <summary>
        /// An empty path turns off Load, Save and the disk reload in TryGetToken, so the state
        /// stays in memory only.
        /// </summary>
        public readonly string FilePath;
        /// <summary>
        /// Tokens are held here unprotected, keyed by user case-insensitively; they are only
        /// protected on disk by Save.
        /// </summary>
        public readonly Dictionary<string, string> Tokens =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only positive character ids are kept; both Load and Save drop values of zero or below.
        /// </summary>
        public readonly Dictionary<string, int> LastCharIdByUser =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pid 0 is never stored. In the JSON file the keys are written as invariant decimal
        /// strings, for example 4120 becomes "4120".
        /// </summary>
        public readonly Dictionary<uint, string> PidUsers = new Dictionary<uint, string>();
        /// <summary>Live HWND → own login + character.</summary>
        public readonly Dictionary<long, WindowIdentity> WindowIdentities =
            new Dictionary<long, WindowIdentity>();
        /// <summary>
        /// This is the fallback login when no window or pid lookup succeeds; it is restored from
        /// disk only at the very end of a Load that did not throw.
        /// </summary>
        public string LastActiveUser = "";

        /// <summary>Per-window identity — never derive actName/chaName from another window.</summary>
        public sealed class WindowIdentity
        {
            public IntPtr Hwnd;
            public uint Pid;
            public string ActName = "";
            public string ChaName = "";
            public DateTime UpdatedUtc;
        }

        /// <summary>
        /// Load and Save hold this lock for the whole file read or write, so any other call on this
        /// instance waits during disk I/O.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// These are the users whose authentication is currently running, compared
        /// case-insensitively, so "Bob" and "bob" count as one entry.
        /// </summary>
        private readonly HashSet<string> authInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// With no path this instance never touches disk.
        /// </summary>
        public VipSessionState() : this("") { }

        public VipSessionState(string filePath)
        {
            FilePath = filePath ?? "";
        }

        public static string DefaultPath(string exeDir)
        {
            // An empty directory gives an empty path, which disables persistence instead of
            // writing relative to the current directory.
            return string.IsNullOrEmpty(exeDir)
                ? ""
                : Path.Combine(exeDir, "vip_session.json");
        }

        public bool TryBeginAuth(string user)
        {
            if (string.IsNullOrEmpty(user)) return false;
            // The check and the add happen under one lock, so for a given user only the first
            // caller gets true until EndAuth runs; each true result must be paired with EndAuth or
            // that user stays blocked.
            lock (sync)
            {
                if (authInFlight.Contains(user)) return false;
                authInFlight.Add(user);
                return true;
            }
        }

        public void EndAuth(string user)
        {
            if (string.IsNullOrEmpty(user)) return;
            lock (sync)
                authInFlight.Remove(user);
        }

        public bool IsAuthInFlight(string user)
        {
            if (string.IsNullOrEmpty(user)) return false;
            lock (sync)
                return authInFlight.Contains(user);
        }

        public void Load()
        {
            // If the file is missing, memory is left as it is. Once the root parses as an object,
            // each section is cleared and refilled, and a missing section leaves it empty. An
            // exception partway through leaves the earlier sections replaced and the later ones
            // untouched.
            if (string.IsNullOrEmpty(FilePath)) return;
            lock (sync)
            {
                try
                {
                    if (!File.Exists(FilePath)) return;
                    string json = File.ReadAllText(FilePath, Encoding.UTF8);
                    Dictionary<string, object> root = JsonMini.AsObj(JsonMini.Parse(json));
                    if (root == null) return;

                    // This is read first but assigned at the end, so a failure while reading the
                    // sections keeps the previous LastActiveUser.
                    string lastUser = JsonMini.Str(root, "lastActiveUser", "") ?? "";

                    Tokens.Clear();
                    Dictionary<string, object> tok = JsonMini.AsObj(
                        root.ContainsKey("tokens") ? root["tokens"] : null);
                    if (tok != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in tok)
                        {
                            string protectedToken = kvp.Value as string;
                            // Entries whose value is not a non-empty string are skipped.
                            if (string.IsNullOrEmpty(kvp.Key) || string.IsNullOrEmpty(protectedToken)) continue;
                            try
                            {
                                // A token that fails to unprotect drops only that user; the rest
                                // of the file still loads.
                                string raw = AccountStore.Unprotect(protectedToken);
                                if (!string.IsNullOrEmpty(raw))
                                    Tokens[kvp.Key] = raw;
                            }
                            catch (Exception) { /* skip corrupt entry */ }
                        }
                    }

                    LastCharIdByUser.Clear();
                    Dictionary<string, object> chars = JsonMini.AsObj(
                        root.ContainsKey("lastCharIdByUser") ? root["lastCharIdByUser"] : null);
                    if (chars != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in chars)
                        {
                            if (string.IsNullOrEmpty(kvp.Key)) continue;
                            Object boxed = kvp.Value;
                            // JsonMini numbers are double
                            if (!(boxed is double)) continue;
                            // The cast truncates, so 12.9 becomes 12; ids that end up at zero or
                            // below are discarded.
                            int id = (int)(double)boxed;
                            if (id > 0) LastCharIdByUser[kvp.Key] = id;
                        }
                    }

                    PidUsers.Clear();
                    Dictionary<string, object> pids = JsonMini.AsObj(
                        root.ContainsKey("pidUsers") ? root["pidUsers"] : null);
                    if (pids != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in pids)
                        {
                            string pidUser = kvp.Value as string;
                            if (string.IsNullOrEmpty(pidUser)) continue;
                            UInt32 pid;
                            // Keys that are not a valid nonzero UInt32, such as "abc" or "0", are
                            // skipped.
                            if (!UInt32.TryParse(kvp.Key, NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out pid) || pid == 0)
                                continue;
                            PidUsers[pid] = pidUser;
                        }
                    }

                    LastActiveUser = lastUser;
                }
                catch (Exception) { /* ignore corrupt session store */ }
            }
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(FilePath)) return;
            lock (sync)
            {
                try
                {
                    // GetFullPath makes a bare relative file name still yield a directory to
                    // create.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    Dictionary<string, object> root = new Dictionary<string, object>();
                    root["lastActiveUser"] = LastActiveUser ?? "";

                    Dictionary<string, object> tok = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, string> kvp in Tokens)
                    {
                        if (string.IsNullOrEmpty(kvp.Key) || string.IsNullOrEmpty(kvp.Value)) continue;
                        // A token that cannot be protected is left out of the file but stays in
                        // memory.
                        try { tok[kvp.Key] = AccountStore.Protect(kvp.Value); }
                        catch (Exception) { /* skip unencryptable value */ }
                    }
                    root["tokens"] = tok;

                    Dictionary<string, object> chars = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, int> kvp in LastCharIdByUser)
                    {
                        if (string.IsNullOrEmpty(kvp.Key) || kvp.Value <= 0) continue;
                        chars[kvp.Key] = kvp.Value;
                    }
                    root["lastCharIdByUser"] = chars;

                    Dictionary<string, object> pids = new Dictionary<string, object>();
                    foreach (KeyValuePair<UInt32, string> kvp in PidUsers)
                    {
                        if (kvp.Key == 0 || string.IsNullOrEmpty(kvp.Value)) continue;
                        pids[kvp.Key.ToString(CultureInfo.InvariantCulture)] = kvp.Value;
                    }
                    root["pidUsers"] = pids;

                    string text = JsonMini.Write(root);
                    // The process id in the temp name keeps two processes saving at the same time
                    // from sharing one temp file.
                    string tmp = FilePath + ".tmp." +
                                 Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                    // UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    // The copy is tried up to three times, 25 ms apart, when it hits an
                    // IOException, for example while another process has the file open. The third
                    // failure is rethrown and then swallowed by the outer catch, so the target
                    // keeps its old contents.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try { File.Copy(tmp, FilePath, true); break; }
                        catch (IOException)
                        {
                            if (attempt == 2) throw;
                            Thread.Sleep(25);
                        }
                    }
                    // A temp file that cannot be deleted is left on disk.
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch (Exception) { /* leave stale tmp */ }
                }
                catch (Exception) { /* best-effort persist */ }
            }
        }

        public bool TryGetToken(string user, out string token)
        {
            token = "";
            if (string.IsNullOrEmpty(user)) return false;
            lock (sync)
            {
                // On a miss, TryGetValue sets token to null, which is why it is reset to an empty
                // string before returning false.
                if (Tokens.TryGetValue(user, out token) && !string.IsNullOrEmpty(token))
                    return true;
            }
            // Another process may have written since we loaded
            if (string.IsNullOrEmpty(FilePath)) return false;
            // Load replaces tokens, character ids, the pid map and LastActiveUser with the disk
            // state, so changes made with save false and not yet saved are lost here. It runs
            // outside the lock because it takes the lock itself.
            Load();
            lock (sync)
            {
                if (Tokens.TryGetValue(user, out token) && !string.IsNullOrEmpty(token))
                    return true;
            }
            token = "";
            return false;
        }

        public void SetToken(string user, string token, bool setAsActiveUser = false, bool save = true)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(token)) return;
            lock (sync)
            {
                Tokens[user] = token;
                // The user also becomes the active user whenever none is set yet.
                if (setAsActiveUser || string.IsNullOrEmpty(LastActiveUser))
                    LastActiveUser = user;
            }
            if (save) Save();
        }

        public void RemoveToken(string user, bool save = true)
        {
            if (string.IsNullOrEmpty(user)) return;
            // The Save that follows rewrites the file without this token; with save false the
            // removal exists only in memory until the next Save.
            lock (sync)
                Tokens.Remove(user);
            if (save) Save();
        }

        public void SetLastActiveUser(string user, bool save = true)
        {
            if (string.IsNullOrEmpty(user)) return;
            lock (sync)
                LastActiveUser = user;
            if (save) Save();
        }

        public void SetLastCharId(string user, int charId, bool save = true)
        {
            if (string.IsNullOrEmpty(user) || charId <= 0) return;
            lock (sync)
                LastCharIdByUser[user] = charId;
            if (save) Save();
        }

        public void BindPid(UInt32 pid, string user, bool save = true)
        {
            if (pid == 0 || string.IsNullOrEmpty(user)) return;
            lock (sync)
            {
                PidUsers[pid] = user;
                // Unlike UpdateWindowIdentity, binding a pid always makes this user the active
                // user.
                LastActiveUser = user;
            }
            if (save) Save();
        }

        /// <summary>
        /// Record a launch: bind the tracked pid (or newly-appeared pid) to <paramref name="user"/>
        /// and remember them as the last active user.
        /// </summary>
        public void RecordLaunch(IList<UInt32> beforePids, IList<UInt32> afterPids,
            UInt32 directPid, string user, bool save = true)
        {
            if (string.IsNullOrEmpty(user)) return;
            UInt32 pid = directPid;
            // With no direct pid, the first pid in afterPids that is not in beforePids is taken.
            // For example, before {100,200} and after {200,300,400} picks 300. If there is no new
            // pid, pid stays 0 and only LastActiveUser changes.
            if (pid == 0 && afterPids != null)
            {
                HashSet<UInt32> seen = new HashSet<UInt32>();
                if (beforePids != null)
                    foreach (UInt32 b in beforePids) seen.Add(b);
                foreach (UInt32 np in afterPids)
                {
                    if (seen.Contains(np)) continue;
                    pid = np;
                    break;
                }
            }
            lock (sync)
            {
                LastActiveUser = user;
                if (pid > 0)
                    PidUsers[pid] = user;
            }
            if (save) Save();
        }

        public string ResolveAccountForPid(UInt32 pid)
        {
            // Pid 0 and unknown pids both give an empty string.
            if (pid == 0) return "";
            lock (sync)
                return PidUsers.TryGetValue(pid, out string user) ? (user ?? "") : "";
        }

        /// <summary>
        /// Bind gameHwnd → login and character; sets LastActiveUser only when none is set yet.
        /// </summary>
        public void UpdateWindowIdentity(IntPtr gameHwnd, uint pid, string actName, string chaName,
            bool savePidMap = true)
        {
            // Names are trimmed, so a login that is only whitespace counts as empty and removes
            // the pid binding below.
            string actN = (actName ?? "").Trim();
            string chaN = (chaName ?? "").Trim();
            uint pidResolved = pid;
            // When no pid is given, it is read from the window if the window still exists; if that
            // call throws, the pid stays 0 and the pid map is left alone.
            if (pidResolved == 0 && gameHwnd != IntPtr.Zero && WinManager.IsWindow(gameHwnd))
            {
                try { WinManager.GetWindowThreadProcessId(gameHwnd, out pidResolved); }
                catch (Exception) { }
            }

            // Only changes to the pid map set dirty; the window cache is not persisted, so
            // updating it alone never triggers Save.
            bool dirty = false;
            lock (sync)
            {
                if (gameHwnd != IntPtr.Zero)
                {
                    long k = gameHwnd.ToInt64();
                    WindowIdentity wi;
                    // The cache entry is reused and overwritten, so a window always reflects its
                    // most recent login and character, even empty ones.
                    if (!WindowIdentities.TryGetValue(k, out wi) || wi == null)
                    {
                        wi = new WindowIdentity();
                        WindowIdentities[k] = wi;
                    }
                    wi.Hwnd = gameHwnd;
                    wi.Pid = pidResolved;
                    wi.ActName = actN;
                    wi.ChaName = chaN;
                    wi.UpdatedUtc = DateTime.UtcNow;
                }
                if (pidResolved > 0)
                {
                    if (actN.Length > 0)
                    {
                        string prev;
                        if (!PidUsers.TryGetValue(pidResolved, out prev)
                            || !string.Equals(prev, actN, StringComparison.OrdinalIgnoreCase))
                            dirty = true;
                        PidUsers[pidResolved] = actN;
                        // An existing active user is kept, unlike BindPid and RecordLaunch.
                        if (string.IsNullOrEmpty(LastActiveUser))
                            LastActiveUser = actN;
                    }
                    else if (PidUsers.Remove(pidResolved))
                        dirty = true;
                }
            }
            if (savePidMap && dirty)
                Save();
        }

        /// <summary>Identity cached for this hwnd only — no PID map fallback.</summary>
        public bool TryGetWindowIdentity(IntPtr gameHwnd, out WindowIdentity wi)
        {
            wi = null;
            // Only the exact window's cached entry counts; the pid map and LastActiveUser are
            // never consulted here.
            if (gameHwnd == IntPtr.Zero) return false;
            lock (sync)
                return WindowIdentities.TryGetValue(gameHwnd.ToInt64(), out wi) && wi != null;
        }

        /// <summary>Cache the live window identity and return its login; never uses LastActiveUser.</summary>
        public string ResolveAccountForHudV2(IntPtr gameHwnd, uint pid, string liveAct, string liveCha,
            bool savePidMap = true)
        {
            UpdateWindowIdentity(gameHwnd, pid, liveAct, liveCha, savePidMap);
            // The live login is returned as given and trimmed, even when empty, regardless of any
            // stored mapping.
            return (liveAct ?? "").Trim();
        }

        /// <summary>Best-effort account for the currently active / supplied game window.</summary>
        /// <remarks>Prefers the <paramref name="gameHwnd"/> identity cache; LastActiveUser and saved accounts are fallbacks.</remarks>
        public string ResolveAccountForGameHwnd(IntPtr gameHwnd, AccountStore store,
            AutoRelaunchManager relaunchMgr)
        {
            // For a given window the order is the window cache, then the pid map, then the
            // relaunch manager's tracked account. With no window, the foreground window's cache
            // and pid map are tried instead.
            if (gameHwnd != IntPtr.Zero)
            {
                WindowIdentity wi;
                if (TryGetWindowIdentity(gameHwnd, out wi))
                    return wi.ActName ?? "";

                if (WinManager.IsWindow(gameHwnd))
                {
                    try
                    {
                        UInt32 wpid = 0;
                        WinManager.GetWindowThreadProcessId(gameHwnd, out wpid);
                        if (wpid > 0)
                        {
                            string known = ResolveAccountForPid(wpid);
                            if (!string.IsNullOrEmpty(known)) return known;
                            if (relaunchMgr != null)
                            {
                                RelaunchTrackedPid info = relaunchMgr.GetTrackedInfo(wpid);
                                if (info != null && !string.IsNullOrEmpty(info.AccountName))
                                    return info.AccountName;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                try
                {
                    IntPtr fg = WinManager.GetForegroundWindow();
                    if (fg != IntPtr.Zero && WinManager.IsWindow(fg))
                    {
                        WindowIdentity wi;
                        if (TryGetWindowIdentity(fg, out wi))
                            return wi.ActName ?? "";
                        UInt32 pid = 0;
                        WinManager.GetWindowThreadProcessId(fg, out pid);
                        string known = ResolveAccountForPid(pid);
                        if (!string.IsNullOrEmpty(known)) return known;
                    }
                }
                catch (Exception) { }
            }

            // The last fallbacks are LastActiveUser, then the only token when exactly one exists,
            // then the first saved account that has a token or a stored password, and finally the
            // first saved account's User, which may itself be empty.
            lock (sync)
            {
                if (!string.IsNullOrEmpty(LastActiveUser)) return LastActiveUser;
                if (Tokens.Count == 1)
                {
                    // With exactly one token this loop returns its key on the first pass.
                    foreach (string u in Tokens.Keys) return u;
                }

                if (store != null && store.Items.Count > 0)
                {
                    foreach (AccountStore.Account a in store.Items)
                    {
                        if (string.IsNullOrEmpty(a.User)) continue;
                        if (Tokens.ContainsKey(a.User) || !string.IsNullOrEmpty(a.PwB64))
                            return a.User;
                    }
                    return store.Items[0].User;
                }
            }
            return "";
        }

        public bool TryGetSavedCredentials(AccountStore store, string user,
            out string pw)
        {
            pw = "";
            if (store == null || string.IsNullOrEmpty(user)) return false;
            // Users are matched case-insensitively. Entries with no stored password, or whose
            // password fails to unprotect, are skipped, so the first matching entry that yields a
            // non-empty password wins.
            foreach (AccountStore.Account a in store.Items)
            {
                if (!string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(a.PwB64)) continue;
                try
                {
                    pw = AccountStore.Unprotect(a.PwB64);
                    return pw.Length > 0;
                }
                catch (Exception) { pw = ""; }
            }
            return false;
        }
    }
}
