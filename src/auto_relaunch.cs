/*
 * Delivers login credentials to a running game process through WM_COPYDATA, and tracks game PIDs
 * to decide when an offline one should be closed and relaunched. SendAsyncAfterLaunch polls on a
 * pool thread for the new PID, then TryDeliverToPid collects that process's windows, ranks them
 * and sends the packed 96-byte payload to each until one replies 1. AutoRelaunchManager is fed by
 * RegisterLaunch, the bind methods and ObservePids. Evaluate then picks at most one offline PID,
 * and ExecuteDecision re-checks it, kills it and relaunches through caller callbacks, recording
 * the global and per-key cooldown times.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxdeVio {
// Secure IPC auto-login: WM_COPYDATA on the login window (no stdin write, no
// auto ENTER) so focus stays on the player's current window.
public static class GameAutoLoginIpc {
    /// <summary>
    /// Sent as the dwData tag of every WM_COPYDATA message built here.
    /// </summary>
    public const uint MAGIC_MIDEVAN1 = 0x504B4F31; // 'MIDEVAN1'
    /// <summary>
    /// Child windows of this class get the best rank as delivery targets.
    /// </summary>
    public const string ChildHookClass = "EDIT";

    /// <summary>
    /// The layout is three 32-byte slots at offsets 0, 32 and 64, each encoded with code page 950
    /// and zero-terminated, with unused bytes left zero. Null or empty arguments leave their slot
    /// all zero.
    /// </summary>
    public static byte[] PackLoginPayload96(string user, string pass, string charName) {
        Encoding enc = Encoding.GetEncoding(950);
        byte[] payload = new byte[96];
        CopyField(enc, user ?? "", payload, 0, 32);
        CopyField(enc, pass ?? "", payload, 32, 32);
        CopyField(enc, charName ?? "", payload, 64, 32);
        return payload;
    }

    private static void CopyField(Encoding enc, string val, byte[] dst, int offset, int slotLen) {
        if (string.IsNullOrEmpty(val)) { return; }
        byte[] b = enc.GetBytes(val);
        // At most 31 bytes are kept so the terminator always fits inside the slot. For example, a
        // 40-byte name is cut to 31 bytes and the slot's byte 31 is set to 0. The cut is by bytes,
        // so a multibyte character can be split.
        int n = Math.Min(b.Length, slotLen - 1);
        Buffer.BlockCopy(b, 0, dst, offset, n);
        dst[offset + n] = 0;
    }

    /// <summary>
    /// Lower ranks are tried first: EDIT-class child windows get 0, top-level windows get 1, and
    /// other children get 2.
    /// </summary>
    public static int IpcTargetRank(string className, bool isChild) {
        if (isChild && string.Equals(className ?? "", ChildHookClass, StringComparison.OrdinalIgnoreCase)) {
            return 0;
        }
        if (!isChild) {
            return 1;
        }
        return 2;
    }

    /// <summary>
    /// Among the windows of pid that pass IsMainGameWindow, picks the one with the largest
    /// rectangle. If none qualifies, it falls back to the process's MainWindowHandle, and it
    /// returns zero when that is also absent or the process has exited.
    /// </summary>
    public static IntPtr FindGameWindowForPid(uint pid) {
        if (pid == 0) {
            return IntPtr.Zero;
        }
        IntPtr found = IntPtr.Zero;
        int bestArea = 0;
        WinManager.EnumWindows(delegate (IntPtr hWnd, IntPtr lParam) {
            uint wpid;
            WinManager.GetWindowThreadProcessId(hWnd, out wpid);
            if (wpid != pid) { return true; }
            StringBuilder title = new StringBuilder(256);
            WinManager.GetWindowTextW(hWnd, title, title.Capacity);
            StringBuilder cls = new StringBuilder(256);
            WinManager.GetClassNameW(hWnd, cls, cls.Capacity);
            WinManager.RECT rect;
            if (!WinManager.GetWindowRect(hWnd, out rect)) { return true; }
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            // 4 is GW_OWNER, so hasOwner is true for owned windows.
            bool hasOwner = WinManager.GetWindow(hWnd, 4u) != IntPtr.Zero;
            bool visible = WinManager.IsWindowVisible(hWnd);
            if (!WinManager.IsMainGameWindow(title.ToString(), cls.ToString(), hasOwner, visible, w, h)) {
                return true;
            }
            int area = w * h;
            if (area > bestArea) {
                bestArea = area;
                found = hWnd;
            }
            return true;
        }, IntPtr.Zero);
        if (found != IntPtr.Zero) {
            return found;
        }
        // GetProcessById throws when the PID no longer exists; that is swallowed and treated as
        // not found.
        try {
            using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)pid)) {
                if (p != null && p.MainWindowHandle != IntPtr.Zero) {
                    return p.MainWindowHandle;
                }
            }
        } catch (Exception) { }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns true only when the window answers with exactly 1; detail carries the raw reply or
    /// the failure text. lpData needs an unmanaged pointer, so the payload is copied into CoTaskMem
    /// for the synchronous send.
    /// </summary>
    public static bool TrySendToHwnd(IntPtr hWnd, string user, string pass, string charName, out string detail) {
        detail = "";
        if (hWnd == IntPtr.Zero || !WinManager.IsWindow(hWnd)) {
            detail = "無效的遊戲視窗句柄";
            return false;
        }
        byte[] payload = PackLoginPayload96(user, pass, charName);
        IntPtr buf = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(payload.Length);
        try {
            System.Runtime.InteropServices.Marshal.Copy(payload, 0, buf, payload.Length);
            WinManager.COPYDATASTRUCT cds = new WinManager.COPYDATASTRUCT();
            cds.dwData = new IntPtr((long)MAGIC_MIDEVAN1);
            cds.cbData = payload.Length;
            cds.lpData = buf;
            IntPtr result;
            // A zero return means timeout or failure. With SMTO_ABORTIFHUNG, a hung window fails
            // right away instead of using up the 3000 ms.
            IntPtr ok = WinManager.SendMessageTimeout(
                hWnd,
                74, // WM_COPYDATA
                IntPtr.Zero,
                ref cds,
                2u, // SMTO_ABORTIFHUNG
                3000u,
                out result);
            if (ok == IntPtr.Zero) {
                detail = "WM_COPYDATA 逾時或失敗";
                return false;
            }
            detail = "res=" + result.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture);
            return result.ToInt64() == 1;
        } finally {
            // The managed array and the unmanaged copy are both zeroed before release, even when
            // the send throws, so the credentials do not linger in memory.
            Array.Clear(payload, 0, payload.Length);
            for (int i = 0; i < 96; i++) {
                System.Runtime.InteropServices.Marshal.WriteByte(buf, i, 0);
            }
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buf);
        }
    }

    /// <summary>
    /// A candidate gathered during enumeration. Area stays 0 when the rectangle is unavailable or
    /// empty, which sorts it last within its rank.
    /// </summary>
    private sealed class IpcCand {
        public IntPtr Hwnd;
        public string ClassName;
        public bool IsChild;
        public int Area;
    }

    private static void AddCand(List<IpcCand> into, IntPtr hWnd, bool isChild) {
        if (hWnd == IntPtr.Zero || !WinManager.IsWindow(hWnd)) { return; }
        StringBuilder sb = new StringBuilder(256);
        WinManager.GetClassNameW(hWnd, sb, sb.Capacity);
        WinManager.RECT r;
        int area = 0;
        if (WinManager.GetWindowRect(hWnd, out r)) {
            int cw = r.Right - r.Left;
            int ch = r.Bottom - r.Top;
            if (cw > 0 && ch > 0) {
                area = cw * ch;
            }
        }
        into.Add(new IpcCand {
            Hwnd = hWnd,
            ClassName = sb.ToString(),
            IsChild = isChild,
            Area = area,
        });
    }

    /// <summary>
    /// Collects every top-level window of pid plus the windows EnumChildWindows yields under each,
    /// sorts them by rank and then by descending area, and tries each in turn. It stops at the
    /// first window that replies 1. On failure, detail says whether an EDIT child was tried and
    /// gives the last per-window result.
    /// </summary>
    public static bool TryDeliverToPid(uint pid, string user, string pass, string charName, out string detail) {
        detail = "";
        if (pid == 0) {
            detail = "尚未發現遊戲 PID";
            return false;
        }
        List<IpcCand> cands = new List<IpcCand>();
        WinManager.EnumWindows(delegate (IntPtr hWnd, IntPtr lParam) {
            uint wpid;
            WinManager.GetWindowThreadProcessId(hWnd, out wpid);
            if (wpid != pid) { return true; }
            AddCand(cands, hWnd, false);
            WinManager.EnumChildWindows(hWnd, delegate (IntPtr child, IntPtr lp2) {
                AddCand(cands, child, true);
                return true;
            }, IntPtr.Zero);
            return true;
        }, IntPtr.Zero);

        // SendAsyncAfterLaunch searches for this exact text to tell "no window yet" apart from
        // other failures, so editing it changes that logic.
        if (cands.Count == 0) {
            detail = "找不到該 PID 的視窗";
            return false;
        }

        cands.Sort(delegate (IpcCand a, IpcCand b) {
            int ra = IpcTargetRank(a.ClassName, a.IsChild);
            int rb = IpcTargetRank(b.ClassName, b.IsChild);
            if (ra != rb) { return ra - rb; }
            // Within equal rank, the larger window comes first.
            return b.Area - a.Area;
        });

        string lastDetail = "";
        bool hadEditChild = false;
        foreach (IpcCand c in cands) {
            if (c.IsChild && string.Equals(c.ClassName, ChildHookClass, StringComparison.OrdinalIgnoreCase)) {
                hadEditChild = true;
            }
            string d;
            if (TrySendToHwnd(c.Hwnd, user, pass, charName, out d)) {
                detail = (c.IsChild ? "child " : "top ") + c.ClassName + " " + d;
                return true;
            }
            lastDetail = (c.IsChild ? "child " : "top ") + c.ClassName + " " + d;
        }
        detail = (hadEditChild ? "已試 EDIT 子視窗但仍未 res=1" : "未見 EDIT 子視窗") + " (" + lastDetail + ")";
        return false;
    }

    // Post-launch: find the new game PID and its window, retrying for up to
    // 60 s, then send credentials with NO ENTER.
    public static void SendAsyncAfterLaunch(
        uint directPid,
        string gameDir,
        IList<uint> beforePids,
        string user,
        string pass,
        string charName,
        Log log)
    {
        // Runs on a thread-pool thread so the caller is not blocked by the loop of up to 60 s;
        // exceptions end the attempt and are only logged.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate (object _unused) {
            try {
                uint pid = directPid;
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                bool ok = false;
                string detail = "";
                bool everFocused = false;
                while (DateTime.UtcNow < deadline) {
                    // With no directPid, the first game PID under gameDir that is absent from
                    // beforePids is adopted. Here isNew is true for PIDs that were already
                    // running. Once pid is set, it is never chosen again.
                    if (pid == 0 && !string.IsNullOrEmpty(gameDir)) {
                        List<uint> after = WinManager.GamePids(gameDir);
                        foreach (uint ap in after) {
                            bool isNew = false;
                            if (beforePids != null) {
                                foreach (uint bp in beforePids) {
                                    if (bp == ap) { isNew = true; break; }
                                }
                            }
                            if (!isNew) {
                                pid = ap;
                                break;
                            }
                        }
                    }
                    // everFocused becomes true once a window for pid is found, or once delivery
                    // fails for any reason other than no windows. It only selects which timeout
                    // warning is logged.
                    if (pid > 0) {
                        IntPtr hw = FindGameWindowForPid(pid);
                        if (hw != IntPtr.Zero) {
                            everFocused = true;
                        }
                        ok = TryDeliverToPid(pid, user, pass, charName, out detail);
                        if (ok) { break; }
                        if (detail.IndexOf("找不到該 PID 的視窗", StringComparison.Ordinal) < 0) {
                            everFocused = true;
                        }
                    }
                    // 400 ms between attempts gives roughly 150 tries before the deadline.
                    System.Threading.Thread.Sleep(400);
                }
                if (log != null) {
                    if (ok) {
                        log.Say("安全 IPC 自動登入已確認 res=1 (PID " + pid + ", " + detail + ")");
                    } else if (!everFocused) {
                        log.Say("WARN 安全 IPC 自動登入逾時：找不到遊戲視窗");
                    } else {
                        log.Say("WARN 安全 IPC 自動登入逾時：MIDEVAN1 未回 res=1 (" + detail + ")");
                    }
                }
            } catch (Exception ex) {
                if (log != null) {
                    log.Say("WARN 安全 IPC 自動登入例外：" + ex.Message);
                }
            }
        });
    }
}

/// <summary>
/// Per-PID binding. OfflineSinceUtc is null while the PID is online, blocked or reset, and is set
/// the first time Evaluate sees the PID offline. PIDs with the same CooldownKey share one relaunch
/// cooldown.
/// </summary>
public sealed class RelaunchTrackedPid {
    public uint Pid;
    public DateTime? OfflineSinceUtc;
    public int AccountIdx = -1;
    public string AccountName = "";
    public string CooldownKey = "";
}

/// <summary>
/// A launch whose PID was not yet known. ObservePids binds it to the next untracked PID, or drops
/// it once it is older than PendingTtlSec.
/// </summary>
public sealed class RelaunchPendingLaunch {
    public int AccountIdx;
    public string AccountName;
    public string CooldownKey;
    public DateTime RequestedUtc;
}

/// <summary>
/// Output of Evaluate. Evaluate returns null instead when nothing should be relaunched this round.
/// </summary>
public sealed class RelaunchDecision {
    public bool ShouldRelaunch;
    public uint TargetPid;
    public int AccountIdx;
    public string AccountName;
    public string CooldownKey;
    public bool ShouldCloseDead;
    public double OfflineSeconds;
}

/// <summary>
/// tracked maps live PIDs to their bindings. manualClosed and handledDead keep a PID from relaunch
/// until it leaves the PID list. lastRelaunchByKey and lastGlobalRelaunchUtc enforce the per-key
/// and global spacing between relaunches.
/// </summary>
public sealed class AutoRelaunchManager {
    /// <summary>
    /// Evaluate relaunches nothing while this many or more game PIDs are running.
    /// </summary>
    public const int MaxGameProcesses = 6;
    public const int MinGlobalIntervalSec = 5;
    public const int PendingTtlSec = 30;

    private readonly Dictionary<uint, RelaunchTrackedPid> tracked = new Dictionary<uint, RelaunchTrackedPid>();
    private readonly Queue<RelaunchPendingLaunch> pending = new Queue<RelaunchPendingLaunch>();
    private readonly Dictionary<uint, bool> manualClosed = new Dictionary<uint, bool>();
    private readonly Dictionary<uint, bool> handledDead = new Dictionary<uint, bool>();
    private readonly Dictionary<string, DateTime> lastRelaunchByKey = new Dictionary<string, DateTime>();
    private DateTime lastGlobalRelaunchUtc = DateTime.MinValue;
    private int nextAnonSlot = 1;

    /// <summary>
    /// Binding order is: directPid if given; otherwise the first PID in afterPids that was not in
    /// beforePids and is neither tracked nor manually closed; otherwise a pending request for
    /// ObservePids to match later. An empty cooldownKey becomes "acc:&lt;idx&gt;" or a fresh
    /// "anon:&lt;n&gt;", so anonymous launches never share a cooldown.
    /// </summary>
    public void RegisterLaunch(
        IList<uint> beforePids,
        IList<uint> afterPids,
        uint directPid,
        int accountIdx,
        string accountName,
        string cooldownKey,
        DateTime nowUtc) {
        string ck = cooldownKey;
        if (string.IsNullOrEmpty(ck)) {
            ck = accountIdx >= 0 ? "acc:" + accountIdx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "anon:" + (nextAnonSlot++).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        string name = accountName ?? "";
        if (directPid > 0) {
            BindPid(directPid, accountIdx, name, ck);
            return;
        }
        if (afterPids != null) {
            Dictionary<uint, bool> before = new Dictionary<uint, bool>();
            if (beforePids != null) {
                foreach (uint b in beforePids) { before[b] = true; }
            }
            foreach (uint p in afterPids) {
                if (!before.ContainsKey(p) && !tracked.ContainsKey(p) && !manualClosed.ContainsKey(p)) {
                    BindPid(p, accountIdx, name, ck);
                    return;
                }
            }
        }
        RelaunchPendingLaunch pend = new RelaunchPendingLaunch();
        pend.AccountIdx = accountIdx;
        pend.AccountName = name;
        pend.CooldownKey = ck;
        pend.RequestedUtc = nowUtc;
        pending.Enqueue(pend);
    }

    /// <summary>
    /// Rebinding clears the manual-close and handled-dead flags, which makes the PID eligible for
    /// relaunch again, and discards any running offline timer.
    /// </summary>
    private void BindPid(uint pid, int accountIdx, string accountName, string cooldownKey) {
        RelaunchTrackedPid info = new RelaunchTrackedPid();
        info.Pid = pid;
        info.AccountIdx = accountIdx;
        info.AccountName = accountName ?? "";
        info.CooldownKey = cooldownKey;
        info.OfflineSinceUtc = null;
        tracked[pid] = info;
        manualClosed.Remove(pid);
        handledDead.Remove(pid);
    }

    /// <summary>
    /// Unlike RegisterLaunch, every anonymous manual binding shares the key "anon:manual" and
    /// therefore one cooldown.
    /// </summary>
    public void BindWindowAccount(uint pid, int accountIdx, string accountName, string cooldownKey) {
        string ck = cooldownKey;
        if (string.IsNullOrEmpty(ck)) {
            ck = accountIdx >= 0 ? "acc:" + accountIdx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "anon:manual";
        }
        BindPid(pid, accountIdx, accountName ?? "", ck);
    }

    // Keep the PID↔account binding aligned with the live account name.
    public void SyncLiveWindowAccount(uint pid, string liveAccountName, AccountStore store) {
        // The live name is matched case-insensitively against stored accounts, and the stored
        // spelling is adopted. An unmatched or blank name gets the key "live:<pid>". Each call
        // rebinds, which also resets offline timing and the blocking flags.
        if (pid == 0) { return; }
        string live = (liveAccountName ?? "").Trim();
        int accountIdx = -1;
        if (live.Length > 0 && store != null && store.Items != null) {
            for (int i = 0; i < store.Items.Count; i++) {
                if (string.Equals(store.Items[i].User, live, StringComparison.OrdinalIgnoreCase)) {
                    accountIdx = i;
                    live = store.Items[i].User;
                    break;
                }
            }
        }
        string ck = accountIdx >= 0
            ? "acc:" + accountIdx.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "live:" + pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        BindPid(pid, accountIdx, live, ck);
    }

    /// <summary>
    /// Blocks relaunch of pid until it exits. Unlike MarkManualClosed, it only sets handledDead,
    /// which ResetOfflineTimers clears.
    /// </summary>
    public void SuppressAutoRelaunch(uint pid) {
        handledDead[pid] = true;
        RelaunchTrackedPid info;
        if (tracked.TryGetValue(pid, out info)) {
            info.OfflineSinceUtc = null;
        }
    }

    /// <summary>
    /// First expires pending requests older than PendingTtlSec from the front of the queue. It then
    /// binds each new PID that is neither tracked nor manually closed to the oldest pending
    /// request, or to a fresh anonymous key. Finally it drops every record for PIDs no longer
    /// present. Example: a request made at t=0 is discarded when observed at t=31.
    /// </summary>
    public void ObservePids(IList<uint> currentPids, DateTime nowUtc) {
        while (pending.Count > 0 && (nowUtc - pending.Peek().RequestedUtc).TotalSeconds > PendingTtlSec) {
            pending.Dequeue();
        }
        Dictionary<uint, bool> current = new Dictionary<uint, bool>();
        if (currentPids != null) {
            foreach (uint p in currentPids) {
                current[p] = true;
                if (!tracked.ContainsKey(p) && !manualClosed.ContainsKey(p)) {
                    if (pending.Count > 0) {
                        RelaunchPendingLaunch req = pending.Dequeue();
                        BindPid(p, req.AccountIdx, req.AccountName, req.CooldownKey);
                    } else {
                        // Untracked PIDs with no pending request are still tracked, so they can be
                        // relaunched anonymously.
                        BindPid(p, -1, "", "anon:" + (nextAnonSlot++).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        List<uint> gone = new List<uint>();
        foreach (uint k in tracked.Keys) {
            if (!current.ContainsKey(k)) { gone.Add(k); }
        }
        foreach (uint g in gone) { tracked.Remove(g); }
        List<uint> killedGone = new List<uint>();
        foreach (uint k in manualClosed.Keys) {
            if (!current.ContainsKey(k)) { killedGone.Add(k); }
        }
        foreach (uint g in killedGone) { manualClosed.Remove(g); }
        List<uint> deadGone = new List<uint>();
        foreach (uint k in handledDead.Keys) {
            if (!current.ContainsKey(k)) { deadGone.Add(k); }
        }
        foreach (uint g in deadGone) { handledDead.Remove(g); }
    }

    public RelaunchTrackedPid GetTrackedInfo(uint pid) {
        RelaunchTrackedPid info;
        return tracked.TryGetValue(pid, out info) ? info : null;
    }

    public void MarkManualClosed(uint pid) {
        manualClosed[pid] = true;
        RelaunchTrackedPid info;
        if (tracked.TryGetValue(pid, out info)) {
            info.OfflineSinceUtc = null;
        }
    }

    public bool IsManualClosed(uint pid) { return manualClosed.ContainsKey(pid); }

    /// <summary>
    /// Called when auto-relaunch is off. Clearing handledDead makes already-handled PIDs eligible
    /// again later, while manual closes stay.
    /// </summary>
    public void ResetOfflineTimers() {
        foreach (RelaunchTrackedPid info in tracked.Values) {
            info.OfflineSinceUtc = null;
        }
        handledDead.Clear();
    }

    /// <summary>
    /// Returns 0 for untracked PIDs, PIDs with no running timer, or a clock that went backwards.
    /// </summary>
    public double OfflineSecondsFor(uint pid, DateTime nowUtc) {
        RelaunchTrackedPid info;
        if (!tracked.TryGetValue(pid, out info) || !info.OfflineSinceUtc.HasValue) { return 0; }
        double s = (nowUtc - info.OfflineSinceUtc.Value).TotalSeconds;
        return s < 0 ? 0 : s;
    }

    // Two-phase relaunch: pick a single offline PID, return a decision.
    // The caller MUST re-read the PID's online flag via onlineByPid right
    // before calling ExecuteDecision; if the PID went back online or was
    // manually closed, the caller cancels the decision.
    public RelaunchDecision Evaluate(
        Cfg cfg,
        IList<uint> currentPids,
        IDictionary<uint, bool> onlineByPid,
        DateTime nowUtc) {
        // Observing first binds new PIDs and forgets vanished ones before the timers are touched.
        ObservePids(currentPids, nowUtc);
        if (cfg == null || !cfg.AutoRelaunch) {
            ResetOfflineTimers();
            return null;
        }
        if (currentPids == null || currentPids.Count == 0) {
            return null;
        }
        // A PID missing from onlineByPid counts as offline. An existing start time is kept, so
        // offline time accrues from the first offline observation.
        foreach (uint p in currentPids) {
            RelaunchTrackedPid info;
            if (!tracked.TryGetValue(p, out info)) { continue; }
            if (manualClosed.ContainsKey(p) || handledDead.ContainsKey(p)) {
                info.OfflineSinceUtc = null;
                continue;
            }
            bool online = onlineByPid != null && onlineByPid.ContainsKey(p) && onlineByPid[p];
            if (online) {
                info.OfflineSinceUtc = null;
            } else if (!info.OfflineSinceUtc.HasValue) {
                info.OfflineSinceUtc = nowUtc;
            }
        }
        // The timers are updated before these limits are checked, so offline time keeps accruing
        // while relaunch is held back.
        if (currentPids.Count >= MaxGameProcesses) {
            return null;
        }
        if (lastGlobalRelaunchUtc != DateTime.MinValue && (nowUtc - lastGlobalRelaunchUtc).TotalSeconds < MinGlobalIntervalSec) {
            return null;
        }
        // delay is the minimum offline time before a PID qualifies; cooldown is the minimum gap
        // between relaunches with the same key.
        int delay = Cfg.ClampAutoRelaunchDelay(cfg.AutoRelaunchDelaySec);
        int cooldown = Cfg.ClampAutoRelaunchCooldown(cfg.AutoRelaunchCooldownSec);
        RelaunchDecision best = null;
        foreach (uint p in currentPids) {
            if (manualClosed.ContainsKey(p) || handledDead.ContainsKey(p)) { continue; }
            if (onlineByPid != null && onlineByPid.ContainsKey(p) && onlineByPid[p]) { continue; }
            RelaunchTrackedPid info;
            if (!tracked.TryGetValue(p, out info) || !info.OfflineSinceUtc.HasValue) { continue; }
            double offSec = (nowUtc - info.OfflineSinceUtc.Value).TotalSeconds;
            if (offSec < delay) { continue; }
            DateTime lastKey;
            if (lastRelaunchByKey.TryGetValue(info.CooldownKey, out lastKey)) {
                if ((nowUtc - lastKey).TotalSeconds < cooldown) { continue; }
            }
            // The PID offline longest wins. For example, with delay 30, PIDs offline for 45 s and
            // 70 s both qualify, and the 70 s one is chosen.
            if (best == null || offSec > best.OfflineSeconds) {
                best = new RelaunchDecision();
                best.ShouldRelaunch = true;
                best.TargetPid = p;
                best.AccountIdx = info.AccountIdx;
                best.AccountName = info.AccountName;
                best.CooldownKey = info.CooldownKey;
                best.ShouldCloseDead = cfg.AutoRelaunchCloseDead;
                best.OfflineSeconds = offSec;
            }
        }
        return best;
    }

    // Re-confirms target is still offline and not manually closed; only
    // then closes the dead window and relaunches via the supplied callbacks.
    public bool ExecuteDecision(
        RelaunchDecision dec,
        DateTime nowUtc,
        Func<uint, bool> confirmStillOffline,
        Func<uint, bool> killProcess,
        Action<int, string> relaunchAction,
        Action<string> logLine) {
        if (dec == null || !dec.ShouldRelaunch) { return false; }
        if (manualClosed.ContainsKey(dec.TargetPid)) { return false; }
        if (handledDead.ContainsKey(dec.TargetPid)) { return false; }
        // A null callback counts as online, so the decision is cancelled. Cancelling resets the
        // offline timer, so the delay starts over.
        bool still = confirmStillOffline != null && confirmStillOffline(dec.TargetPid);
        if (!still) {
            RelaunchTrackedPid info;
            if (tracked.TryGetValue(dec.TargetPid, out info)) { info.OfflineSinceUtc = null; }
            if (logLine != null) { logLine("自動重開取消：PID " + dec.TargetPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 二次確認為在線狀態，絕不關閉在線視窗"); }
            return false;
        }
        if (dec.ShouldCloseDead && killProcess != null) {
            bool closed = killProcess(dec.TargetPid);
            if (logLine != null) { logLine("自動重開：關閉斷線視窗 PID " + dec.TargetPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + (closed ? " 成功" : " 已結束/略過")); }
        }
        // The PID is marked handled whether or not the kill succeeded, so it is not picked again.
        // Both timestamps are recorded before the relaunch callback runs.
        handledDead[dec.TargetPid] = true;
        lastGlobalRelaunchUtc = nowUtc;
        lastRelaunchByKey[dec.CooldownKey] = nowUtc;
        if (relaunchAction != null) { relaunchAction(dec.AccountIdx, dec.CooldownKey); }
        return true;
    }
}
}
