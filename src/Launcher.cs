/*
 * Manages processes named "Game" and their top-level windows through Win32 calls. It also checks
 * the IPv4 TCP table to see whether each process holds an established connection to a gate port,
 * and edits a code-page-950 INI file. WinManager finds game PIDs, optionally limited to one
 * install folder, and lists their main-looking windows so they can be hidden, shown, minimised,
 * focused or pinned. It also packs an 80-byte HUD action payload and places popups relative to a
 * game window. KillOfflineGamePid asks TcpMonitor.OnlineByPid first and leaves a process with a
 * live gate connection running. GameSettings holds the INI as raw lines, so Load must run before
 * Get or Set reflect the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxdeVio {
// ------------------------------------------------------------ WinManager

public sealed class WinManager
{
    /// <summary>
    /// user32 imports for window enumeration, visibility, placement, hotkeys and foreground
    /// control.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr hWnd, EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassNameW(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] public static extern IntPtr FindWindowA(string lpClassName, string lpWindowName);

    /// <summary>
    /// ShowWindow command values as defined by Win32.
    /// </summary>
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;
    public const int SW_RESTORE = 9;
    public const int SW_MINIMIZE = 6;

    /// <summary>
    /// Snapshot of one window taken during enumeration; Visible and Minimized can go stale as soon
    /// as the window changes.
    /// </summary>
    public sealed class WinInfo
    {
        public IntPtr Hwnd;
        public uint Pid;
        public string Title;
        public bool Visible;
        public bool Minimized;
    }

    public delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    public static readonly IntPtr HWND_TOPMOST    = new IntPtr(-1);
    public static readonly IntPtr HWND_NOTOPMOST  = new IntPtr(-2);
    public const uint GW_OWNER = 4;
   public const int WM_COPYDATA = 0x004A;
    public const int WM_MIDEVAN_HUD_ACTION = 0x8554;
    /// <summary>
    /// The magic value fills the first four bytes of every payload built by
    /// BuildHudActionV2Payload, and HUD_V2_PAYLOAD_BYTES fixes that payload's length.
    /// </summary>
    public const uint HUD_COPYDATA_MAGIC = 0x504B4F32u;
    public const int HUD_V2_PAYLOAD_BYTES = 80;
    public const string HUD_IPC_TITLE = "IXDEVIO_IPC_W554";
    /// <summary>
    /// Action ids, written at offset 4 of the payload.
    /// </summary>
    public const int HUD_ACTION_VIP = 1;
    public const int HUD_ACTION_WHEEL = 2;
    public const int HUD_ACTION_SIGNIN = 3;
    public const int HUD_ACTION_AUCTION = 4;
    public const int HUD_ACTION_TOPUP_GIFT = 5;

    /// <summary>
    /// Modifier flags and virtual key for RegisterHotKey; WM_HOTKEY is the message a registered
    /// hotkey delivers.
    /// </summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    public const uint VK_H = 0x48;
    public const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// SetWindowPos flags; SetTopMost combines all three so only the z-order changes.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// With SendMessageTimeout this flag makes the call return instead of waiting on a hung
    /// receiver.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Mirrors the Win32 structure sent with WM_COPYDATA: a tag, a byte count and a pointer to the
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    /// <summary>
    /// Filled by GetWindowRect in screen coordinates; width is Right minus Left, height Bottom
    /// minus Top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    public static bool IsJunkGameTitle(string title, string className)
    {
        // Title and class are joined with a space and searched case-insensitively, so a marker in
        // either one matches; null parts count as empty. Example: title "Default IME" returns true
        // at the third check.
        string t = (title ?? "") + " " + (className ?? "");
        if (t.IndexOf("DIEmWin", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (t.IndexOf("MSCTFIME", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (t.IndexOf("Default IME", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (t.IndexOf("IME", StringComparison.OrdinalIgnoreCase) >= 0 &&
            t.IndexOf("MSCTF", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>主畫面：可見、無 owner、非系統假標題、尺寸合理。</summary>
    public static bool IsMainGameWindow(string title, string className, bool hasOwner, bool visible, int width, int height)
    {
        // Checks run in order and the first failure decides. Example: a visible, ownerless 640x480
        // window titled "Game" passes, while the same window at 150 wide fails the size check.
        if (!visible) return false;
        if (hasOwner) return false;
        if (IsJunkGameTitle(title, className)) return false;
        if (width < 200 || height < 200) return false;
        return true;
    }

    /// <summary>
    /// Builds an 80-byte payload in BitConverter's machine byte order. The magic sits at 0, the
    /// action id at 4, the pid at 8 and the window handle at 12. The ASCII action name fills 16 to
    /// 46 and the character name fills 48 to 78. Bytes 47 and 79 are never written and the array
    /// starts zeroed, so each name stays zero-terminated even at its 31-byte cap.
    /// </summary>
    public static byte[] BuildHudActionV2Payload(int actionId, uint pid, IntPtr gameHwnd, string actName, string chaName)
    {
        byte[] p = new byte[HUD_V2_PAYLOAD_BYTES];
        BitConverter.GetBytes(HUD_COPYDATA_MAGIC).CopyTo(p, 0);
        BitConverter.GetBytes((uint)actionId).CopyTo(p, 4);
        BitConverter.GetBytes(pid).CopyTo(p, 8);
        // Only the low 32 bits of the handle fit: ToInt64 followed by the uint cast drops the
        // upper half.
        BitConverter.GetBytes((uint)gameHwnd.ToInt64()).CopyTo(p, 12);
        if (!string.IsNullOrEmpty(actName))
        {
            // Encoding.ASCII turns any non-ASCII character into '?'.
            byte[] a = Encoding.ASCII.GetBytes(actName);
            int an = Math.Min(31, a.Length);
            Array.Copy(a, 0, p, 16, an);
        }
        if (!string.IsNullOrEmpty(chaName))
        {
            // The character name is encoded in code page 950, with UTF-8 used when that code page
            // cannot be loaded; the 31-byte cap counts bytes, not characters.
            Encoding e;
            try { e = Encoding.GetEncoding(950); }
            catch { e = Encoding.UTF8; }
            byte[] b = e.GetBytes(chaName);
            int cn = Math.Min(31, b.Length);
            Array.Copy(b, 0, p, 48, cn);
        }
        return p;
    }

    /// <summary>
    /// Accepts an optional "0x" prefix and an even number of hex digits, at most 128 (64 bytes);
    /// surrounding whitespace is trimmed. Example: "0x0A1B" becomes h = "0A1B" and yields {0x0A,
    /// 0x1B}, while "ABC" fails for odd length. raw stays null on any failure.
    /// </summary>
    public static bool TryDecodeHexBytes(string hex, out byte[] raw)
    {
        raw = null;
        if (string.IsNullOrEmpty(hex)) return false;
        string h = hex.Trim();
        if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            h = h.Substring(2);
        if (h.Length == 0 || (h.Length % 2) != 0 || h.Length > 128) return false;
        var b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++)
        {
            if (!byte.TryParse(h.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out b[i]))
                return false;
        }
        raw = b;
        return true;
    }

    /// <summary>
    /// Reads at most maxLen bytes from offset, or fewer near the end of src, and stops at the first
    /// zero byte. It decodes with code page 950, falls back to ASCII and trims. Example:
    /// {0x41,0x42,0,0x43} with offset 0 and maxLen 4 gives end = 2 and "AB". Null input, an
    /// out-of-range offset, a non-positive maxLen or a zero at offset all return "".
    /// </summary>
    public static string DecodeCp950NullTerminated(byte[] src, int offset, int maxLen)
    {
        if (src == null || offset < 0 || offset >= src.Length || maxLen <= 0) return "";
        int max = Math.Min(maxLen, src.Length - offset);
        int end = 0;
        while (end < max && src[offset + end] != 0) end++;
        if (end == 0) return "";
        try
        {
            return Encoding.GetEncoding(950).GetString(src, offset, end).Trim();
        }
        catch
        {
            return Encoding.ASCII.GetString(src, offset, end).Trim();
        }
    }

    public static Point ComputePopupLocation(IntPtr gameHwnd, Size popupSize, bool dockLeftOfMinimap)
    {
        // Starts centred in the primary screen's working area, or in a fixed 1280x800 rectangle
        // when there is no primary screen.
        Rectangle area = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1280, 800);
        int x = area.Left + Math.Max(0, (area.Width - popupSize.Width) / 2);
        int y = area.Top + Math.Max(0, (area.Height - popupSize.Height) / 2);

        RECT wr;
        if (gameHwnd != IntPtr.Zero && IsWindow(gameHwnd) && GetWindowRect(gameHwnd, out wr))
        {
            int w = wr.Right - wr.Left;
            int h = wr.Bottom - wr.Top;
            // Windows smaller than 300x200 are ignored and the screen-centred position is kept.
            // Otherwise the working area switches to the monitor holding the game window.
            if (w >= 300 && h >= 200)
            {
                Rectangle wrRect = new Rectangle(wr.Left, wr.Top, w, h);
                area = Screen.FromRectangle(wrRect).WorkingArea;
                // Docking happens only when the window is wide enough for the popup plus a scaled
                // margin; otherwise the popup is centred on the window. Example: a window at Left
                // 100 and 1000 wide, with a 300-wide popup, centres at x = 100 + 350 = 450.
                if (dockLeftOfMinimap && w >= popupSize.Width + UiScale.S(180))
                {
                    x = wr.Right - popupSize.Width - UiScale.S(160);
                    y = wr.Top + UiScale.S(46);
                }
                else
                {
                    x = wr.Left + (w - popupSize.Width) / 2;
                    y = wr.Top + (h - popupSize.Height) / 2;
                }
            }
        }

        // Right and bottom edges are clamped first, then left and top. A popup larger than the
        // area therefore ends up aligned to the area's left and top.
        if (x + popupSize.Width > area.Right) x = area.Right - popupSize.Width;
        if (y + popupSize.Height > area.Bottom) y = area.Bottom - popupSize.Height;
        if (x < area.Left) x = area.Left;
        if (y < area.Top) y = area.Top;
        return new Point(x, y);
    }

    /// <summary>
    /// Matches processes by the name "Game". When exeDir is given, only those whose executable
    /// folder equals exeDir are kept, compared as full paths and case-insensitively. A process
    /// whose MainModule cannot be read is skipped by the empty catch. Each Process object is
    /// disposed whether or not it was kept.
    /// </summary>
    public static List<uint> GamePids(string exeDir)
    {
        var result = new List<uint>();
        foreach (var p in Process.GetProcessesByName("Game"))
        {
            try
            {
                if (exeDir != null && exeDir.Length > 0)
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(p.MainModule.FileName));
                    if (!string.Equals(dir, Path.GetFullPath(exeDir), StringComparison.OrdinalIgnoreCase)) continue;
                }
                result.Add((uint)p.Id);
            }
            catch { }
            finally { try { p.Dispose(); } catch (Exception) {} }
        }
        return result;
    }

    public static List<WinInfo> GameWindows(string exeDir)
    {
        // Uses the PID set from GamePids. EnumWindows visits top-level windows only, so child
        // windows are never listed here.
        var want = new Dictionary<uint, bool>();
        foreach (uint pid in GamePids(exeDir)) want[pid] = true;
        var result = new List<WinInfo>();
        var seen = new Dictionary<IntPtr, bool>();
        EnumWindows((hWnd, lParam) =>
        {
            uint pid;
            GetWindowThreadProcessId(hWnd, out pid);
            // Every branch returns true, so enumeration always runs over all top-level windows.
            if (!want.ContainsKey(pid)) return true;
            var sb = new StringBuilder(256);
            GetWindowTextW(hWnd, sb, sb.Capacity);
            string title = sb.ToString();
            var cls = new StringBuilder(256);
            GetClassNameW(hWnd, cls, cls.Capacity);
            RECT r;
            // A window whose rectangle cannot be read is left out.
            if (!GetWindowRect(hWnd, out r)) return true;
            bool hasOwner = GetWindow(hWnd, GW_OWNER) != IntPtr.Zero;
            // Hidden and minimised windows are listed too, so ShowAll can bring them back. A
            // minimised window's rectangle is only its caption, so its size is not checked.
            bool minimized = IsIconic(hWnd);
            // visible is passed as true so hidden windows still qualify; their real visibility is
            // stored in WinInfo.Visible.
            bool looksLikeMain = IsMainGameWindow(title, cls.ToString(), hasOwner,
                true, minimized ? 200 : r.Right - r.Left, minimized ? 200 : r.Bottom - r.Top);
            if (!looksLikeMain) return true;
            // seen keeps each handle to one entry in the result.
            if (seen.ContainsKey(hWnd)) return true;
            seen[hWnd] = true;
            result.Add(new WinInfo { Hwnd = hWnd, Pid = pid, Title = title, Visible = IsWindowVisible(hWnd), Minimized = minimized });
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Records hWnd, then recurses into child windows of the same pid. EnumChildWindows already
    /// visits all descendants, and each recursive call visits them again, so seen ensures each
    /// handle is added once.
    /// </summary>
    static void CollectTree(IntPtr hWnd, uint pid, List<WinInfo> result, Dictionary<IntPtr, bool> seen)
    {
        if (seen.ContainsKey(hWnd)) return;
        seen[hWnd] = true;
        var info = new WinInfo
        {
            Hwnd = hWnd,
            Pid = pid,
        };
        var sb = new StringBuilder(512);
        GetWindowTextW(hWnd, sb, sb.Capacity);
        info.Title = sb.ToString();
        info.Visible = IsWindowVisible(hWnd);
        info.Minimized = IsIconic(hWnd);
        result.Add(info);
        EnumChildWindows(hWnd, (child, lParam2) =>
        {
            uint cPid;
            GetWindowThreadProcessId(child, out cPid);
            if (cPid == pid) CollectTree(child, pid, result, seen);
            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// Only visible windows are hidden. ShowWindow returns whether the window was visible before,
    /// so the count reflects windows it actually hid.
    /// </summary>
    public static int HideAll(string exeDir)
    {
        int n = 0;
        foreach (var w in GameWindows(exeDir))
        {
            if (!w.Visible) continue;
            if (ShowWindow(w.Hwnd, SW_HIDE)) n++;
        }
        return n;
    }

    /// <summary>
    /// Hidden windows are restored if minimised and otherwise shown, and visible minimised windows
    /// are restored. Unlike HideAll, each acted-on window is counted whatever ShowWindow returns.
    /// </summary>
    public static int ShowAll(string exeDir)
    {
        int n = 0;
        foreach (var w in GameWindows(exeDir))
        {
            if (!w.Visible)
            {
                if (w.Minimized) ShowWindow(w.Hwnd, SW_RESTORE);
                else ShowWindow(w.Hwnd, SW_SHOW);
                n++;
            }
            else if (w.Minimized)
            {
                ShowWindow(w.Hwnd, SW_RESTORE);
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Visible windows are minimised, including ones already minimised. ShowWindow reports previous
    /// visibility, so those also count.
    /// </summary>
    public static int MinimizeAll(string exeDir)
    {
        int n = 0;
        foreach (var w in GameWindows(exeDir))
        {
            if (!w.Visible) continue;
            if (ShowWindow(w.Hwnd, SW_MINIMIZE)) n++;
        }
        return n;
    }

    public static void SetTopMost(IntPtr hWnd, bool on)
    {
        // The zero position and size are ignored because of the NOMOVE and NOSIZE flags;
        // activation is left unchanged as well.
        SetWindowPos(hWnd, on ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    public static void FocusWindow(IntPtr hWnd)
    {
        // A minimised window is restored first so it does not stay iconic when brought forward.
        // Windows may still refuse the SetForegroundWindow request under its foreground rules.
        if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
        SetForegroundWindow(hWnd);
    }

    /// <summary>
    /// Same name and folder test as GamePids, but an exception from MainModule propagates to the
    /// caller's catch blocks.
    /// </summary>
    static bool IsGameProcess(Process p, string exeDir)
    {
        if (p == null) return false;
        if (!string.Equals(p.ProcessName, "Game", StringComparison.OrdinalIgnoreCase)) return false;
        if (exeDir != null && exeDir.Length > 0)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(p.MainModule.FileName));
            if (!string.Equals(dir, Path.GetFullPath(exeDir), StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// The TCP check runs before the process is even opened, so a process online on the gate port
    /// is never killed. If the snapshot throws, nothing is killed. A pid with no established
    /// connection to gatePort counts as offline. detail reports the outcome as a short code or an
    /// exception message.
    /// </summary>
    public static bool KillOfflineGamePid(uint pid, string exeDir, int gatePort, out string detail)
    {
        detail = "";
        try
        {
            var online = TcpMonitor.OnlineByPid(gatePort, new List<uint> { pid });
            if (online.ContainsKey(pid) && online[pid])
            {
                detail = "online_abort";
                return false;
            }
        }
        catch (Exception ex)
        {
            detail = "tcp_check_error:" + ex.Message;
            return false;
        }
        Process p = null;
        try
        {
            p = Process.GetProcessById((int)pid);
            if (!IsGameProcess(p, exeDir))
            {
                detail = "not_game_exe";
                return false;
            }
            p.Kill();
            // Waits up to 2 seconds and reports "killed" without checking whether the wait
            // finished.
            p.WaitForExit(2000);
            detail = "killed";
            return true;
        }
        catch (ArgumentException)
        {
            detail = "already_exited";
            return false;
        }
        catch (InvalidOperationException)
        {
            detail = "already_exited";
            return false;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
        finally
        {
            if (p != null)
            {
                try { p.Dispose(); } catch (Exception) {}
            }
        }
    }

    /// <summary>
    /// Tries a polite close first: CloseMainWindow sends the close request, then waits 600 ms. If
    /// the process is still running, it is killed and given 2 seconds. Returns true also when the
    /// process is already gone, and false only for a non-game process or another error.
    /// </summary>
    public static bool CloseGamePidManual(uint pid, string exeDir)
    {
        Process p = null;
        try
        {
            p = Process.GetProcessById((int)pid);
            if (!IsGameProcess(p, exeDir)) return false;
            try
            {
                if (p.CloseMainWindow() && p.WaitForExit(600))
                    return true;
            }
            catch (Exception) { }
            if (!p.HasExited)
            {
                p.Kill();
                p.WaitForExit(2000);
            }
            return true;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (p != null)
            {
                try { p.Dispose(); } catch (Exception) {}
            }
        }
    }
}

// ------------------------------------------------------------ TcpMonitor

public sealed class TcpMonitor
{
    /// <summary>
    /// With AF_INET and TCP_TABLE_OWNER_PID_ALL, the call returns a count DWORD followed by one
    /// 24-byte row per IPv4 connection, each holding state, local address and port, remote address
    /// and port, and owning pid.
    /// </summary>
    [DllImport("iphlpapi.dll")] static extern uint GetExtendedTcpTable(
        byte[] buf, ref int size, bool order, int af, int tableClass, int reserved);
    public const int TCP_TABLE_OWNER_PID_ALL = 5;
    public const int AF_INET = 2;
    public const int MIB_TCP_STATE_ESTAB = 5;
    public const uint ERROR_INSUFFICIENT_BUFFER = 122;

    public sealed class Row
    {
        public int State;
        public uint LocalAddr;
        public int LocalPort;
        public uint RemoteAddr;
        public int RemotePort;
        public uint Pid;
    }

    static int Ntohs(uint raw)
    {
        // The port arrives in network byte order in the low 16 bits, so the two low bytes are
        // swapped. Example: raw 0x0000901F gives 0x1F00 | 0x90 = 0x1F90, which is 8080.
        return ((int)(raw & 0xFF) << 8) | (int)((raw >> 8) & 0xFF);
    }

    public static List<Row> Snapshot()
    {
        var rows = new List<Row>();
        int buf = 0;
        // The first call, with no buffer, only reports the needed size into buf; 64 KB is used if
        // no size comes back.
        GetExtendedTcpTable(null, ref buf, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (buf <= 0) buf = 64 * 1024;
        byte[] data;
        uint r;
        // A table that grew since the size was reported fails with ERROR_INSUFFICIENT_BUFFER and
        // the new size in buf, so the fill is tried again at that size.
        do
        {
            data = new byte[buf];
            r = GetExtendedTcpTable(data, ref buf, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        } while (r == ERROR_INSUFFICIENT_BUFFER);
        // Any other non-zero result yields an empty list. Callers then see no connections at all.
        if (r != 0) return rows;
        // The row count comes from the first DWORD. The loop also stops at the byte count in buf,
        // so a short table is never read past its data. Addresses are kept in the raw order read.
        int n = BitConverter.ToInt32(data, 0);
        const int rowSize = 24;
        for (int i = 0, off = 4; i < n && off + rowSize <= buf; i++, off += rowSize)
        {
            var row = new Row();
            row.State = BitConverter.ToInt32(data, off);
            row.LocalAddr = BitConverter.ToUInt32(data, off + 4);
            row.LocalPort = Ntohs(BitConverter.ToUInt32(data, off + 8));
            row.RemoteAddr = BitConverter.ToUInt32(data, off + 12);
            row.RemotePort = Ntohs(BitConverter.ToUInt32(data, off + 16));
            row.Pid = BitConverter.ToUInt32(data, off + 20);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>strict per-Game-PID online check against a specific gate port</summary>
    public static Dictionary<uint, bool> OnlineByPid(int gatePort, List<uint> pids)
    {
        // Every requested pid starts as false, and duplicates collapse into one key. A pid turns
        // true when any established IPv4 connection it owns has remote port gatePort. Example:
        // pids {10, 20} with one established row for pid 20 to the gate port give {10: false, 20:
        // true}.
        var dict = new Dictionary<uint, bool>();
        foreach (uint p in pids) dict[p] = false;
        foreach (var r in Snapshot())
        {
            if (r.State != MIB_TCP_STATE_ESTAB) continue;
            if (r.RemotePort != gatePort) continue;
            if (!dict.ContainsKey(r.Pid)) continue;
            dict[r.Pid] = true;
        }
        return dict;
    }
}

// ------------------------------------------------------------ GameSettings

/// <summary>Line-based INI, keyed on [section] / key=value pairs.
/// Backup .bak is written only when the destination already exists.</summary>
public sealed class GameSettings
{
    public readonly string IniPath;
    /// <summary>
    /// Key holds each line's raw text as read, and Value holds the lower-cased section it falls
    /// under. FindLine and Set rescan the headers from Key rather than relying on Value.
    /// </summary>
    readonly List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();

    public GameSettings(string iniPath) { IniPath = iniPath; }

    public void Load()
    {
        // Cleared first, so a missing file leaves the settings empty and Save would write only
        // what Set adds.
        lines.Clear();
        if (!File.Exists(IniPath)) return;
        // The file is read in the game's code page 950, as Save writes it, so text in it survives.
        foreach (string raw in File.ReadAllLines(IniPath, Encoding.GetEncoding(950)))
        {
            string trimmed = raw.Trim();
            // Header lines carry their own section name. Other lines inherit the previous line's
            // section, and lines before any header get "".
            string section = "";
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                section = trimmed.Substring(1, trimmed.Length - 2).Trim().ToLowerInvariant();
            else if (lines.Count > 0)
                section = lines[lines.Count - 1].Value;
            lines.Add(new KeyValuePair<string, string>(raw, section));
        }
    }

    /// <summary>
    /// Compares trimmed, lower-cased section and key names and returns the first match, so later
    /// duplicate keys are never seen. Lines without '=' or starting with '=' are skipped. Example:
    /// "[Video]" followed by " Width = 1024" matches ("video", "width").
    /// </summary>
    int FindLine(string section, string key)
    {
        string wantSec = section.Trim().ToLowerInvariant();
        string wantKey = key.Trim().ToLowerInvariant();
        string cur = "";
        for (int i = 0; i < lines.Count; i++)
        {
            string text = lines[i].Key;
            string trimmed = text.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                cur = trimmed.Substring(1, trimmed.Length - 2).Trim().ToLowerInvariant();
                continue;
            }
            int eq = text.IndexOf('=');
            if (eq <= 0) continue;
            string k = text.Substring(0, eq).Trim().ToLowerInvariant();
            if (cur == wantSec && k == wantKey) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns everything after the first '=', trimmed; "a=b=c" yields "b=c".
    /// </summary>
    public string Get(string section, string key, string def)
    {
        int idx = FindLine(section, key);
        if (idx < 0) return def;
        string text = lines[idx].Key;
        int eq = text.IndexOf('=');
        return text.Substring(eq + 1).Trim();
    }

    public int GetInt(string section, string key, int def)
    {
        // A missing key or text that int.TryParse rejects both give def.
        string v = Get(section, key, null);
        if (v == null) return def;
        int parsed;
        return int.TryParse(v.Trim(), out parsed) ? parsed : def;
    }

    /// <summary>
    /// For an existing key, the text up to and including '=' is kept, so the original key spelling
    /// and spacing survive; value is appended as given. Example: " Width = 1024" set to "800"
    /// becomes " Width =800".
    /// </summary>
    public void Set(string section, string key, string value)
    {
        int idx = FindLine(section, key);
        if (idx >= 0)
        {
            var found = lines[idx];
            string text = found.Key;
            int eq = text.IndexOf('=');
            string lhs = text.Substring(0, eq + 1);
            lines[idx] = new KeyValuePair<string, string>(lhs + value, lines[idx].Value);
            return;
        }
        string target = section.Trim();
        string lowerTarget = target.ToLowerInvariant();
        // sectAnchor ends on the last line under the last occurrence of the section, so a new key
        // goes at the end of that block, after any blank or comment lines in it.
        int sectAnchor = -1;
        string cur = "";
        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Key.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                cur = trimmed.Substring(1, trimmed.Length - 2).Trim().ToLowerInvariant();
            if (cur == lowerTarget) sectAnchor = i;
        }
        // The key is written exactly as passed, not trimmed or lower-cased.
        var entry = new KeyValuePair<string, string>(key + "=" + value, lowerTarget);
        if (sectAnchor >= 0)
        {
            lines.Insert(sectAnchor + 1, entry);
            return;
        }
        // When the section does not exist, a blank separator (only if the file has lines), a
        // header and the entry are appended at the end.
        if (lines.Count > 0) lines.Add(new KeyValuePair<string, string>("", lowerTarget));
        lines.Add(new KeyValuePair<string, string>("[" + target + "]", lowerTarget));
        lines.Add(entry);
    }

    public void SetInt(string section, string key, int value)
    {
        // Invariant culture keeps the digits plain, e.g. -5 is written as "-5".
        Set(section, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Save()
    {
        // The backup overwrites any earlier .bak and is taken before writing, so it holds the
        // previous file content.
        if (File.Exists(IniPath))
        {
            string backupPath = IniPath + ".bak";
            File.Copy(IniPath, backupPath, true);
        }
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            // Every line, including the last, is followed by CRLF.
            sb.Append(line.Key);
            sb.Append("\r\n");
        }
        // Written in code page 950 with CRLF endings.
        File.WriteAllText(IniPath, sb.ToString(), Encoding.GetEncoding(950));
    }
}
}
