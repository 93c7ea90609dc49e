/*
 * A borderless, always-on-top popup that shows the auction web page over a game window.
 * OpenForGame binds the window, places the popup next to it, reloads the shared session, resolves
 * the account and, when asked, navigates with the language and the account's token.
 * CloseAndReturnToGame hides the form and gives focus back to the bound window. Because the form
 * is hidden rather than closed, one instance is reused across opens. boundGameHwnd, activeUser and
 * currentUrl carry state between those calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxdeVio {
    /// <summary>遊戲內拍賣行彈窗；WebBrowser + 自訂頭欄；帳號取自共用的 VipSessionState；關閉時返回遊戲視窗。</summary>
    public sealed class InGameAuctionForm : Form {
        private readonly Cfg cfg;
        private readonly Log log;
        private readonly AccountStore accountStore;
        private readonly VipSessionState session;
        /// <summary>
        /// Set by each OpenForGame and read on close; zero means there is no window to give focus
        /// back to.
        /// </summary>
        private IntPtr boundGameHwnd = IntPtr.Zero;
        private string activeUser = "";
        private string currentUrl = "";

        private Panel headerBar;
        private Label lblTitle;
        private ThemedButton bCloseTop;
        private WebBrowser browser;

        public InGameAuctionForm(Cfg cfg, Log log, AccountStore accountStore, VipSessionState session) {
            this.cfg = cfg; this.log = log; this.accountStore = accountStore; this.session = session;
            BuildUi();
        }

        public string ActiveUserForTest { get { return activeUser; } }
        /// <summary>The last URL navigated to (with token and language), empty before any.</summary>
        public string CurrentUrl { get { return currentUrl; } }

        private void BuildUi() {
            var theme = UiTheme.Current;
            // Every size below is scaled by hand with UiScale.S, so form autoscaling is turned
            // off.
            AutoScaleMode = AutoScaleMode.None;
            Text = L10n.T("拍賣行", "Auction House");
            FormBorderStyle = FormBorderStyle.None;
            // TopMost together with no taskbar button keeps the popup over the game window without
            // adding a separate entry for it.
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // KeyPreview sends key presses to the form's KeyDown first, which lets Escape close
            // the popup from child controls that pass keys on.
            KeyPreview = true;
            BackColor = theme.BgDeep;
            Font = TopupGiftCatalog.PickFont(9f, FontStyle.Regular);
            ClientSize = new Size(UiScale.S(840), UiScale.S(600));
            // The accent frame is drawn one pixel inside the client edge, with a pen at least 1.5
            // wide; the header and browser are inset by 3 so it stays visible.
            Paint += (s, ea) => {
                var th = UiTheme.Current;
                using (Pen p = new Pen(th.Accent, Math.Max(1.5f, UiScale.Sf(2f)))) {
                    ea.Graphics.DrawRectangle(p, new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1));
                }
            };
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) { e.Handled = true; CloseAndReturnToGame(); }
            };

            int headerH = UiScale.S(38);
            headerBar = new Panel();
            headerBar.BackColor = theme.BgDeep;
            // Inset by 3 on each side to leave the frame showing; at scale 1 the header is 834
            // wide and 38 high.
            headerBar.Bounds = new Rectangle(3, 3, ClientSize.Width - 6, headerH);
            headerBar.Paint += (s, ea) => {
                var th = UiTheme.Current;
                Rectangle r = headerBar.ClientRectangle;
                using (LinearGradientBrush bg = new LinearGradientBrush(r, th.BgDeep, UiPaint.Mix(th.Panel, th.Accent, 0.14), LinearGradientMode.Horizontal)) ea.Graphics.FillRectangle(bg, r);
                using (Pen ln = new Pen(th.Accent, 1f)) ea.Graphics.DrawLine(ln, 0, r.Height - 1, r.Width, r.Height - 1);
            };
            Controls.Add(headerBar);

            int closeW = UiScale.S(32);
            bCloseTop = new ThemedButton();
            bCloseTop.Text = "✕";
            bCloseTop.Font = TopupGiftCatalog.PickFont(9f, FontStyle.Bold);
            // Right-aligned in the header: at scale 1 the x is 834 - 6 - 32 = 796 and the height
            // is 38 - 10 = 28.
            bCloseTop.Bounds = new Rectangle(headerBar.Width - UiScale.S(6) - closeW, UiScale.S(5), closeW, headerH - UiScale.S(10));
            bCloseTop.Click += delegate { CloseAndReturnToGame(); };
            headerBar.Controls.Add(bCloseTop);

            lblTitle = new Label();
            lblTitle.Text = L10n.T("🏛 拍賣行", "🏛 Auction House");
            lblTitle.Font = TopupGiftCatalog.PickFont(10.5f, FontStyle.Bold);
            lblTitle.ForeColor = theme.AccentGlow;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblTitle.AutoEllipsis = true;
            // The width is measured from the close button's left edge: at scale 1 it is 796 - 18 =
            // 778, so the label starting at 10 ends 8 pixels before the button.
            lblTitle.Bounds = new Rectangle(UiScale.S(10), 0, bCloseTop.Left - UiScale.S(18), headerH);
            headerBar.Controls.Add(lblTitle);

            WinDrag.Attach(headerBar);
            WinDrag.Attach(lblTitle);

            browser = new WebBrowser();
            // Script errors on the page are suppressed so no error dialogs pop up over the game.
            browser.ScriptErrorsSuppressed = true;
            browser.AllowWebBrowserDrop = false;
            // Fills the area under the header inside the 3-pixel frame, and the anchors make it
            // follow any resize of the form.
            browser.Bounds = new Rectangle(3, 3 + headerH, ClientSize.Width - 6, ClientSize.Height - 6 - headerH);
            browser.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(browser);
        }

        /// <summary>
        /// Shows the auction page for a game window. The account is the given user, else the one
        /// the shared session resolves for the window (window identity, pid, last active user).
        /// With autoFetch the page is loaded, carrying that account's stored token when it has
        /// one; without it the popup only resolves the account and shows.
        /// </summary>
        public void OpenForGame(IntPtr gameHwnd, string user, bool autoFetch) {
            // Stored before anything else, so closing returns to this window even when the page is
            // not fetched.
            boundGameHwnd = gameHwnd;
            Location = WinManager.ComputePopupLocation(gameHwnd, Size, false);
            // Reloaded on every open so accounts and tokens saved by other popups are seen.
            if (session != null) session.Load();
            string u = (user ?? "").Trim();
            // An explicit user always wins; the session is asked only when none is given, and a
            // null answer becomes an empty string.
            if (u.Length == 0 && session != null) u = (session.ResolveAccountForGameHwnd(gameHwnd, accountStore, null) ?? "").Trim();
            activeUser = u;
            // With no resolved account the title stays bare, without the dash suffix.
            lblTitle.Text = L10n.T("🏛 拍賣行", "🏛 Auction House") + (u.Length > 0 ? " — " + u : "");

            // Show is called only when the popup is hidden; BringToFront and Activate then raise
            // it over the game either way.
            if (!Visible) Show();
            BringToFront();
            Activate();
            // Without autoFetch the page and currentUrl stay as the previous open left them.
            if (!autoFetch) return;

            // The URL is the configured API base plus /auction.html, with a language parameter
            // added by AppendLangEnIfNeeded.
            string url = InGameWebPopupForm.AppendLangEnIfNeeded(cfg.ResolveApiBaseUrl() + "/auction.html");
            string tok;
            // A token is appended only when there is an account, a session and a non-empty stored
            // token; otherwise the page opens without one.
            if (u.Length > 0 && session != null && session.TryGetToken(u, out tok) && !string.IsNullOrEmpty(tok))
                url = InGameWebPopupForm.UrlWithToken(url, tok);
            // Recorded before Navigate, so CurrentUrl shows the attempted address even when
            // navigation throws.
            currentUrl = url;
            // A failed navigation is only logged, when a log exists, and the popup stays open.
            try { browser.Navigate(url); }
            catch (Exception ex) { if (log != null) log.Say("WARN 拍賣行頁面開啟失敗: " + ex.Message); }
        }

        public void CloseAndReturnToGame() {
            // The handle is copied before Hide, and focus is restored only when the window still
            // exists; focus errors are ignored. boundGameHwnd is not cleared, so a later close
            // targets the same window.
            IntPtr h = boundGameHwnd;
            Hide();
            if (h != IntPtr.Zero && WinManager.IsWindow(h)) {
                try { WinManager.FocusWindow(h); } catch (Exception) { }
            }
        }
    }
}
