/*
 * Shows one of three web event pages in a borderless, topmost popup placed over a game window,
 * with a draggable header that holds the title, a sign-in status label and buttons. OpenForAction
 * binds the game window, picks the page URL from the action id, and then takes one of three
 * sign-in paths: a token already in the session, a background login with a saved password, or
 * plain navigation. The token is kept in pendingToken and is added to the URL by UrlWithToken on
 * every navigation and refresh. OnDocumentCompleted passes the same token to InjectCompatAndToken
 * after each load, which also injects page styling and Promise/fetch shims. Escape and ✕ only hide
 * the form and give focus back to the game, so the same instance can be opened again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace IxdeVio {
    /// <summary>遊戲內活動彈窗（簽到 / 輪盤 / 儲值豪禮）；WebBrowser + 自訂頭欄；關閉時返回遊戲視窗。</summary>
    public sealed class InGameWebPopupForm : Form {
        private readonly Cfg cfg;
        private readonly Log log;
        private readonly AccountStore accountStore;
        private readonly VipSessionState session;
        private readonly WebRuntimeInfo runtimeInfo;
        /// <summary>
        /// Stays zero until OpenForAction runs; CloseAndReturnToGame focuses this handle only when
        /// it is non-zero and still a window.
        /// </summary>
        private IntPtr boundGameHwnd = IntPtr.Zero;
        /// <summary>
        /// OpenForAction maps 5 to the top-up gift page, 2 to the wheel page, and any other value
        /// to the sign-in page.
        /// </summary>
        private int currentActionId = 0;
        /// <summary>
        /// Stays empty until the first OpenForAction; the refresh and Edge buttons do nothing while
        /// it is empty.
        /// </summary>
        private string currentUrl = "";
        private string currentUser = "";
        /// <summary>
        /// Empty means no token, so UrlWithToken returns the URL unchanged and the injected script
        /// skips every token step.
        /// </summary>
        private string pendingToken = "";

        // 控件
        private Panel headerBar;
        private Label lblTitle;
        private Label lblAuthBadge;
        private ThemedButton bOpenEdge;
        private ThemedButton bRefresh;
        private ThemedButton bCloseTop;
        private WebBrowser browser;

        public InGameWebPopupForm(Cfg cfg, Log log, AccountStore accountStore, VipSessionState session) {
            this.cfg = cfg; this.log = log; this.accountStore = accountStore; this.session = session;
            // Detected once per form; an empty EdgeExePath hides the Edge button and leaves it out
            // of the header layout.
            this.runtimeInfo = WebRuntimeProbe.Detect();
            BuildUi();
        }

        /// <summary>依候選清單取第一個已安裝的字體，字級乘以縮放倍率。</summary>
        private static Font ScaledFont(float size, FontStyle style) {
            // The outer loop walks the installed families, so the first installed family matching
            // any candidate wins, which is not necessarily the first name in this list.
            string[] candidates = { "Microsoft JhengHei", "PMingLiU", "SimSun", "Segoe UI" };
            using (var fc = new System.Drawing.Text.InstalledFontCollection()) {
                foreach (var f in fc.Families) {
                    for (int i = 0; i < candidates.Length; i++) {
                        if (f.Name == candidates[i]) return new Font(f.Name, size * UiScale.FontMul, style);
                    }
                }
            }
            // Used when no candidate is installed; the size is still multiplied by
            // UiScale.FontMul.
            return new Font(SystemFonts.DefaultFont.Name, size * UiScale.FontMul, style);
        }

        public IntPtr BoundGameHwnd { get { return boundGameHwnd; } }
        public int CurrentActionId { get { return currentActionId; } }
        public string CurrentUrl { get { return currentUrl; } }
        public WebRuntimeInfo RuntimeInfo { get { return runtimeInfo; } }

        private void BuildUi() {
            var theme = UiTheme.Current;
            // All sizes below go through UiScale explicitly, and with AutoScaleMode off WinForms
            // does not rescale them a second time.
            AutoScaleMode = AutoScaleMode.None;
            Text = "遊戲活動視窗";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Lets the form's KeyDown handler see Escape before the focused child control does.
            KeyPreview = true;
            BackColor = theme.BgDeep;
            Font = ScaledFont(9f, FontStyle.Regular);
            ClientSize = new Size(UiScale.S(840), UiScale.S(600));
            // Draws an accent frame one pixel inside the client edge, at least 1.5 pixels wide;
            // the header and browser are inset 3 pixels so they leave room for it.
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
            // Inset 3 pixels on the top, left and right to match the frame; LayoutHeader uses the
            // same width, ClientSize.Width - 6.
            headerBar.Bounds = new Rectangle(3, 3, ClientSize.Width - 6, headerH);
            headerBar.Paint += (s, ea) => {
                var th = UiTheme.Current;
                Rectangle r = headerBar.ClientRectangle;
                using (LinearGradientBrush bg = new LinearGradientBrush(r, th.BgDeep, UiPaint.Mix(th.Panel, th.Accent, 0.14), LinearGradientMode.Horizontal)) ea.Graphics.FillRectangle(bg, r);
                using (Pen ln = new Pen(th.Accent, 1f)) ea.Graphics.DrawLine(ln, 0, r.Height - 1, r.Width, r.Height - 1);
            };
            Controls.Add(headerBar);

            lblTitle = new Label();
            lblTitle.Text = "活動頁面";
            lblTitle.Font = ScaledFont(10.5f, FontStyle.Bold);
            lblTitle.ForeColor = theme.AccentGlow;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            headerBar.Controls.Add(lblTitle);

            lblAuthBadge = new Label();
            lblAuthBadge.Text = "";
            lblAuthBadge.Font = ScaledFont(8.5f, FontStyle.Regular);
            lblAuthBadge.ForeColor = theme.TextDim;
            lblAuthBadge.BackColor = Color.Transparent;
            lblAuthBadge.TextAlign = ContentAlignment.MiddleRight;
            headerBar.Controls.Add(lblAuthBadge);

            bOpenEdge = new ThemedButton();
            bOpenEdge.Text = "Edge 視窗";
            bOpenEdge.Font = ScaledFont(8.5f, FontStyle.Regular);
            // LayoutHeader checks the same condition, so a hidden button gets no bounds and takes
            // no header space.
            bOpenEdge.Visible = runtimeInfo.EdgeExePath.Length > 0;
            bOpenEdge.Click += delegate { OpenInEdgeApp(); };
            headerBar.Controls.Add(bOpenEdge);

            bRefresh = new ThemedButton();
            bRefresh.Text = "重整";
            bRefresh.Font = ScaledFont(8.5f, FontStyle.Regular);
            bRefresh.Click += delegate {
                // Rebuilds the URL with the current pendingToken, so a token from a login that
                // finished after the first load is included in the refresh.
                if (browser != null && currentUrl.Length > 0) browser.Navigate(UrlWithToken(currentUrl, pendingToken));
            };
            headerBar.Controls.Add(bRefresh);

            bCloseTop = new ThemedButton();
            bCloseTop.Text = "✕";
            bCloseTop.Font = ScaledFont(9f, FontStyle.Bold);
            bCloseTop.Click += delegate { CloseAndReturnToGame(); };
            headerBar.Controls.Add(bCloseTop);

            // 標題列可拖曳移動
            WinDrag.Attach(headerBar);
            WinDrag.Attach(lblTitle);

            // Must run after every header control exists, because it sets the bounds of each one.
            LayoutHeader();

            // 主體 WebBrowser
            browser = new WebBrowser();
            browser.ScriptErrorsSuppressed = true;
            browser.AllowWebBrowserDrop = false;
            browser.WebBrowserShortcutsEnabled = true;
            // Fills the area below the header inside the 3-pixel frame; the four-side anchor makes
            // it resize with the form.
            browser.Bounds = new Rectangle(3, 3 + headerH, ClientSize.Width - 6, ClientSize.Height - 6 - headerH);
            browser.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            browser.DocumentCompleted += OnDocumentCompleted;
            Controls.Add(browser);
        }

        /// <summary>標題列按鈕由右向左：✕、重整、Edge；左側為標題，驗證標記填滿其餘寬度。</summary>
        private void LayoutHeader() {
            int w = ClientSize.Width - 6;
            int headerH = UiScale.S(38);
            int pad = UiScale.S(5);
            int btnH = headerH - UiScale.S(10);
            // right starts 6 scaled pixels from the header's right edge and moves left as each
            // button is placed, with a 6-pixel gap between buttons. If UiScale.S returns its
            // argument, w=834 gives ✕ at x=796, refresh at 738 and Edge at 650.
            int right = w - UiScale.S(6);

            int xXWidth = UiScale.S(32);
            right -= xXWidth;
            bCloseTop.Bounds = new Rectangle(right, pad, xXWidth, btnH);

            int refW = UiScale.S(52);
            right -= refW + UiScale.S(6);
            bRefresh.Bounds = new Rectangle(right, pad, refW, btnH);

            if (runtimeInfo.EdgeExePath.Length > 0) {
                int edgeW = UiScale.S(82);
                right -= edgeW + UiScale.S(6);
                bOpenEdge.Bounds = new Rectangle(right, pad, edgeW, btnH);
            }

            int titleW = UiScale.S(200);
            lblTitle.Bounds = new Rectangle(UiScale.S(10), 0, titleW, headerH);
            int badgeX = lblTitle.Right + UiScale.S(8);
            // The badge runs from just past the title to just before the leftmost button. With the
            // numbers above: title Right=210, badgeX=218, width=650-218-8=424. Math.Max keeps it
            // at least 40 pixels wide when the buttons crowd it.
            lblAuthBadge.Bounds = new Rectangle(badgeX, 0, Math.Max(40, right - badgeX - UiScale.S(8)), headerH);
        }

        /// <summary>
        /// Returns the URL unchanged when either argument is null or empty. Otherwise the token is
        /// escaped with Uri.EscapeDataString, and '&amp;' is used instead of '?' when the part
        /// before any fragment already has a query.
        /// </summary>
        internal static string UrlWithToken(string url, string token) {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return url;
            // The query parameter goes before any fragment; "p#s" becomes "p?midevan_token=t#s".
            int frag = url.IndexOf('#');
            string baseUrl = frag >= 0 ? url.Substring(0, frag) : url;
            string sep = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
            string outUrl = baseUrl + sep + "midevan_token=" + Uri.EscapeDataString(token) + (frag >= 0 ? url.Substring(frag) : "");
            // The token goes in both the query and the fragment so a page can read it either way.
            // The fragment is added only when the URL has none; for example "a?x=1" with token "t"
            // becomes "a?x=1&midevan_token=t#token=t".
            if (outUrl.IndexOf('#') < 0) outUrl = outUrl + "#token=" + Uri.EscapeDataString(token);
            return outUrl;
        }

        internal static string AppendLangEnIfNeeded(string url) {
            // Only acts while L10n.IsEn is set. Any "lang=" anywhere in the URL, in any case and
            // even inside the fragment, leaves it unchanged.
            if (!L10n.IsEn || string.IsNullOrEmpty(url)) return url;
            if (url.IndexOf("lang=", StringComparison.OrdinalIgnoreCase) >= 0) return url;
            int frag = url.IndexOf('#');
            string baseUrl = frag >= 0 ? url.Substring(0, frag) : url;
            string anchor = frag >= 0 ? url.Substring(frag) : "";
            string sep = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
            // For example, "p?x=1#a" becomes "p?x=1&lang=en#a"; the fragment stays last.
            return baseUrl + sep + "lang=en" + anchor;
        }

        /// <summary>開啟指定活動彈窗；自動登入嘗試綁定遊戲帳號。</summary>
        public void OpenForAction(IntPtr gameHwnd, int actionId, string preferredUser) {
            // These fields are overwritten on every call, so a later open replaces the binding of
            // an earlier one while the form stays the same instance.
            boundGameHwnd = gameHwnd;
            currentActionId = actionId;
            currentUser = preferredUser ?? "";

            switch (actionId) {
                case 5: currentUrl = AppendLangEnIfNeeded(cfg.ResolveTopupGiftUrl()); break;
                case 2: currentUrl = AppendLangEnIfNeeded(cfg.ResolveWheelUrl()); break;
                default: currentUrl = AppendLangEnIfNeeded(cfg.ResolveSignInUrl()); break;
            }
            lblTitle.Text = actionId == 5 ? L10n.T("🎁 儲值豪禮", "🎁 Top-Up Gifts")
                : (actionId == 2 ? L10n.T("🎡 每日輪盤", "🎡 Daily Wheel")
                : L10n.T("📅 每日簽到月曆", "📅 Daily Sign-In"));

            // Position is computed fresh from the game window on each open; Show runs only on the
            // first open or after the form was hidden.
            Location = WinManager.ComputePopupLocation(gameHwnd, Size, false);
            if (!Visible) Show();
            BringToFront();
            Activate();

            if (session != null) session.Load();
            string tok;
            // First path: a non-empty token already in the session is used directly, and the page
            // loads at once.
            if (!string.IsNullOrEmpty(currentUser) && session != null && session.TryGetToken(currentUser, out tok) && !string.IsNullOrEmpty(tok)) {
                pendingToken = tok;
                lblAuthBadge.Text = L10n.T("已自動登入：", "Auto-signed in: ") + currentUser;
                lblAuthBadge.ForeColor = UiTheme.Current.Ok;
                browser.Navigate(UrlWithToken(currentUrl, pendingToken));
                return;
            }
            string pw;
            // Second path: a saved password exists, so the login runs on a thread-pool thread. The
            // browser is not navigated until the login ends, so it keeps showing whatever it
            // showed before.
            if (!string.IsNullOrEmpty(currentUser) && session != null && session.TryGetSavedCredentials(accountStore, currentUser, out pw)) {
                lblAuthBadge.Text = L10n.T("自動登入 ", "Signing in ") + currentUser + L10n.T(" 中…", "...");
                lblAuthBadge.ForeColor = UiTheme.Current.Text;
                string api = cfg.ResolveApiBaseUrl();
                // Copies are taken because the worker finishes later, and a second OpenForAction
                // may change currentUser and currentUrl before then; the result is then dropped,
                // so the later open keeps its own page and sign-in.
                string uCopy = currentUser; string urlCopy = currentUrl;
                ThreadPool.QueueUserWorkItem(_ => {
                    string gotTok = ""; string errMsg = "";
                    bool ok = false;
                    // An exception from Login leaves ok false and is treated like a failed login.
                    try { ok = VipBotClient.Login(api, uCopy, pw, out gotTok, out errMsg); } catch (Exception) { }
                    try {
                        // BeginInvoke moves the result onto the UI thread; it is skipped if the
                        // form is gone, and any exception from it is swallowed.
                        if (IsDisposed || !IsHandleCreated) return;
                        BeginInvoke((MethodInvoker)delegate {
                            if (uCopy != currentUser || urlCopy != currentUrl) return;
                            if (ok && !string.IsNullOrEmpty(gotTok)) {
                                if (session != null) session.SetToken(uCopy, gotTok, true, true);
                                pendingToken = gotTok;
                                lblAuthBadge.Text = L10n.T("已自動登入：", "Auto-signed in: ") + uCopy;
                                lblAuthBadge.ForeColor = UiTheme.Current.Ok;
                            } else {
                                pendingToken = "";
                                lblAuthBadge.Text = L10n.T("自動登入失敗，請於頁面登入", "Auto sign-in failed, please sign in on page");
                                lblAuthBadge.ForeColor = UiTheme.Current.Bad;
                            }
                            // Runs on success and on failure; after a failure pendingToken is
                            // empty, so the page loads without a token.
                            browser.Navigate(UrlWithToken(urlCopy, pendingToken));
                        });
                    } catch (Exception) { }
                });
                return;
            }
            // Third path: no user or no saved password, so the page loads bare and the user signs
            // in on the page.
            pendingToken = "";
            lblAuthBadge.Text = L10n.T("未儲存密碼（請於頁面登入）", "Password not saved (sign in on page)");
            lblAuthBadge.ForeColor = UiTheme.Current.TextDim;
            browser.Navigate(currentUrl);
        }

        /// <summary>
        /// Runs after each completed load, including refreshes. It sends the current pendingToken,
        /// and any exception is swallowed so the page stays as loaded.
        /// </summary>
        private void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {
            try {
                var doc = browser.Document;
                if (doc == null) return;
                InjectCompatAndToken(doc, pendingToken);
            } catch (Exception) { }
        }

        // ------------------ WebBrowser 舊 IE 內核相容性補強注入 ------------------

        private static string JsEscape(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again; CR and LF are dropped because a single-quoted JavaScript literal cannot span
            // lines. For example, "a'b" becomes "a\'b".
            return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>注入舊 IE 內核補強 CSS + JS shim + token 預登入。</summary>
        public static void InjectCompatAndToken(HtmlDocument doc, string token) {
            if (doc == null) return;
            HtmlElementCollection heads = doc.GetElementsByTagName("head");
            // Falls back to the body when there is no head; if neither exists, nothing is
            // injected.
            HtmlElement head = (heads != null && heads.Count > 0) ? heads[0] : doc.Body;
            if (head == null) return;

            var style = doc.CreateElement("style");
            style.SetAttribute("type", "text/css");
            string cssContent = @"html,body{background:#081626 !important;color:#e8f0f7 !important;font-family:'Microsoft JhengHei',sans-serif !important;}.bg,.nav{display:none !important;}.container{max-width:96% !important;margin:0 auto !important;}.card,.sign-card,.wheel-wrap,.auth-card{background:#12283e !important;border:1px solid #4d6f8c !important;color:#e8f0f7 !important;padding:12px !important;margin-bottom:10px !important;border-radius:10px !important;}h1,h2,h3,.char-name{color:#f2d888 !important;}.btn{background:#23496d !important;color:#fff !important;border:1px solid #6b9bc3 !important;padding:6px 12px !important;cursor:pointer !important;}.btn-gold{background:#c9a227 !important;color:#0b1724 !important;font-weight:bold !important;border-color:#f2d888 !important;}.btn-teal{background:#0e7c86 !important;color:#fff !important;}.chip,.tag{display:inline-block !important;background:#1d3b58 !important;color:#f2d888 !important;padding:2px 8px !important;margin:2px !important;border-radius:6px !important;}.auth-input{background:#0b1b2b !important;color:#fff !important;border:1px solid #567d9e !important;padding:4px 8px !important;}.cal-grid{display:table !important;width:100% !important;}";
            try {
                // The element id guard keeps repeated loads from adding the style twice.
                // styleSheet.cssText is used where the browser provides it, and textContent
                // otherwise.
                doc.InvokeScript("eval", new object[] { @"try{if(!document.getElementById('w554_ie_css')){var s=document.createElement('style');s.id='w554_ie_css';s.styleSheet?(s.styleSheet.cssText='" + JsEscape(cssContent) + @"'):(s.textContent='" + JsEscape(cssContent) + @"');document.getElementsByTagName('head')[0].appendChild(s);}}catch(e){}" });
            } catch (Exception) { }

            string tokEscaped = JsEscape(token);
            // The Promise shim is installed only when Promise is missing. Its then callbacks run
            // synchronously when the promise settles later, and through setTimeout when it has
            // already settled.
            string scriptJs = "(function(){try{if(typeof window.Promise==='undefined'){" +
"  window.Promise=function(fn){var st='pending',val,cbs=[];function res(v){if(st!=='pending')return;st='fulfilled';val=v;for(var i=0;i<cbs.length;i++)cbs[i](true,v);}function rej(e){if(st!=='pending')return;st='rejected';val=e;for(var i=0;i<cbs.length;i++)cbs[i](false,e);}try{fn(res,rej);}catch(ex){rej(ex);}this.then=function(ok,er){return new Promise(function(r1,r2){function run(isOk,v){try{var f=isOk?ok:er;if(typeof f==='function')r1(f(v));else(isOk?r1:r2)(v);}catch(ex){r2(ex);}}if(st==='pending')cbs.push(run);else setTimeout(function(){run(st==='fulfilled',val);},0);});};this['catch']=function(er){return this.then(null,er);};};" +
"  window.Promise.resolve=function(v){return new Promise(function(r){r(v);});};" +
"  window.Promise.reject=function(e){return new Promise(function(_,r){r(e);});};" +
"}" +
"if(typeof window.fetch!=='function'){" +
"  window.fetch=function(url,opt){opt=opt||{};return new Promise(function(resolve,reject){try{var x=new XMLHttpRequest();x.open(opt.method||'GET',url,true);if(opt.headers){for(var k in opt.headers)if(opt.headers.hasOwnProperty(k))x.setRequestHeader(k,opt.headers[k]);}x.onreadystatechange=function(){if(x.readyState===4){resolve({status:x.status,ok:(x.status>=200&&x.status<300),text:function(){return Promise.resolve(x.responseText||'');},json:function(){return new Promise(function(r,j){try{r(JSON.parse(x.responseText));}catch(e){j(e);}});}});}};x.onerror=function(){reject(new Error('network'));};x.send(opt.body||null);}catch(ex){reject(ex);}});};" +
"}" +
"var tok='" + tokEscaped + "';" +
"if(tok){" +
"  try{localStorage.setItem('midevan_token',tok);}catch(e){}" +
"  if(window.PelmeNiaApi&&typeof window.PelmeNiaApi.setToken==='function'){window.PelmeNiaApi.setToken(tok);}" +
"  if(typeof window.token!=='undefined'){window.token=tok;}" +
"}" +
"if(typeof window.load==='function'&&tok&&!window.__w554Loaded){window.__w554Loaded=true;window.load();}" +
"var wa=document.getElementById('wheelAuth');" +
"if(wa&&!window.__w554WheelTriggered){var btn=wa.querySelector('button');if(btn){window.__w554WheelTriggered=true;btn.click();}}" +
"}catch(err){}})();";
            // Unlike the CSS call, this one has no local try, so a failure reaches the catch in
            // OnDocumentCompleted.
            doc.InvokeScript("eval", new object[] { scriptJs });
        }

        // ------------------ 外部開啟 Edge App 模式 ------------------

        private void OpenInEdgeApp() {
            if (string.IsNullOrEmpty(runtimeInfo.EdgeExePath) || string.IsNullOrEmpty(currentUrl)) return;
            try {
                // A separate Edge profile under LocalApplicationData; CreateDirectory does nothing
                // when the folder already exists.
                string profileDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "IxdeVio", "EdgePopup");
                System.IO.Directory.CreateDirectory(profileDir);
                // The Edge app window opens at this form's position and size, using currentUrl as
                // it is, without the token that UrlWithToken would add.
                string args = "--app=\"" + currentUrl + "\" --window-position=" + Left + "," + Top + " --window-size=" + Width + "," + Height +
                              " --user-data-dir=\"" + profileDir + "\" --no-first-run";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtimeInfo.EdgeExePath, args) { UseShellExecute = false });
                // The popup hides only after Process.Start succeeds; on an exception it stays
                // visible and a warning is logged.
                Hide();
            } catch (Exception ex) {
                log.Say("WARN Edge 開啟失敗: " + ex.Message);
            }
        }

        public void CloseAndReturnToGame() {
            // The handle is copied before hiding, and the form is hidden rather than closed, so
            // OpenForAction can show it again. Focus goes back only to a game window that still
            // exists, and errors from focusing are ignored.
            IntPtr h = boundGameHwnd;
            Hide();
            if (h != IntPtr.Zero && WinManager.IsWindow(h)) {
                try { WinManager.FocusWindow(h); } catch (Exception) { }
            }
        }
    }
}
