/*
 * Drives the in-game VIP panel, the web popup, the auction form and the top-up rail against a
 * local portal server that each test starts. Each test then checks the forms' test-exposed state
 * and what the portal, the session file and the accounts file hold afterwards. Every test builds
 * its own Portal in a scratch folder, so the session file, the accounts file and the log all live
 * under p.Dir, which Dispose deletes. Forms sit off screen and are driven by calling protected
 * mouse handlers through reflection. Temp.Pump spins the message loop until background work shows
 * in the form. Saved and StoredToken reread the session from disk on every call, so assertions see
 * what was persisted, not what a form holds in memory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IxdeVio.Tests
{
    /// <summary>The in-game popups (VIP panel, web pages, auction) and the top-up rail against the portal stand-in.</summary>
    public class VipPanelTests
    {
        const string User = "player01", Pass = "pass1234";
        /// <summary>
        /// A location far outside the visible desktop, so the forms these tests show stay out of
        /// view.
        /// </summary>
        static readonly Point OffScreen = new Point(-32000, -32000);

        /// <summary>
        /// Each call builds a new object over the same default path under p.Dir, so separate
        /// instances share state only through the file.
        /// </summary>
        static VipSessionState Session(Portal p) { return new VipSessionState(VipSessionState.DefaultPath(p.Dir)); }
        static AccountStore Accounts(Portal p) { return new AccountStore(Path.Combine(p.Dir, "accounts.json")); }
        static string LogPath(Portal p) { return Path.Combine(p.Dir, "test.log"); }

        /// <summary>
        /// Location only takes effect with a Manual start position, which is why both are set
        /// together.
        /// </summary>
        static InGameVipForm Panel(Portal p, AccountStore accounts, VipSessionState session)
        {
            return new InGameVipForm(p.NewCfg(), new Log(LogPath(p)), accounts, session) { StartPosition = FormStartPosition.Manual, Location = OffScreen };
        }

        /// <summary>
        /// Signs in straight against the portal API and fails the test with the portal's message
        /// when that is refused. The returned token is what tests put into the session before
        /// opening a form.
        /// </summary>
        static string Login(Portal p, string user = User, string pass = Pass)
        {
            string tok, msg;
            Assert.True(VipBotClient.Login(p.Server.BaseUrl, user, pass, out tok, out msg), msg);
            return tok;
        }

        /// <summary>The session as saved to its file.</summary>
        static VipSessionState Saved(Portal p)
        {
            // Load reads the file as it stands now, so a call made after the form acts shows that
            // form's writes.
            VipSessionState s = Session(p);
            s.Load();
            return s;
        }

        /// <summary>
        /// Returns null when the saved session has no token for the user, which the stale-token and
        /// failed sign-in tests assert.
        /// </summary>
        static string StoredToken(Portal p, string user = User)
        {
            string tok;
            return Saved(p).TryGetToken(user, out tok) ? tok : null;
        }

        /// <summary>The character as the portal holds it now.</summary>
        static VipBotCharInfo PortalChar(Portal p, int charId)
        {
            // The request uses the token the panel saved, so it reads server-side config after the
            // panel's own requests. Single fails unless exactly one character comes back.
            VipBotStateResponse st = VipBotClient.GetState(p.Server.BaseUrl, StoredToken(p), charId);
            Assert.True(st.Ok, st.Message);
            return st.Chars.Single();
        }

        /// <summary>The panel opened for player01 holding a token, once its characters are loaded.</summary>
        static InGameVipForm OpenSynced(Portal p, VipSessionState session)
        {
            // The token is stored before the panel opens, so the panel syncs straight away without
            // showing the bind card, and the pump waits until it has picked a character.
            session.SetToken(User, Login(p));
            InGameVipForm f = Panel(p, Accounts(p), session);
            f.OpenForGame(IntPtr.Zero, User, true);
            Temp.Pump(() => f.CurrentCharForTest != null);
            return f;
        }

        static ThemedButton Button(Control root, string text) { return Temp.Find<ThemedButton>(root, b => b.Text == text); }

        /// <summary>A left press and release at the point (the centre by default), as the mouse gives them.</summary>
        static void Press(Control c, Point? at = null)
        {
            // Defaults to the control's centre when no point is given, which lands inside a plain
            // button.
            Point pt = at ?? new Point(c.Width / 2, c.Height / 2);
            var e = new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0);
            // Reflection reaches Control's protected handlers, so a custom-drawn control gets the
            // down and up pair with no real mouse input.
            foreach (string m in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(m, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        /// <summary>Types the password into the bind card and presses its button.</summary>
        static void QuickBind(InGameVipForm f, string password)
        {
            // The bind card's password box is taken as the first text box that masks its input.
            Temp.Find<TextBox>(f, t => t.UseSystemPasswordChar).Text = password;
            Press(Button(f, f.QuickBindButtonTextForTest));
        }

        [Fact]
        public void QuickBindLogsInStoresTheTokenAndSavesTheAccountProtected()
        {
            using (var p = new Portal())
            {
                AccountStore accounts = Accounts(p);
                using (InGameVipForm f = Panel(p, accounts, Session(p)))
                {
                    int saved = 0;
                    f.AccountSaved += () => saved++;
                    // The session has no token for player01, so opening with a character name
                    // shows the bind card.
                    f.OpenForGame(IntPtr.Zero, User, "HeroTwo", true, true, OffScreen);
                    Assert.True(f.IsQuickBindVisibleForTest);
                    QuickBind(f, Pass);
                    // Waiting for a current character covers both the sign-in and the character
                    // sync that follows it.
                    Temp.Pump(() => f.CurrentCharForTest != null);

                    Assert.False(f.IsQuickBindVisibleForTest);
                    Assert.Equal(1, saved);
                    Assert.True(VipBotClient.GetState(p.Server.BaseUrl, StoredToken(p), null).Ok);
                    // The accounts file must not hold the password as plain text, yet Unprotect on
                    // the stored value gives it back.
                    Assert.DoesNotContain(Pass, File.ReadAllText(accounts.FilePath));
                    AccountStore.Account a = Accounts(p).Items.Single();
                    Assert.Equal(User, a.User);
                    Assert.Equal(Pass, AccountStore.Unprotect(a.PwB64));
                    // The saved account records the character name that OpenForGame was given.
                    Assert.Equal(new[] { "HeroTwo" }, a.Chars);
                }
            }
        }

        [Fact]
        public void OpeningSyncsTheCharactersBindsTheOnlineOrLiveOneAndRefreshesTheToken()
        {
            using (var p = new Portal())
            {
                string login = Login(p);
                Session(p).SetToken(User, login);
                using (InGameVipForm f = Panel(p, Accounts(p), Session(p)))
                {
                    f.OpenForGame(IntPtr.Zero, User, true);
                    Temp.Pump(() => f.CurrentCharForTest != null);
                    // The portal lists two characters for player01. The panel picks HeroTwo and
                    // saves its id, 777, as the user's last character.
                    Assert.Equal(2, f.CharComboForTest.Items.Count);
                    Assert.Equal("HeroTwo", f.CurrentCharForTest.Name);
                    Assert.Equal(777, Saved(p).LastCharIdByUser[User]);
                    // A token with less than 12 h left is exchanged in the background.
                    Temp.Pump(() => StoredToken(p) != login);
                    Assert.True(VipBotClient.GetState(p.Server.BaseUrl, StoredToken(p), null).Ok);

                    // The game window's own character wins over the online one.
                    f.OpenForGame(IntPtr.Zero, User, " heroone ", true, true, OffScreen);
                    Assert.Equal(555, f.CurrentCharForTest.CharId);
                    // The sync finishes in the background, so waiting for the synced status shows
                    // that it kept the game window's character, 555, rather than switching back to
                    // 777.
                    Temp.Pump(() => f.VipStatusTextForTest.Contains(L10n.T("已同步", "Synced")));
                    Assert.Equal(555, f.CurrentCharForTest.CharId);
                    Assert.Equal(555, Saved(p).LastCharIdByUser[User]);
                }
            }
        }

        [Fact]
        public void ApplySettingsSavesTheRadiusToThePortal()
        {
            using (var p = new Portal())
            {
                // Radius buttons are disabled for a non-VIP character (see the free-tier test), so
                // VIP is set on the portal before the panel syncs.
                p.Server.SetVip(777, true);
                using (InGameVipForm f = OpenSynced(p, Session(p)))
                {
                    Press(Button(f, "1500"));
                    Press(Button(f, L10n.T("套用設定", "Apply Settings")));
                    Temp.Pump(() => f.VipStatusTextForTest.StartsWith(L10n.T("已儲存", "Saved")));
                    // The value is read back from the portal, which proves Apply sent the chosen
                    // radius rather than only changing the form.
                    Assert.Equal(1500, PortalChar(p, 777).Config.Radius);
                }
            }
        }

        [Fact]
        public void HuntButtonStartsAndStopsHuntingForAVipCharacter()
        {
            using (var p = new Portal())
            {
                p.Server.SetVip(777, true);
                using (InGameVipForm f = OpenSynced(p, Session(p)))
                {
                    // The button is looked up again on each press by its bounds and current text,
                    // because its text flips between the start and stop labels.
                    Func<ThemedButton> hunt = () => Temp.Find<ThemedButton>(f, b => b.Bounds == f.HuntButtonBoundsForTest && b.Text == f.HuntButtonTextForTest);
                    Assert.Equal(VipHuntCfg.StartText, f.HuntButtonTextForTest);
                    Press(hunt());
                    Temp.Pump(() => f.HuntButtonTextForTest == VipHuntCfg.StopText);
                    Assert.Equal(1, PortalChar(p, 777).Config.Autohunt);
                    // Starting the hunt also stores "here" as the origin on the portal.
                    Assert.Equal("here", PortalChar(p, 777).Config.Origin);
                    Press(hunt());
                    Temp.Pump(() => f.HuntButtonTextForTest == VipHuntCfg.StartText);
                    Assert.Equal(0, PortalChar(p, 777).Config.Autohunt);
                }
            }
        }

        [Fact]
        public void NonVipCharacterGetsTheLockedFreeTierUntilVipShowsOnResync()
        {
            using (var p = new Portal())
            using (InGameVipForm f = OpenSynced(p, Session(p)))
            {
                // With no VIP on the portal the badge shows the free tier and the radius buttons
                // are disabled, but the hunt button stays enabled.
                Assert.Contains(L10n.T("免費版", "Free Tier"), f.VipBadgeTextForTest);
                Assert.False(Button(f, "1500").Enabled);
                Assert.True(f.HuntButtonEnabledForTest);

                // A VIP change on the portal reaches the panel only through a resync, and the
                // badge change marks when that has happened.
                p.Server.SetVip(777, true);
                Press(Button(f, L10n.T("↻ 重新同步", "↻ Resync")));
                Temp.Pump(() => f.VipBadgeTextForTest.StartsWith(L10n.T("VIP 有效", "VIP Active")));
                Assert.True(Button(f, "1500").Enabled);
            }
        }

        [Fact]
        public void StaleTokenAsksToBindOrSignsInAgainWithTheSavedPasswordAndAWrongOneSavesNothing()
        {
            using (var p = new Portal())
            {
                VipSessionState session = Session(p);
                // A token the portal refuses.
                session.SetToken(User, "stale.token");
                AccountStore accounts = Accounts(p);
                using (InGameVipForm f = Panel(p, accounts, session))
                {
                    int saved = 0;
                    f.AccountSaved += () => saved++;
                    f.OpenForGame(IntPtr.Zero, User, true);
                    // The portal refuses the token (E_TOKEN): it is dropped and, with no saved password, the bind card shows.
                    Temp.Pump(() => f.IsQuickBindVisibleForTest);
                    Assert.Null(StoredToken(p));

                    // A wrong password keeps the card shown, stores no token, creates no accounts
                    // file and raises no AccountSaved.
                    QuickBind(f, "wrong");
                    Temp.Pump(() => f.VipStatusTextForTest.StartsWith(L10n.T("綁定失敗", "Bind failed")));
                    Assert.True(f.IsQuickBindVisibleForTest);
                    Assert.Null(StoredToken(p));
                    Assert.False(File.Exists(accounts.FilePath));
                    Assert.Equal(0, saved);

                    // With a saved password the refused token is replaced by a silent sign-in.
                    session.SetToken(User, "stale.token");
                    // Adding to accounts.Items in memory is enough, because the panel was built
                    // with this same store object.
                    accounts.Items.Add(new AccountStore.Account { User = User, PwB64 = AccountStore.Protect(Pass) });
                    f.ManualResyncChars();
                    Temp.Pump(() => f.CurrentCharForTest != null);
                    Assert.False(f.IsQuickBindVisibleForTest);
                    Assert.True(VipBotClient.GetState(p.Server.BaseUrl, StoredToken(p), null).Ok);
                }
            }
        }

        [Fact]
        public void WebPopupOpensThePageInEnglishSignedInByTokenOrSavedPassword()
        {
            // L10n.Current is process-wide, so it is restored in finally for the tests that run
            // after this one.
            string lang = L10n.Current;
            try
            {
                L10n.Current = "en";
                using (var p = new Portal())
                {
                    VipSessionState session = Session(p);
                    session.SetToken(User, Login(p));
                    AccountStore accounts = Accounts(p);
                    // player02 has a correct saved password and player03 a wrong one, which drives
                    // the two sign-in outcomes below.
                    accounts.Items.Add(new AccountStore.Account { User = "player02", PwB64 = AccountStore.Protect("pass5678") });
                    accounts.Items.Add(new AccountStore.Account { User = "player03", PwB64 = AccountStore.Protect("nope") });
                    using (var f = new InGameWebPopupForm(p.NewCfg("en"), new Log(LogPath(p)), accounts, session))
                    {
                        Func<string, bool> badge = text => Temp.Find<Label>(f, l => l.Text == text) != null;
                        // player01 already holds a token, so the badge is checked without pumping.
                        // The page URL gets lang=en from the language given to the config.
                        f.OpenForAction(IntPtr.Zero, WinManager.HUD_ACTION_WHEEL, User);
                        Assert.Equal(p.Server.BaseUrl + "/wheel.html?lang=en", f.CurrentUrl);
                        Assert.True(badge("Auto-signed in: player01"));

                        // player02 has no token, so the popup signs in with the saved password in
                        // the background and stores the token it gets.
                        f.OpenForAction(IntPtr.Zero, WinManager.HUD_ACTION_TOPUP_GIFT, "player02");
                        Assert.Equal(p.Server.BaseUrl + "/topup-gift.html?lang=en", f.CurrentUrl);
                        Temp.Pump(() => badge("Auto-signed in: player02"));
                        Assert.True(VipBotClient.GetState(p.Server.BaseUrl, StoredToken(p, "player02"), null).Ok);

                        // A wrong saved password ends in the fallback badge, and no token is
                        // stored.
                        f.OpenForAction(IntPtr.Zero, WinManager.HUD_ACTION_SIGNIN, "player03");
                        Assert.Equal(p.Server.BaseUrl + "/sign.html?lang=en", f.CurrentUrl);
                        Temp.Pump(() => badge("Auto sign-in failed, please sign in on page"));
                        Assert.Null(StoredToken(p, "player03"));
                    }
                }
            }
            finally { L10n.Current = lang; }
        }

        [Fact]
        public void AuctionOpensWithTheAccountTheVipPanelBound()
        {
            using (var p = new Portal())
            {
                VipSessionState session = Session(p);
                using (InGameVipForm vip = Panel(p, Accounts(p), session))
                {
                    vip.OpenForGame(IntPtr.Zero, User, "HeroTwo", true, true, OffScreen);
                    // Pressing the checked box in the bind card clears it, so the bind below does
                    // not save the password.
                    Press(Temp.Find<ThemedCheckBox>(Temp.Find<Panel>(vip, c => c.Name == "pnlQuickBind"), c => c.Checked));
                    QuickBind(vip, Pass);
                    // The panel is disposed once the token is stored. After that the auction form
                    // can rely only on the shared session object.
                    Temp.Pump(() => StoredToken(p) != null);
                }
                // Without "save to accounts" the password stays unsaved; the session alone carries the account.
                Assert.False(File.Exists(Accounts(p).FilePath));
                string tok = StoredToken(p);
                using (var f = new InGameAuctionForm(p.NewCfg(), new Log(LogPath(p)), Accounts(p), session))
                {
                    // With an empty user name the auction form takes its account from the session
                    // the VIP panel bound.
                    f.OpenForGame(IntPtr.Zero, "", true);
                    Assert.Equal(User, f.ActiveUserForTest);
                    // The token is URL-escaped into the query string, and StartsWith leaves room
                    // for further parameters after it.
                    Assert.StartsWith(p.Server.BaseUrl + "/auction.html?midevan_token=" + Uri.EscapeDataString(tok), f.CurrentUrl);
                }
            }
        }

        [Fact]
        public void TopupRailRowsAndMainButtonOpenThePage()
        {
            using (var p = new Portal())
            {
                // Counts calls of the detail callback. Neither press below should reach the detail
                // area.
                int details = 0;
                Cfg cfg = p.NewCfg();
                using (var rail = new TopupRightRail(cfg, new Log(LogPath(p)), () => details++) { Size = new Size(300, 420) })
                {
                    // These values follow the rail's layout: midY is the vertical centre of a
                    // bottom button btnH high, set pad in from the edge.
                    int pad = UiScale.S(8), btnH = UiScale.S(30), midY = rail.Height - pad - btnH / 2;
                    // With no URL opener on the PATH the page cannot open: that is logged, not thrown.
                    string path = Environment.GetEnvironmentVariable("PATH");
                    try
                    {
                        // PATH points at the scratch folder, so no URL opener can be found. It is
                        // restored in finally because the environment is process-wide.
                        Environment.SetEnvironmentVariable("PATH", p.Dir);
                        // The first press lands near the left end of the bottom button and the
                        // second at the top centre of the rail. Both aim at the top-up page.
                        Press(rail, new Point(pad + UiScale.S(20), midY));
                        Press(rail, new Point(rail.Width / 2, UiScale.S(38) + 2));
                    }
                    finally { Environment.SetEnvironmentVariable("PATH", path); }
                    Assert.Equal(0, details);
                    // Each failed open logs one WARN line that names the top-up gift URL, so two
                    // presses give two lines and no exception.
                    Assert.Equal(2, File.ReadAllLines(LogPath(p)).Count(l => l.Contains("WARN") && l.Contains(cfg.TopupGiftUrl)));
                }
            }
        }

        [Fact]
        public void RenderPreviewsWritePngFilesAndKeepTheLanguage()
        {
            using (var p = new Portal())
            {
                string lang = L10n.Current;
                string vip = Path.Combine(p.Dir, "out", "vip.png"), bind = Path.Combine(p.Dir, "out", "bind.png");
                InGameVipForm.RenderPreviewPng(p.NewCfg(), new Log(LogPath(p)), Accounts(p), Session(p), "en", vip);
                InGameVipForm.RenderQuickBindPreviewPng(p.NewCfg(), new Log(LogPath(p)), Accounts(p), Session(p), "en", bind);
                // The PNG file signature. Comparing each file's first eight bytes with it shows
                // that a PNG was written.
                byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                Assert.Equal(signature, File.ReadAllBytes(vip).Take(8).ToArray());
                Assert.Equal(signature, File.ReadAllBytes(bind).Take(8).ToArray());
                // Rendering in English must not leave the process-wide language switched.
                Assert.Equal(lang, L10n.Current);
            }
        }
    }
}
