/*
 * Creates a hidden, zero-sized tool window placed off-screen that receives HUD action
 * notifications in two forms. One is a WM_COPYDATA message carrying an 80-byte versioned payload;
 * the other is a private window message with the game window handle in wParam and the action id in
 * lParam. Copy-data payloads are parsed by TryUnpackHudActionV2 and checked against the owning
 * process of the named window. Only then is the richer V2 callback invoked, or else the plain
 * callback. Dispose destroys the window handle once.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace IxdeVio
{
    public sealed class LauncherIpcWindow : NativeWindow, IDisposable
    {
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WM_COPYDATA = 0x004A;
        private const int WM_HUD_ACTION = 0x8554;
        private const uint HUD_MAGIC_V2 = 0x504B4F32u;
        private const int HUD_PAYLOAD_BYTES = 80;

        private readonly Action<IntPtr, int> onHudAction;
        private readonly HudActionV2Handler onHudActionV2;
        private bool disposed;

        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr pChangeFilterStruct);

        public LauncherIpcWindow(Action<IntPtr, int> onHudAction) : this(onHudAction, null) { }

        public LauncherIpcWindow(Action<IntPtr, int> onHudAction, HudActionV2Handler onHudActionV2)
        {
            this.onHudAction = onHudAction;
            this.onHudActionV2 = onHudActionV2;
            CreateParams cp = new CreateParams();
            cp.Caption = "IXDEVIO_IPC_W554";
            cp.Style = WS_POPUP;
            cp.ExStyle = WS_EX_TOOLWINDOW;
            cp.X = -32000;
            cp.Y = -32000;
            cp.Width = 0;
            cp.Height = 0;
            cp.Parent = IntPtr.Zero;
            CreateHandle(cp);
            try
            {
                // Adjusts the per-window message filter for the two messages this window handles;
                // a failing call is ignored.
                ChangeWindowMessageFilterEx(Handle, (uint)WM_HUD_ACTION, 1u, IntPtr.Zero);
                ChangeWindowMessageFilterEx(Handle, (uint)WM_COPYDATA, 1u, IntPtr.Zero);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Payload layout, read in machine byte order: bytes 0–3 hold the magic, 4–7 the action id
        /// (only 1..16 accepted), 8–11 a process id, 12–15 a 32-bit window handle, 16–46 a
        /// null-terminated ASCII action name, and 48–78 a character name decoded by WinManager. The
        /// magic must match both dwData and the first field. Outputs are reset first, but a false
        /// return from the range check leaves actionId holding the rejected value.
        /// </summary>
        public static bool TryUnpackHudActionV2(uint dwData, byte[] raw, out uint pid, out IntPtr gameHwnd,
            out int actionId, out string actName, out string chaName)
        {
            pid = 0;
            gameHwnd = IntPtr.Zero;
            actionId = 0;
            actName = "";
            chaName = "";
            if (dwData != HUD_MAGIC_V2 || raw == null || raw.Length < HUD_PAYLOAD_BYTES)
                return false;
            uint magic = BitConverter.ToUInt32(raw, 0);
            if (magic != HUD_MAGIC_V2)
                return false;
            actionId = (int)BitConverter.ToUInt32(raw, 4);
            if (actionId <= 0 || actionId > 16)
                return false;
            pid = BitConverter.ToUInt32(raw, 8);
            uint hwnd32 = BitConverter.ToUInt32(raw, 12);
            // A 32-bit process reinterprets the bits as a signed int, while a 64-bit one
            // zero-extends them, so 0x80001234 becomes 0x0000000080001234.
            gameHwnd = IntPtr.Size == 4 ? new IntPtr(unchecked((int)hwnd32)) : new IntPtr((long)hwnd32);
            int o = 16;
            int len = 0;
            while (len < 31 && raw[o + len] != 0) len++;
            if (len > 0) actName = System.Text.Encoding.ASCII.GetString(raw, o, len).Trim();
            chaName = WinManager.DecodeCp950NullTerminated(raw, 48, 31);
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA && m.LParam != IntPtr.Zero)
            {
                try
                {
                    var cds = (WinManager.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(WinManager.COPYDATASTRUCT));
                    // dwData is pointer-sized, and only its low 32 bits are compared with the
                    // magic.
                    uint data = (uint)((IntPtr)cds.dwData).ToInt64();
                    if (data == HUD_MAGIC_V2 && cds.cbData >= HUD_PAYLOAD_BYTES && cds.lpData != IntPtr.Zero)
                    {
                        // Exactly 80 bytes are copied even when cbData is larger; any extra bytes
                        // are ignored.
                        byte[] raw = new byte[HUD_PAYLOAD_BYTES];
                        Marshal.Copy(cds.lpData, raw, 0, HUD_PAYLOAD_BYTES);
                        uint pid; IntPtr ghw; int actionId; string act; string cha;
                        if (TryUnpackHudActionV2(data, raw, out pid, out ghw, out actionId, out act, out cha))
                        {
                            bool pidOk = true;
                            // The process check runs only when the handle names a live window and
                            // pid is non-zero. A window owned by a different process rejects the
                            // message, which then falls through to default handling with no
                            // callback.
                            if (ghw != IntPtr.Zero && WinManager.IsWindow(ghw) && pid > 0)
                            {
                                uint owner = 0;
                                WinManager.GetWindowThreadProcessId(ghw, out owner);
                                if (owner != 0 && owner != pid) pidOk = false;
                            }
                            if (pidOk)
                            {
                                // The V2 callback takes precedence, and Result 1 tells the sender
                                // the message was handled. An exception from either callback is
                                // swallowed by the catch, and the message goes to default handling
                                // instead.
                                if (onHudActionV2 != null) onHudActionV2(ghw, pid, actionId, act, cha);
                                else if (onHudAction != null) onHudAction(ghw, actionId);
                                m.Result = new IntPtr(1);
                                return;
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            // The legacy message is always answered with 1, even with no callback or when the
            // callback throws.
            if (m.Msg == WM_HUD_ACTION)
            {
                IntPtr gameHwnd = m.WParam;
                int actionId = m.LParam.ToInt32();
                if (onHudAction != null)
                {
                    try { onHudAction(gameHwnd, actionId); } catch (Exception) { }
                }
                m.Result = new IntPtr(1);
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (disposed) return;
            disposed = true;
            if (Handle != IntPtr.Zero)
            {
                try { DestroyHandle(); } catch (Exception) { }
            }
        }
    }
}
