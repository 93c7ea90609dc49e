/*
 * The launcher's main window ties together the configuration, saved accounts, the shared session
 * state, the update engine and the auto-relaunch manager. Slow work runs on thread-pool threads
 * and returns to the UI thread through BeginInvoke or Invoke: the announcement, update or repair,
 * language files, game launch, anti-cheat scans and VIP checks. The busy flag lets only one
 * update, repair, language switch or launch run at a time. A one-second timer drives Supervise,
 * which watches running clients and carries out relaunch decisions. HUD actions arrive through the
 * IPC window and open per-window VIP popups or the shared web and auction popups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxdeVio
{
    /// <summary>
    /// The launcher window: announcement, update and repair, accounts, top-up, settings, game
    /// start and the supervision of running clients; it also routes the HUD actions of the game
    /// windows to the in-game popups.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Tab indices follow the order of the pages array and of the nav items set in ApplyTexts.
        /// </summary>
        const int TabNews = 0, TabAccounts = 1, TabTopup = 2, TabSettings = 3;
        /// <summary>
        /// Hotkey id passed to RegisterHotKey and matched against WM_HOTKEY in WndProc.
        /// </summary>
        public const int BossKeyId = 0x4B01;

        readonly string cfgPath;
        readonly string exePath;
        readonly bool selfUpdateAtStart;
        readonly bool justApplied;
        readonly Cfg cfg;
        readonly Log log;
        readonly AccountStore accounts;
        readonly VipSessionState session;
        readonly Engine engine;
        readonly AutoRelaunchManager relaunch = new AutoRelaunchManager();
        /// <summary>
        /// Checked in Launch after the integrity and anti-cheat checks; a refused acquire returns
        /// the "starting too often" message.
        /// </summary>
        readonly LaunchDebouncer debouncer = new LaunchDebouncer(3000);
        readonly LauncherIpcWindow ipc;
        /// <summary>Account each launched client was started with, by pid.</summary>
        readonly Dictionary<uint, string> launchAccounts = new Dictionary<uint, string>();
        /// <summary>
        /// One popup per game window, keyed by the window handle; entries are overwritten when a
        /// popup is replaced, never removed, and disposed ones are skipped.
        /// </summary>
        readonly Dictionary<long, InGameVipForm> vipPopups = new Dictionary<long, InGameVipForm>();
        /// <summary>
        /// The web and auction popups are single shared instances, created on first use and again
        /// after being disposed.
        /// </summary>
        InGameWebPopupForm webPopup;
        InGameAuctionForm auctionPopup;
        Announcement announcement;
        /// <summary>
        /// relaunchBusy allows one VIP check at a time and scanBusy one anti-cheat scan;
        /// gamesHidden is the boss-key state, and bossKeyOn records a successful hotkey
        /// registration so it is undone later.
        /// </summary>
        bool busy, relaunchBusy, scanBusy, gamesHidden, bossKeyOn;
        int superviseTick;

        NavStrip nav;
        Panel[] pages;
        ThemedTextView newsView, topupView;
        ThemedComboBox accountCombo;
        TextBox txtUser, txtPass, txtChar;
        Label lblAccPick, lblUser, lblPass, lblChar, lblDelay, lblCooldown, lblHotkey;
        ThemedButton bSaveAccount, bLaunchAccount, bOpenTopup, bSaveSettings;
        ThemedCheckBox chkAutoRelaunch, chkCloseDead;
        NumericUpDown numDelay, numCooldown;
        TopupRightRail rail;
        ProgressBar progress;
        Label lblStatus;
        ThemedButton bUpdate, bRepair, bStart, bLang;
        System.Windows.Forms.Timer superviseTimer;

        /// <summary>
        /// Uses the running executable's path, with no self-update at start.
        /// </summary>
        public MainForm(string dir) : this(dir, SelfUpdate.CurrentExePath(), false, false) { }

        public MainForm(string dir, string exePath, bool selfUpdateAtStart, bool justApplied)
        {
            this.exePath = exePath;
            this.selfUpdateAtStart = selfUpdateAtStart;
            this.justApplied = justApplied;
            cfgPath = Path.Combine(dir, "launcher.json");
            // The client folder under the launcher directory is passed to Cfg.Load along with the
            // config path.
            cfg = Cfg.Load(cfgPath, Path.Combine(dir, "client"));
            // The language is set before the UI is built, so the first texts already use it.
            L10n.Current = cfg.Language;
            // A missing launcher.json is written once with the loaded settings; a failure to write
            // it is ignored.
            if (!File.Exists(cfgPath)) { try { cfg.Save(cfgPath); } catch (Exception) { } }
            log = new Log(Path.Combine(dir, "launcher.log"));
            accounts = new AccountStore(Path.Combine(dir, "accounts.json"));
            session = new VipSessionState(VipSessionState.DefaultPath(dir));
            // Loaded once here; the popups reload it when they open.
            session.Load();
            engine = new Engine(cfg, log);
            // The engine reports progress from worker threads, and OnProgress moves each report
            // onto the UI thread.
            engine.Progress = OnProgress;
            BuildUi();
            ApplyTexts();
            RefreshAccounts();
            // The IPC window is created last, so HUD callbacks are wired only after the accounts,
            // session and UI they use exist.
            ipc = new LauncherIpcWindow(OnHudAction, OnHudActionV2);
        }

        // ---------------- window ----------------

        void BuildUi()
        {
            UiTheme th = UiTheme.Current;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(UiScale.S(960), UiScale.S(620));
            MinimumSize = new Size(UiScale.S(760), UiScale.S(520));
            BackColor = th.Bg;
            ForeColor = th.Text;
            Font = TopupGiftCatalog.PickFont(9.5f, FontStyle.Regular);

            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = th.Bg, Padding = new Padding(UiScale.S(12)) };
            pages = new Panel[4];
            for (int i = 0; i < pages.Length; i++)
            {
                // Only the News page starts visible; the nav strip toggles the others.
                pages[i] = new Panel { Dock = DockStyle.Fill, BackColor = th.Bg, Visible = i == 0 };
                content.Controls.Add(pages[i]);
            }
            newsView = new ThemedTextView { Dock = DockStyle.Fill, BackColor = th.Card, ForeColor = th.Text };
            pages[TabNews].Controls.Add(newsView);
            BuildAccountsPage(pages[TabAccounts]);
            topupView = new ThemedTextView { Dock = DockStyle.Fill, BackColor = th.Card, ForeColor = th.Text };
            bOpenTopup = new ThemedButton { Dock = DockStyle.Bottom, Primary = true, Height = UiScale.S(34) };
            bOpenTopup.Click += delegate { TopupGiftCatalog.OpenTopupPage(cfg, log); };
            pages[TabTopup].Controls.Add(topupView);
            pages[TabTopup].Controls.Add(bOpenTopup);
            BuildSettingsPage(pages[TabSettings]);
            // WinForms docks controls in reverse of the order they are added, so this Fill panel,
            // added first, gets the space left after the banner, nav, bottom bar and optional
            // rail.
            Controls.Add(content);

            // The right rail exists only with layout "B" and its link jumps to the top-up tab;
            // otherwise rail stays null, which ToggleLanguage checks.
            if (cfg.TopupLayout == "B")
            {
                rail = new TopupRightRail(cfg, log, delegate { nav.SelectedIndex = TabTopup; });
                rail.Dock = DockStyle.Right;
                rail.Width = UiScale.S(290);
                rail.BackColor = th.Panel;
                Controls.Add(rail);
            }

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = UiScale.S(64), BackColor = th.BgDeep };
            // A 0 to 1000 range gives OnProgress tenth-of-a-percent steps.
            progress = new ProgressBar { Minimum = 0, Maximum = 1000 };
            lblStatus = new Label { ForeColor = th.TextDim, BackColor = Color.Transparent, AutoEllipsis = true };
            bUpdate = new ThemedButton();
            bRepair = new ThemedButton();
            bStart = new ThemedButton { Primary = true };
            bLang = new ThemedButton();
            bUpdate.Click += delegate { StartUpdate(false); };
            bRepair.Click += delegate { StartUpdate(true); };
            // Start and the Accounts page button both launch with the account selected in the
            // combo.
            bStart.Click += delegate { StartGame(accountCombo.SelectedIndex); };
            bLang.Click += delegate { ToggleLanguage(); };
            bottom.Controls.AddRange(new Control[] { progress, lblStatus, bUpdate, bRepair, bStart, bLang });
            // Bottom-bar positions are recomputed only on resize, laid out from the right edge.
            bottom.Resize += delegate { LayoutBottom(bottom); };
            Controls.Add(bottom);

            nav = new NavStrip { Dock = DockStyle.Top, BackColor = th.BgDeep };
            nav.SelectedChanged += delegate(int i) { for (int k = 0; k < pages.Length; k++) pages[k].Visible = k == i; };
            Controls.Add(nav);
            Controls.Add(new BannerView { Dock = DockStyle.Top });

            // Started in OnShown, so supervision begins once the window is shown.
            superviseTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            superviseTimer.Tick += delegate { Supervise(); };
        }

        void BuildAccountsPage(Panel p)
        {
            int x = UiScale.S(8), w = UiScale.S(260), h = UiScale.S(26), gap = UiScale.S(40);
            lblAccPick = PageLabel(p, x, UiScale.S(6));
            accountCombo = new ThemedComboBox { Bounds = new Rectangle(x, UiScale.S(28), w + UiScale.S(120), UiScale.S(30)) };
            p.Controls.Add(accountCombo);
            bLaunchAccount = new ThemedButton { Bounds = new Rectangle(x + w + UiScale.S(132), UiScale.S(28), UiScale.S(170), UiScale.S(30)) };
            bLaunchAccount.Click += delegate { StartGame(accountCombo.SelectedIndex); };
            p.Controls.Add(bLaunchAccount);
            int y = UiScale.S(84);
            lblUser = PageLabel(p, x, y);
            txtUser = PageText(p, x, y + UiScale.S(20), w, h);
            lblPass = PageLabel(p, x, y + gap + UiScale.S(14));
            txtPass = PageText(p, x, y + gap + UiScale.S(34), w, h);
            txtPass.UseSystemPasswordChar = true;
            lblChar = PageLabel(p, x, y + 2 * gap + UiScale.S(28));
            txtChar = PageText(p, x, y + 2 * gap + UiScale.S(48), w, h);
            bSaveAccount = new ThemedButton { Primary = true, Bounds = new Rectangle(x, y + 3 * gap + UiScale.S(56), w, UiScale.S(32)) };
            bSaveAccount.Click += delegate
            {
                SaveAccount(txtUser.Text, txtPass.Text, txtChar.Text);
                // The box is cleared after each save, so a later save with an empty box keeps the
                // stored password.
                txtPass.Text = "";
            };
            p.Controls.Add(bSaveAccount);
            // Combo indices mirror accounts.Items because RefreshAccounts fills the combo in list
            // order; the password is never filled back in.
            accountCombo.SelectedIndexChanged += delegate
            {
                int i = accountCombo.SelectedIndex;
                if (i < 0 || i >= accounts.Items.Count) return;
                txtUser.Text = accounts.Items[i].User;
                txtChar.Text = accounts.Items[i].PreferredChar;
            };
        }

        void BuildSettingsPage(Panel p)
        {
            int x = UiScale.S(8);
            chkAutoRelaunch = new ThemedCheckBox { Bounds = new Rectangle(x, UiScale.S(8), UiScale.S(420), UiScale.S(26)), Checked = cfg.AutoRelaunch };
            lblDelay = PageLabel(p, x, UiScale.S(46));
            // Delay is limited to 5..120 and cooldown to 30..86400; PageNumber clamps the
            // configured value into the range.
            numDelay = PageNumber(p, x + UiScale.S(220), UiScale.S(42), 5, 120, cfg.AutoRelaunchDelaySec);
            chkCloseDead = new ThemedCheckBox { Bounds = new Rectangle(x, UiScale.S(80), UiScale.S(420), UiScale.S(26)), Checked = cfg.AutoRelaunchCloseDead };
            lblCooldown = PageLabel(p, x, UiScale.S(118));
            numCooldown = PageNumber(p, x + UiScale.S(220), UiScale.S(114), 30, 86400, cfg.AutoRelaunchCooldownSec);
            bSaveSettings = new ThemedButton { Primary = true, Bounds = new Rectangle(x, UiScale.S(156), UiScale.S(160), UiScale.S(32)) };
            bSaveSettings.Click += delegate { SaveSettings(chkAutoRelaunch.Checked, (int)numDelay.Value, chkCloseDead.Checked, (int)numCooldown.Value); };
            // Only shows the configured hotkey; it is not edited on this page.
            lblHotkey = PageLabel(p, x, UiScale.S(206));
            p.Controls.AddRange(new Control[] { chkAutoRelaunch, chkCloseDead, bSaveSettings });
        }

        static Label PageLabel(Panel p, int x, int y)
        {
            Label l = new Label { Location = new Point(x, y), AutoSize = true, ForeColor = UiTheme.Current.TextDim, BackColor = Color.Transparent };
            p.Controls.Add(l);
            return l;
        }

        static TextBox PageText(Panel p, int x, int y, int w, int h)
        {
            TextBox t = new TextBox { Bounds = new Rectangle(x, y, w, h) };
            UiStyle.DarkText(t);
            p.Controls.Add(t);
            return t;
        }

        static NumericUpDown PageNumber(Panel p, int x, int y, int min, int max, int value)
        {
            NumericUpDown n = new NumericUpDown { Bounds = new Rectangle(x, y, UiScale.S(90), UiScale.S(26)), Minimum = min, Maximum = max };
            // Clamped first because NumericUpDown throws when Value is set outside
            // Minimum..Maximum; a configured 200 shows as 120.
            n.Value = Math.Max(min, Math.Min(max, value));
            n.BackColor = UiTheme.Current.Card;
            n.ForeColor = UiTheme.Current.Text;
            p.Controls.Add(n);
            return n;
        }

        void LayoutBottom(Panel b)
        {
            // Buttons are placed right to left with 10-pixel gaps, and status and progress take
            // what is left, at least 80. At scale 1 and width 960: Start 800..950, Repair
            // 690..790, Update 580..680, Language 450..570, status width 430.
            int pad = UiScale.S(10), bw = UiScale.S(100), bh = UiScale.S(40), y = (b.Height - bh) / 2;
            int right = b.Width - pad;
            bStart.Bounds = new Rectangle(right - UiScale.S(150), y, UiScale.S(150), bh);
            right = bStart.Left - pad;
            bRepair.Bounds = new Rectangle(right - bw, y, bw, bh);
            right = bRepair.Left - pad;
            bUpdate.Bounds = new Rectangle(right - bw, y, bw, bh);
            right = bUpdate.Left - pad;
            bLang.Bounds = new Rectangle(right - UiScale.S(120), y, UiScale.S(120), bh);
            int w = Math.Max(UiScale.S(80), bLang.Left - 2 * pad);
            lblStatus.Bounds = new Rectangle(pad, UiScale.S(8), w, UiScale.S(20));
            progress.Bounds = new Rectangle(pad, UiScale.S(34), w, UiScale.S(16));
        }

        /// <summary>Caption of the language pill: the active language is ticked.</summary>
        public static string LangButtonText()
        {
            return L10n.IsEn ? "🌐 繁中 | EN ✓" : "🌐 繁中 ✓ | EN";
        }

        void ApplyTexts()
        {
            Text = L10n.T("IxdeVio 啟動器", "IxdeVio Launcher");
            // The selected tab survives the rebuilt item list; a selection of -1 falls back to
            // News.
            int sel = nav.SelectedIndex;
            nav.SetItems(new[] { L10n.T("最新公告", "News"), L10n.T("帳號管家", "Accounts"), L10n.T("儲值豪禮", "Top-Up Gifts"), L10n.T("設定", "Settings") });
            nav.SelectedIndex = sel < 0 ? TabNews : sel;
            lblAccPick.Text = L10n.T("啟動時使用的帳號", "Account for the next launch");
            lblUser.Text = L10n.T("帳號", "Account");
            lblPass.Text = L10n.T("密碼（以 Windows 保護後儲存）", "Password (stored protected by Windows)");
            lblChar.Text = L10n.T("偏好角色", "Preferred character");
            bSaveAccount.Text = L10n.T("新增 / 更新帳號", "Add / Update Account");
            bLaunchAccount.Text = L10n.T("以此帳號開啟遊戲", "Start With This Account");
            bOpenTopup.Text = L10n.T("前往儲值頁面", "Open Top-Up Page");
            chkAutoRelaunch.Text = L10n.T("斷線自動重開（VIP）", "Auto-relaunch disconnected clients (VIP)");
            lblDelay.Text = L10n.T("斷線多久後重開（秒）", "Relaunch after offline (s)");
            chkCloseDead.Text = L10n.T("重開前關閉斷線視窗", "Close the dead client first");
            lblCooldown.Text = L10n.T("同帳號重開冷卻（秒）", "Cooldown per account (s)");
            bSaveSettings.Text = L10n.T("儲存設定", "Save Settings");
            lblHotkey.Text = L10n.T("老闆鍵（隱藏 / 顯示遊戲視窗）：", "Boss key (hide / show game windows): ") + cfg.Hotkey;
            bUpdate.Text = L10n.T("更新", "Update");
            bRepair.Text = L10n.T("修復", "Repair");
            bStart.Text = L10n.T("開始遊戲", "Start Game");
            bLang.Text = LangButtonText();
            StringBuilder sb = new StringBuilder();
            // The top-up text lists each tier's USD amount and reward in the current language.
            foreach (TopupTierSpec t in TopupGiftCatalog.Tiers)
                sb.Append(t.Usd.ToString(CultureInfo.InvariantCulture)).Append(" USD  ")
                  .Append(L10n.T(t.RewardTc, t.RewardEn)).Append("\n\n");
            topupView.Text = sb.ToString();
            // Re-rendered so the announcement follows a language change.
            ShowAnnouncement();
        }

        void ShowAnnouncement()
        {
            Announcement a = announcement;
            // Until the background load assigns announcement, a loading placeholder is shown.
            if (a == null) { newsView.Text = L10n.T("正在讀取公告…", "Loading announcement..."); return; }
            StringBuilder sb = new StringBuilder();
            sb.Append(a.GetTitle()).Append("\n\n").Append(a.GetBody()).Append("\n\n");
            sb.Append(L10n.T("── 歷史公告 ──", "── History ──")).Append("\n\n");
            foreach (AnnouncementEntry e in a.History)
                sb.Append(e.Date).Append("  ").Append(e.GetTitle()).Append('\n').Append(e.GetBody()).Append("\n\n");
            newsView.Text = sb.ToString();
        }

        public string AnnouncementText { get { return newsView.Text; } }
        public string StatusText { get { return lblStatus.Text; } }
        public int ProgressValue { get { return progress.Value; } }
        /// <summary>True while an update, repair or game start is running.</summary>
        public bool Busy { get { return busy; } }
        public int SelectedTab { get { return nav.SelectedIndex; } }

        void SetStatus(string text, Color color)
        {
            // Calls from worker threads are queued with BeginInvoke, so the worker does not wait
            // for the UI.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)delegate { SetStatus(text, color); }); return; }
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The announcement is fetched off the UI thread and assigned on it; on failure only
            // the status shows the error and the placeholder stays.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Announcement a = engine.LoadAnnouncement();
                    BeginInvoke((MethodInvoker)delegate { announcement = a; ShowAnnouncement(); });
                }
                catch (Exception ex) { SetStatus(L10n.T("公告讀取失敗：", "Announcement failed: ") + ex.Message, UiTheme.Current.Bad); }
            });
            if (selfUpdateAtStart) ThreadPool.QueueUserWorkItem(delegate { RunSelfUpdate(); });
            superviseTimer.Start();
        }

        void RunSelfUpdate()
        {
            try
            {
                ApplyResult r = SelfUpdate.Run(engine, exePath, SelfUpdate.BuildId, justApplied, log, null, null, null, true, true);
                log.Say("自我更新: " + r.Status + " " + r.Message);
                // When the self-update asks to exit, the form is closed on the UI thread.
                if (r.ShouldExit) { BeginInvoke((MethodInvoker)Close); return; }
                // Statuses other than "uptodate" and "skipped" show their message in the error
                // colour.
                if (r.Status != "uptodate" && r.Status != "skipped") SetStatus(r.Message, UiTheme.Current.Bad);
            }
            catch (Exception ex) { log.Say("WARN 自我更新失敗: " + ex.Message); }
        }

        // ---------------- update / repair ----------------

        public void StartUpdate(bool repair)
        {
            // The busy flag is checked and set on the UI thread and cleared only in the
            // BeginInvoke at the end.
            if (busy) return;
            busy = true;
            SetButtons(false);
            progress.Value = 0;
            SetStatus(repair ? L10n.T("修復中…", "Repairing...") : L10n.T("檢查更新中…", "Checking for updates..."), UiTheme.Current.Text);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text; Color color;
                try
                {
                    SyncResult r = repair ? engine.Repair() : engine.Install(false);
                    // Success needs no errors, a verification result and zero bad files, giving
                    // text such as "Done: downloaded 12, errors 0, verify 340 ok / 0 bad".
                    bool ok = r.Errors.Count == 0 && r.Verify != null && r.Verify.Bad == 0;
                    text = (ok ? L10n.T("完成", "Done") : L10n.T("未完成", "Incomplete")) + L10n.T("：下載 ", ": downloaded ") + r.Downloaded
                        + L10n.T("，錯誤 ", ", errors ") + r.Errors.Count + L10n.T("，驗證 ", ", verify ") + (r.Verify == null ? "-" : r.Verify.Ok + " ok / " + r.Verify.Bad + " bad");
                    // Only the first error is appended to keep the status line short.
                    if (r.Errors.Count > 0) text += " (" + r.Errors[0] + ")";
                    color = ok ? UiTheme.Current.Ok : UiTheme.Current.Bad;
                }
                catch (Exception ex)
                {
                    log.Say("ERROR: " + ex.Message);
                    text = L10n.T("失敗：", "Failed: ") + ex.Message;
                    color = UiTheme.Current.Bad;
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    // The bar is filled only on success; failures leave it where progress left it.
                    if (color == UiTheme.Current.Ok) progress.Value = progress.Maximum;
                    SetStatus(text, color);
                    SetButtons(true);
                    busy = false;
                });
            });
        }

        void OnProgress(long done, long total, string label)
        {
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // Scaled to the 0..1000 range and capped: 250 of 1000 bytes gives 250; a zero
                    // total leaves the bar unchanged but still updates the label.
                    if (total > 0) progress.Value = (int)Math.Min(progress.Maximum, done * progress.Maximum / total);
                    lblStatus.Text = label;
                    lblStatus.ForeColor = UiTheme.Current.Text;
                });
            }
            catch (Exception) { }
        }

        void SetButtons(bool on)
        {
            // Start and the account launch button are switched with Update and Repair, so none can
            // start during busy work.
            bUpdate.Enabled = bRepair.Enabled = bStart.Enabled = bLaunchAccount.Enabled = on;
        }

        // ---------------- language ----------------

        public void ToggleLanguage()
        {
            // Ignored while busy, because the language-file work below uses the same flag.
            if (busy) return;
            L10n.Current = L10n.IsEn ? "tc" : "en";
            cfg.Language = L10n.Current;
            // The gate port changes with the language; Supervise and the relaunch kill step use it
            // to check which clients are online.
            cfg.GatePort = L10n.IsEn ? 1976 : 1978;
            try { cfg.Save(cfgPath); } catch (Exception ex) { log.Say("WARN 無法儲存 launcher.json: " + ex.Message); }
            ApplyTexts();
            // The right rail and the open VIP popups refresh their texts too.
            if (rail != null) rail.RefreshLanguage();
            foreach (InGameVipForm f in vipPopups.Values) if (!f.IsDisposed) f.RefreshLanguage();
            // Without an install directory only the texts change; there are no language files to
            // swap.
            if (!Directory.Exists(cfg.InstallDir)) return;
            busy = true;
            SetButtons(false);
            // Captured on the UI thread before the worker starts.
            string lang = L10n.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = "";
                bool ok;
                // Progress of the overlay goes to the status line through SetStatus.
                try { ok = LangOverlayManager.ApplyLanguageOverlay(engine, lang, engine.LoadManifest(), s => SetStatus(s, UiTheme.Current.Text), out err); }
                catch (Exception ex) { ok = false; err = ex.Message; }
                BeginInvoke((MethodInvoker)delegate
                {
                    SetStatus(ok ? L10n.T("已切換語系", "Language switched") : L10n.T("語系檔切換失敗：", "Language files not switched: ") + err,
                        ok ? UiTheme.Current.Ok : UiTheme.Current.Bad);
                    SetButtons(true);
                    busy = false;
                });
            });
        }

        // ---------------- accounts ----------------

        void RefreshAccounts()
        {
            // The selection is kept and clamped: index 3 with two accounts gives 1, -1 gives 0,
            // and an empty list gives -1.
            int sel = accountCombo.SelectedIndex;
            accountCombo.Items.Clear();
            foreach (AccountStore.Account a in accounts.Items)
                accountCombo.Items.Add(a.User + (string.IsNullOrEmpty(a.PreferredChar) ? "" : " · " + a.PreferredChar));
            accountCombo.SelectedIndex = Math.Min(Math.Max(sel, 0), accountCombo.Items.Count - 1);
            accountCombo.Invalidate();
        }

        /// <summary>Adds or updates a saved account; an empty password keeps the stored one.</summary>
        public void SaveAccount(string user, string password, string preferredChar)
        {
            // Names are trimmed and matched case-insensitively, so "Bob" updates an existing "bob"
            // and keeps the stored spelling.
            user = (user ?? "").Trim();
            if (user.Length == 0) { SetStatus(L10n.T("請輸入帳號", "Enter an account"), UiTheme.Current.Bad); return; }
            AccountStore.Account found = null;
            foreach (AccountStore.Account a in accounts.Items)
                if (string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase)) { found = a; break; }
            if (found == null) { found = new AccountStore.Account { User = user }; accounts.Items.Add(found); }
            // An empty password keeps the stored protected one.
            if (!string.IsNullOrEmpty(password)) found.PwB64 = AccountStore.Protect(password);
            // An empty preferred character clears the preference but leaves the Chars list alone.
            found.PreferredChar = (preferredChar ?? "").Trim();
            // A new preferred character is put at the front of Chars once; one already listed is
            // not moved.
            if (found.PreferredChar.Length > 0 && !found.Chars.Contains(found.PreferredChar)) found.Chars.Insert(0, found.PreferredChar);
            // On a failed save the change stays in memory, but the combo is not refreshed.
            try { accounts.Save(); }
            catch (Exception ex) { SetStatus(L10n.T("帳號儲存失敗：", "Accounts not saved: ") + ex.Message, UiTheme.Current.Bad); return; }
            RefreshAccounts();
            // Reselects the saved account, which may be new and at the end of the list.
            accountCombo.SelectedIndex = accounts.Items.IndexOf(found);
            SetStatus(L10n.T("已儲存帳號 ", "Saved account ") + user, UiTheme.Current.Ok);
        }

        public void SaveSettings(bool autoRelaunch, int delaySec, bool closeDead, int cooldownSec)
        {
            cfg.AutoRelaunch = autoRelaunch;
            // The delay and cooldown pass through Cfg's clamp helpers before they are stored.
            cfg.AutoRelaunchDelaySec = Cfg.ClampAutoRelaunchDelay(delaySec);
            cfg.AutoRelaunchCloseDead = closeDead;
            cfg.AutoRelaunchCooldownSec = Cfg.ClampAutoRelaunchCooldown(cooldownSec);
            try { cfg.Save(cfgPath); SetStatus(L10n.T("設定已儲存", "Settings saved"), UiTheme.Current.Ok); }
            catch (Exception ex) { SetStatus(ex.Message, UiTheme.Current.Bad); }
        }

        // ---------------- HUD actions ----------------

        void OnHudActionV2(IntPtr hwnd, uint pid, int actionId, string act, string cha)
        {
            // An action counts as manual when the pid was not started by this launcher.
            HandleHudActionV2(hwnd, pid, actionId, act, cha, !launchAccounts.ContainsKey(pid));
        }

        public void HandleHudActionV2ForTest(IntPtr hwnd, uint pid, int actionId, string act, string cha, bool manual)
        {
            HandleHudActionV2(hwnd, pid, actionId, act, cha, manual);
        }

        void HandleHudActionV2(IntPtr hwnd, uint pid, int actionId, string act, string cha, bool manual)
        {
            string user = (act ?? "").Trim();
            string launched;
            // A client the launcher started falls back to the account it was started with; any
            // other window takes the live account only.
            if (user.Length == 0 && !manual && launchAccounts.TryGetValue(pid, out launched)) user = launched;
            // The session records the HUD's account and character for the window, and the relaunch
            // manager updates the account it links to that pid.
            session.ResolveAccountForHudV2(hwnd, pid, user, cha);
            relaunch.SyncLiveWindowAccount(pid, user, accounts);
            OpenHudAction(hwnd, actionId, user, (cha ?? "").Trim(), true);
        }

        void OnHudAction(IntPtr hwnd, int actionId)
        {
            // The older HUD message has no account or character, so the session resolves the
            // account from the window and the popup is not live.
            OpenHudAction(hwnd, actionId, session.ResolveAccountForGameHwnd(hwnd, accounts, relaunch), "", false);
        }

        void OpenHudAction(IntPtr hwnd, int actionId, string user, string cha, bool live)
        {
            // VIP toggles a per-window popup, auction opens the shared auction popup with
            // fetching, and every other action goes to the shared web popup.
            if (actionId == WinManager.HUD_ACTION_VIP) { ToggleVipPopup(hwnd, user, cha, live); return; }
            if (actionId == WinManager.HUD_ACTION_AUCTION)
            {
                if (auctionPopup == null || auctionPopup.IsDisposed) auctionPopup = new InGameAuctionForm(cfg, log, accounts, session);
                auctionPopup.OpenForGame(hwnd, user, true);
                return;
            }
            if (webPopup == null || webPopup.IsDisposed) webPopup = new InGameWebPopupForm(cfg, log, accounts, session);
            webPopup.OpenForAction(hwnd, actionId, user);
        }

        void ToggleVipPopup(IntPtr hwnd, string user, string cha, bool live)
        {
            InGameVipForm f;
            // A hidden popup, or one showing another account or character, is reopened at its own
            // location; only a visible popup with the same identity closes.
            if (vipPopups.TryGetValue(hwnd.ToInt64(), out f) && !f.IsDisposed)
            {
                // The same identity again closes the popup; another one switches it in place.
                if (f.Visible && string.Equals(f.ActiveUserForTest, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.BoundLiveCharName, cha, StringComparison.OrdinalIgnoreCase))
                    f.CloseAndReturnToGame();
                else
                    f.OpenForGame(hwnd, user, cha, true, live, f.Location);
                return;
            }
            f = new InGameVipForm(cfg, log, accounts, session);
            // The combo is refreshed on the UI thread when the popup saves an account, unless the
            // main form is already disposed.
            f.AccountSaved += delegate { if (!IsDisposed) BeginInvoke((MethodInvoker)RefreshAccounts); };
            Point at = WinManager.ComputePopupLocation(hwnd, f.Size, true);
            // Each game window keeps its own popup, so one placed where another already is steps
            // down and to the right.
            for (bool taken = true; taken; )
            {
                // Each pass restarts after any clash, so at scale 1 a spot at (100,100) moves to
                // (136,136), then (172,172), until no open popup sits there.
                taken = false;
                foreach (InGameVipForm o in vipPopups.Values)
                    if (!o.IsDisposed && o.Location == at) { at.Offset(UiScale.S(36), UiScale.S(36)); taken = true; }
            }
            // Registered before OpenForGame, so this window's next action finds it.
            vipPopups[hwnd.ToInt64()] = f;
            f.OpenForGame(hwnd, user, cha, true, live, at);
        }

        public InGameVipForm GetVipPopupForTest(IntPtr hwnd)
        {
            InGameVipForm f;
            return vipPopups.TryGetValue(hwnd.ToInt64(), out f) ? f : null;
        }

        public int VipPopupCountForTest
        {
            get { int n = 0; foreach (InGameVipForm f in vipPopups.Values) if (!f.IsDisposed) n++; return n; }
        }

        // ---------------- game start ----------------

        /// <summary>Starts the game with the saved account at accountIdx (-1: none) off the UI thread.</summary>
        public void StartGame(int accountIdx)
        {
            // An out-of-range index launches with no account: index -1 and an empty user.
            AccountStore.Account acc = accountIdx >= 0 && accountIdx < accounts.Items.Count ? accounts.Items[accountIdx] : null;
            LaunchGame(acc == null ? -1 : accountIdx, acc == null ? "" : acc.User, null);
        }

        void LaunchGame(int accountIdx, string user, string cooldownKey)
        {
            // A launch requested while busy, including one from auto-relaunch, returns without
            // doing anything.
            if (busy) return;
            busy = true;
            SetButtons(false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                // Exceptions become the error text, so the UI is always released in the
                // BeginInvoke below.
                try { err = Launch(accountIdx, user, cooldownKey); }
                catch (Exception ex) { err = ex.Message; }
                if (err != null) log.Say("開始遊戲失敗: " + err);
                BeginInvoke((MethodInvoker)delegate
                {
                    // A null result means success and shows "Game started".
                    SetStatus(err ?? L10n.T("遊戲已啟動", "Game started"), err == null ? UiTheme.Current.Ok : UiTheme.Current.Bad);
                    SetButtons(true);
                    busy = false;
                });
            });
        }

        /// <summary>Integrity gate, anti-cheat check, then the client; returns the refusal or null.</summary>
        string Launch(int accountIdx, string user, string cooldownKey)
        {
            // Integrity check and repair come first, with progress on the status line; a failure
            // stops the launch with its message.
            IntegrityCheckResult ic = IntegrityEngine.VerifyAndRepairBeforeLaunch(engine, exePath, true, s => SetStatus(s, UiTheme.Current.Text));
            if (!ic.Ok) return ic.ErrorMessage;
            string tool; int toolPid;
            // A forbidden tool that is running refuses the launch and names the tool.
            if (AntiCheatScanner.ScanRunning(out tool, out toolPid))
                return AntiCheatScanner.ForbiddenMessagePrefix + L10n.T("：請先關閉 ", ": close ") + tool;
            if (!debouncer.TryAcquire(DateTime.UtcNow)) return L10n.T("啟動太頻繁，請稍候再試", "Starting too often, please wait");
            LaunchSpec spec = GameLaunchHelper.ResolveStartSpec(cfg.InstallDir, cfg.GameExeDir);
            if (spec == null) return L10n.T("找不到 Game.exe，請先更新或修復", "Game.exe not found: update or repair first");
            string gameDir = cfg.ResolveGameDir();
            // Game pids before and after the start are handed to the session and relaunch manager
            // along with the new pid.
            List<uint> before = WinManager.GamePids(gameDir);
            uint pid;
            // Disposing the Process object releases only its handle; the game keeps running.
            using (Process p = Process.Start(GameLaunchHelper.BuildStartInfo(spec))) pid = (uint)p.Id;
            List<uint> after = WinManager.GamePids(gameDir);
            log.Say("開始遊戲: PID " + pid + (user.Length > 0 ? " 帳號 " + user : ""));
            // Invoke waits, so this bookkeeping is done on the UI thread before auto-login is
            // sent.
            Invoke((MethodInvoker)delegate
            {
                // An empty user is recorded too, so later HUD actions from this pid are not
                // manual.
                launchAccounts[pid] = user;
                if (user.Length > 0) session.RecordLaunch(before, after, pid, user);
                relaunch.RegisterLaunch(before, after, pid, accountIdx, user, cooldownKey, DateTime.UtcNow);
            });
            string pw;
            // Auto-login runs only when the session has saved credentials for the user; the
            // preferred character comes from the account at the index, if any.
            if (user.Length > 0 && session.TryGetSavedCredentials(accounts, user, out pw))
            {
                AccountStore.Account acc = accountIdx >= 0 && accountIdx < accounts.Items.Count ? accounts.Items[accountIdx] : null;
                GameAutoLoginIpc.SendAsyncAfterLaunch(pid, gameDir, before, user, pw, acc == null ? "" : acc.PreferredChar, log);
            }
            return null;
        }

        // ---------------- supervision: auto-relaunch, anti-cheat watch ----------------

        void Supervise()
        {
            string gameDir = cfg.ResolveGameDir();
            List<uint> pids = WinManager.GamePids(gameDir);
            // The counter advances only on ticks with running games and no scan in progress, so a
            // scan runs on every fifth such tick.
            if (pids.Count > 0 && !scanBusy && superviseTick++ % 5 == 0)
            {
                scanBusy = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string tool; int toolPid;
                    if (AntiCheatScanner.ScanRunning(out tool, out toolPid))
                    {
                        // A forbidden tool closes the managed games, then the launcher is restored
                        // and activated with the reason.
                        int n = AntiCheatScanner.TerminateManagedGames(gameDir, log);
                        log.Say("ANTICHEAT " + tool + " (PID " + toolPid + ")，已關閉 " + n + " 個遊戲");
                        BeginInvoke((MethodInvoker)delegate
                        {
                            SetStatus(AntiCheatScanner.ForbiddenMessagePrefix + "：" + tool, UiTheme.Current.Bad);
                            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                            Activate();
                        });
                    }
                    // Cleared on the worker thread once the scan is done, so the next qualifying
                    // tick can scan again.
                    scanBusy = false;
                });
            }
            // Online state per pid comes from connections to the configured gate port.
            Dictionary<uint, bool> online = TcpMonitor.OnlineByPid(cfg.GatePort, pids);
            RelaunchDecision d = relaunch.Evaluate(cfg, pids, online, DateTime.UtcNow);
            // With no decision, or a VIP check still running, nothing happens this tick; Evaluate
            // is asked again on the next one.
            if (d == null || relaunchBusy) return;
            relaunchBusy = true;
            // The account is looked up by index, then by name (the last case-insensitive match
            // wins), then made from the name alone; with no name it stays null.
            AccountStore.Account acc = d.AccountIdx >= 0 && d.AccountIdx < accounts.Items.Count ? accounts.Items[d.AccountIdx] : null;
            if (acc == null)
                foreach (AccountStore.Account a in accounts.Items)
                    if (string.Equals(a.User, d.AccountName, StringComparison.OrdinalIgnoreCase)) acc = a;
            if (acc == null && !string.IsNullOrEmpty(d.AccountName)) acc = new AccountStore.Account { User = d.AccountName };
            // Read on the UI thread before the worker uses it.
            string api = cfg.ResolveApiBaseUrl();
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool isVip; string reason;
                // The VIP check runs off the UI thread; the outcome is applied back on it.
                bool checkedOk = VipAutoRelaunchGate.TryVerifyAccountVip(api, acc, session, out isVip, out reason);
                BeginInvoke((MethodInvoker)delegate
                {
                    relaunchBusy = false;
                    if (!checkedOk || !isVip)
                    {
                        // Without a confirmed VIP status, auto-relaunch is suppressed for that pid
                        // and the reason is logged and shown.
                        relaunch.SuppressAutoRelaunch(d.TargetPid);
                        log.Say("自動重開略過 PID " + d.TargetPid + ": " + reason);
                        SetStatus(reason, UiTheme.Current.Bad);
                        return;
                    }
                    // Callbacks: a pid counts as offline unless TcpMonitor marks it online, the
                    // kill step logs its detail, and launches go through LaunchGame with the
                    // decision's account and cooldown key.
                    relaunch.ExecuteDecision(d, DateTime.UtcNow,
                        p => { Dictionary<uint, bool> o = TcpMonitor.OnlineByPid(cfg.GatePort, new List<uint> { p }); return !(o.ContainsKey(p) && o[p]); },
                        p => { string detail; bool k = WinManager.KillOfflineGamePid(p, gameDir, cfg.GatePort, out detail); log.Say("自動重開關閉 PID " + p + ": " + detail); return k; },
                        (idx, key) => LaunchGame(idx, d.AccountName ?? "", key),
                        line => log.Say(line));
                });
            });
        }

        // ---------------- boss key ----------------

        /// <summary>Parses "Ctrl+Alt+H" style text into RegisterHotKey modifiers and key.</summary>
        static bool ParseHotkey(string text, out uint mods, out uint vk)
        {
            // "Ctrl+Alt+H" gives MOD_CONTROL | MOD_ALT and the H key. An unknown token fails, the
            // last key token wins, and text with no key fails. Enum.TryParse also accepts a number
            // as a raw key value.
            mods = 0; vk = 0;
            foreach (string raw in (text ?? "").Split('+'))
            {
                string t = raw.Trim().ToLowerInvariant();
                if (t == "ctrl" || t == "control") mods |= WinManager.MOD_CONTROL;
                else if (t == "alt") mods |= WinManager.MOD_ALT;
                else if (t == "shift") mods |= WinManager.MOD_SHIFT;
                else if (t == "win") mods |= WinManager.MOD_WIN;
                else
                {
                    Keys k;
                    if (!Enum.TryParse(raw.Trim(), true, out k)) return false;
                    vk = (uint)k;
                }
            }
            return vk != 0;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            uint mods, vk;
            // Registered when the handle exists, because RegisterHotKey needs it; a recreated
            // handle registers again.
            bossKeyOn = ParseHotkey(cfg.Hotkey, out mods, out vk) && WinManager.RegisterHotKey(Handle, BossKeyId, mods, vk);
            if (!bossKeyOn) log.Say("WARN 老闆鍵註冊失敗: " + cfg.Hotkey);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregistered before the base class destroys the handle, and only when registration
            // succeeded.
            if (bossKeyOn) WinManager.UnregisterHotKey(Handle, BossKeyId);
            bossKeyOn = false;
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // The boss key toggles hiding of the game windows and the message is consumed; the
            // state flips whatever the window count.
            if (m.Msg == WinManager.WM_HOTKEY && m.WParam.ToInt32() == BossKeyId)
            {
                string gameDir = cfg.ResolveGameDir();
                int n = gamesHidden ? WinManager.ShowAll(gameDir) : WinManager.HideAll(gameDir);
                gamesHidden = !gamesHidden;
                log.Say("老闆鍵: " + (gamesHidden ? "隱藏 " : "顯示 ") + n + " 個遊戲視窗");
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped first so Supervise does not run while the IPC window and
                // popups are being disposed.
                superviseTimer.Stop();
                ipc.Dispose();
                foreach (InGameVipForm f in vipPopups.Values) if (!f.IsDisposed) f.Dispose();
                if (webPopup != null && !webPopup.IsDisposed) webPopup.Dispose();
                if (auctionPopup != null && !auctionPopup.IsDisposed) auctionPopup.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
