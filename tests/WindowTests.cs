/*
 * Runs the launcher's MainForm end to end against a local portal server. It covers update and
 * repair, the language overlay, account storage, self-update at start, game start with ticket and
 * gate port, the integrity and anti-cheat checks, auto relaunch and the boss key. Setup writes a
 * fake launcher file that the portal is built to name, lays out the portal with the stub game
 * executable, optionally installs the client and shows the window. Dispose kills the game
 * processes running from the install and restores the language. Tests start an action on the
 * window, Wait pumps messages until Busy clears, and results come from the status text,
 * launcher.log and game_runs.log in the install. The code reads /proc and runs chmod and
 * /bin/sleep, so it needs a Linux host.
 */
extern alias portal;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using portal::IxdeVio.Stubs;
using Xunit;

namespace IxdeVio.Tests
{
    /// <summary>The launcher window as Program starts it, against the portal stand-in.</summary>
    public class WindowTests
    {
        /// <summary>A portal whose manifest names this fake launcher build, and the window for it.</summary>
        sealed class Setup : IDisposable
        {
            public readonly string Launcher;
            public readonly Portal P;
            public readonly string App;
            public MainForm Win;
            /// <summary>
            /// Captured at construction so that Dispose can restore the process-wide language,
            /// which ToggleLanguage changes.
            /// </summary>
            readonly string prevLang = L10n.Current;

            public Setup(string lang = "tc", bool install = true)
            {
                string dir = Temp.NewDir();
                Launcher = Path.Combine(dir, "Launcher.exe");
                // The content only has to be distinct. The integrity test later rewrites this file
                // so the launcher no longer matches the one the portal names.
                File.WriteAllText(Launcher, "THIS-BUILD");
                P = new Portal(Launcher, Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "stubs", "Game.exe"));
                App = MainFormTests.AppDir(P, lang);
                if (install)
                {
                    // The client is installed through a separate engine before the window opens,
                    // so tests that need a client start with one in place.
                    P.NewEngine().Install(true);
                    // Files the launcher writes are not executable on Linux; Windows needs no such step.
                    Process.Start("chmod", "+x \"" + P.Installed("system/Game.exe") + "\"").WaitForExit();
                }
                Win = new MainForm(App, Launcher, false, false) { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(0, 0) };
                Win.Show();
            }

            /// <summary>
            /// The limit is ninety seconds, because update, verify and game starts all run in the
            /// background.
            /// </summary>
            public void Wait() { Temp.Pump(() => !Win.Busy, 90); }

            public string Log { get { return File.ReadAllText(Path.Combine(App, "launcher.log")); } }

            /// <summary>
            /// Each line records one client start. Tests count the lines to tell whether a start
            /// went through, and read its pid and environment from them.
            /// </summary>
            public string[] Runs()
            {
                string f = P.Installed("game_runs.log");
                return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
            }

            public void Dispose()
            {
                Win.Dispose();
                // Kills every game process running from the install's system folder, so no client
                // outlives the test.
                foreach (uint pid in WinManager.GamePids(P.Installed("system"))) Running.Kill((int)pid);
                P.Dispose();
                L10n.Current = prevLang;
            }
        }

        [Fact]
        public void ShowsTheAnnouncementWithItsHistory()
        {
            using (var s = new Setup(install: false))
            {
                // A fresh engine loads the announcement on its own, which gives the expected title
                // and history.
                var a = s.P.NewEngine().LoadAnnouncement();
                // The window fetches the announcement in the background, so the pump waits until
                // the second history entry appears.
                Temp.Pump(() => s.Win.AnnouncementText.Contains(a.History[1].Title));
                Assert.StartsWith(a.Title, s.Win.AnnouncementText);

                // Scrolled to its end, the announcement view draws its last row at every height.
                ThemedTextView view = Temp.Find<ThemedTextView>(s.Win, v => v.Text == s.Win.AnnouncementText);
                // Undocking lets the size be set by hand below.
                view.Dock = DockStyle.None;
                view.Text = new string('\n', 10) + "END";
                MethodInfo wheel = typeof(ThemedTextView).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo paint = typeof(ThemedTextView).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic);
                // Each height from 40 to 79 px is tried. Ten wheel-down steps scroll past the end,
                // and the paint must leave at least one pixel that differs from the top-left
                // background within the first 290 scaled columns.
                for (int h = 40; h < 80; h++)
                {
                    view.Size = new Size(UiScale.S(300), h);
                    for (int i = 0; i < 10; i++) wheel.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120) });
                    using (var bmp = new Bitmap(UiScale.S(300), h))
                    {
                        using (Graphics g = Graphics.FromImage(bmp)) paint.Invoke(view, new object[] { new PaintEventArgs(g, view.ClientRectangle) });
                        Color bg = bmp.GetPixel(0, 0);
                        bool ink = false;
                        for (int x = 0; x < UiScale.S(290) && !ink; x++)
                            for (int y = 0; y < h && !ink; y++) ink = bmp.GetPixel(x, y) != bg;
                        Assert.True(ink, "height " + h);
                    }
                }
            }
        }

        [Fact]
        public void UpdateAndRepairFromTheWindow()
        {
            using (var s = new Setup())
            {
                // A 50000-byte file replaces map01 on the portal, and Rehash brings the portal's
                // manifest up to date, so the update must download the new content.
                File.WriteAllText(s.P.ClientFile("data/map01.dat"), new string('m', 50000));
                PortalLayout.Rehash(s.P.Root);
                s.Win.StartUpdate(false);
                // StartUpdate returns at once with Busy set, and the work finishes in the
                // background.
                Assert.True(s.Win.Busy);
                s.Wait();
                Assert.Contains("0 bad", s.Win.StatusText);
                Assert.Equal(1000, s.Win.ProgressValue);
                Assert.Equal(50000, new FileInfo(s.P.Installed("data/map01.dat")).Length);

                // The install's copy keeps the same size but gets different bytes. The repair run
                // then restores the portal's content.
                File.WriteAllText(s.P.Installed("data/map01.dat"), new string('x', 50000));
                s.Win.StartUpdate(true);
                s.Wait();
                Assert.Contains("0 bad", s.Win.StatusText);
                Assert.Equal(new string('m', 50000), File.ReadAllText(s.P.Installed("data/map01.dat")));

                // An unreachable server is shown, not thrown.
                s.P.Server.Dispose();
                s.Win.StartUpdate(false);
                s.Wait();
                Assert.StartsWith("失敗", s.Win.StatusText);
            }
        }

        [Fact]
        public void LanguageSwitchSavesTheGatePortAndAppliesTheOverlay()
        {
            using (var s = new Setup())
            {
                // The English overlay manifest is read from the portal's files, which gives the
                // files and hashes the switch must install.
                var en = LangOverlayManifest.Parse(File.ReadAllText(s.P.ClientFile("lang_en/manifest_en.json")), "");
                s.Win.ToggleLanguage();
                s.Wait();
                Cfg saved = Cfg.Load(Path.Combine(s.App, "launcher.json"), "");
                Assert.Equal("en", saved.Language);
                // After switching to English the saved config holds gate port 1976, and the game
                // start below uses it.
                Assert.Equal(1976, saved.GatePort);
                Assert.Contains("EN ✓", MainForm.LangButtonText());
                // Every overlay file in the install must now hash to its manifest entry.
                foreach (MFile f in en.Files) Assert.Equal(f.H, Engine.Md5File(s.P.Installed(f.P)));

                // The English client connects to the gate on 1976 and counts as online there.
                using (var gate = new GateListener(1976))
                {
                    gate.Start();
                    s.Win.StartGame(-1);
                    s.Wait();
                    // Waits until the client started above connects to the listener once.
                    Temp.Pump(() => gate.ConnectionCount == 1, 30);
                    uint pid = WinManager.GamePids(s.P.Installed("system")).Single();
                    // OnlineByPid is checked with the saved gate port and the single client pid,
                    // which must be reported online.
                    Assert.True(TcpMonitor.OnlineByPid(saved.GatePort, new System.Collections.Generic.List<uint> { pid })[pid]);
                }

                s.Win.ToggleLanguage();
                s.Wait();
                Assert.Equal("tc", Cfg.Load(Path.Combine(s.App, "launcher.json"), "").Language);
                // Switching back restores the base client: a verify against the main manifest
                // finds no bad files.
                Assert.Equal(0, s.P.NewEngine().Verify(s.P.NewEngine().LoadManifest()).Bad);
            }
        }

        [Fact]
        public void AccountsAreSavedProtectedAndRailDetailOpensTheTopupTab()
        {
            using (var s = new Setup(install: false))
            {
                s.Win.SaveAccount("player02", "pass5678", "MageThree");
                // The same user name in other letter case, with an empty password, merges into the
                // one entry. It keeps the earlier password and takes the new preferred character.
                s.Win.SaveAccount("PLAYER02", "", "MageFour");
                var store = new AccountStore(Path.Combine(s.App, "accounts.json"));
                Assert.Single(store.Items);
                Assert.Equal("pass5678", AccountStore.Unprotect(store.Items[0].PwB64));
                Assert.Equal("MageFour", store.Items[0].PreferredChar);
                Assert.DoesNotContain("pass5678", File.ReadAllText(Path.Combine(s.App, "accounts.json")));

                // The account box is picked with the keyboard: the key goes through the window's
                // pre-processing, as the message loop hands it on, and then to the box.
                s.Win.SaveAccount("player01", "pass1234", "");
                ThemedComboBox box = Temp.Find<ThemedComboBox>(s.Win, c => true);
                Temp.Find<NavStrip>(s.Win, n => true).SelectedIndex = 1;
                box.SelectedIndex = 0;
                box.Focus();
                // A key-down message (0x100) carrying the Down key, built for the box's handle.
                Message down = Message.Create(box.Handle, 0x100, new IntPtr((int)Keys.Down), IntPtr.Zero);
                // If pre-processing does not consume the key, it goes to the box's window
                // procedure, as the message loop would send it on.
                if (box.PreProcessControlMessage(ref down) != PreProcessControlState.MessageProcessed)
                    typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { down });
                Assert.Equal(1, box.SelectedIndex);

                TopupRightRail rail = Temp.Find<TopupRightRail>(s.Win, r => true);
                int pad = UiScale.S(8);
                // A point near the rail's bottom-right corner. A press there must switch the
                // window to tab 2.
                var at = new MouseEventArgs(MouseButtons.Left, 1, rail.Width - pad - UiScale.S(46), rail.Height - pad - UiScale.S(15), 0);
                typeof(TopupRightRail).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rail, new object[] { at });
                Assert.Equal(2, s.Win.SelectedTab);
            }
        }

        [Fact]
        public void SelfUpdateAtStartStagesTheNewLauncherAndCloses()
        {
            string dir = Temp.NewDir();
            try
            {
                string exe = ProcessTests.CopyApp(dir);
                string next = Path.Combine(dir, "next.exe");
                File.Copy(exe, next);
                // Appending text makes next.exe differ from the launcher copy that runs, and the
                // portal is built to name next.exe.
                File.AppendAllText(next, "NEXT-BUILD");
                using (var p = new Portal(next))
                {
                    string app = MainFormTests.AppDir(p);
                    // Unlike the window Setup builds, this one gets true as its first flag, and
                    // the test expects it to close on its own.
                    var win = new MainForm(app, exe, true, false);
                    try
                    {
                        bool closed = false;
                        win.FormClosed += delegate { closed = true; };
                        win.Show();
                        Temp.Pump(() => closed, 90);
                        // The worker it handed to swaps the file in and starts it again.
                        Temp.Pump(() => File.ReadAllBytes(exe).SequenceEqual(File.ReadAllBytes(next)), 90);
                        // The restarted launcher is found in /proc by its path together with the
                        // applied argument.
                        Temp.Pump(() => Running.Processes(exe, SelfUpdate.AppliedArg).Length > 0, 90);
                    }
                    finally
                    {
                        win.Dispose();
                        // Kills any launcher started from the scratch copy, so it does not outlive
                        // the test.
                        Running.KillAll(exe);
                    }
                }
            }
            finally { Temp.Delete(dir); }
        }

        [Fact]
        public void StartGameLaunchesTheClientWithTicketGatePortAndAccount()
        {
            using (var s = new Setup())
            {
                // The account is saved first so that StartGame(0) has an account to start with and
                // to record against the client's pid.
                s.Win.SaveAccount("player01", "pass1234", "HeroTwo");
                s.Win.StartGame(0);
                s.Wait();
                Assert.Equal("遊戲已啟動", s.Win.StatusText);
                string run = Assert.Single(s.Runs());
                Assert.Contains("args=startgame", run);
                Assert.Contains("MIDEVAN_GATE_PORT=1978", run);
                // The run line is split on spaces, and the ticket is the text after the env var
                // name and its equals sign.
                string ticket = run.Split(' ').First(w => w.StartsWith(LaunchTicket.EnvVarName + "=")).Substring(LaunchTicket.EnvVarName.Length + 1);
                // The ticket must verify against the current time within the default allowed skew.
                Assert.True(LaunchTicket.Verify(ticket, DateTime.UtcNow, LaunchTicket.DefaultMaxSkewSeconds));
                // The first word carries the pid after a four-character prefix.
                uint pid = uint.Parse(run.Split(' ')[0].Substring(4));
                Assert.Contains(pid, WinManager.GamePids(s.P.Installed("system")));
                var sess = new VipSessionState(VipSessionState.DefaultPath(s.App));
                sess.Load();
                // The session maps the client's pid to the account that started it.
                Assert.Equal("player01", sess.ResolveAccountForPid(pid));
            }
        }

        [Fact]
        public void IntegrityGateRestoresChangedFilesAndRefusesAForeignLauncher()
        {
            using (var s = new Setup())
            {
                string original = File.ReadAllText(s.P.Installed("system/config.ini"));
                // One tracked file is changed and one unknown file is added under scripts. The
                // start must restore the first and remove the second, and the client still starts
                // once.
                File.WriteAllText(s.P.Installed("system/config.ini"), "speed=99");
                File.WriteAllText(s.P.Installed("scripts/bot.lua"), "rogue");
                s.Win.StartGame(-1);
                s.Wait();
                Assert.Single(s.Runs());
                Assert.Equal(original, File.ReadAllText(s.P.Installed("system/config.ini")));
                Assert.False(File.Exists(s.P.Installed("scripts/bot.lua")));

                // Rewriting the launcher file makes it no longer match the build the portal names,
                // so the next start is refused and no second run appears.
                File.WriteAllText(s.Launcher, "PATCHED-BUILD");
                System.Threading.Thread.Sleep(3100);
                s.Win.StartGame(-1);
                s.Wait();
                Assert.Contains("完整性校驗", s.Win.StatusText);
                Assert.Single(s.Runs());
            }
        }

        [Fact]
        public void AntiCheatRefusesToStartAndClosesRunningGames()
        {
            using (var s = new Setup())
            {
                string tool = Path.Combine(s.P.Dir, "cheatengine");
                // A copy of /bin/sleep under a forbidden name gives a long-running process for the
                // scanner to flag.
                File.Copy("/bin/sleep", tool);
                Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
                s.Win.StartGame(-1);
                s.Wait();
                Assert.Single(s.Runs());
                using (Process cheat = Process.Start(tool, "60"))
                {
                    try
                    {
                        // The watch closes the running client and tells the player.
                        Temp.Pump(() => s.Win.StatusText.StartsWith(AntiCheatScanner.ForbiddenMessagePrefix), 30);
                        // By the time the message shows, the watch has already closed the running
                        // client.
                        Assert.Empty(WinManager.GamePids(s.P.Installed("system")));
                        System.Threading.Thread.Sleep(3100);
                        s.Win.StartGame(-1);
                        s.Wait();
                        // While the process still runs, a new start is refused with a message
                        // naming it, and the run count stays at one.
                        Assert.StartsWith(AntiCheatScanner.ForbiddenMessagePrefix, s.Win.StatusText);
                        Assert.Contains("cheatengine", s.Win.StatusText);
                        Assert.Single(s.Runs());
                    }
                    finally { cheat.Kill(); }
                }
            }
        }

        [Fact]
        public void AutoRelaunchRefusesNonVipThenReplacesTheDeadClientOnceVip()
        {
            using (var gate = new GateListener(1978))
            using (var s = new Setup())
            {
                gate.Start();
                s.Win.SaveAccount("player01", "pass1234", "HeroTwo");
                s.Win.SaveSettings(true, 5, true, 30);
                s.Win.StartGame(0);
                s.Wait();
                Temp.Pump(() => gate.ConnectionCount == 1, 30);
                // Closing the listener drops the client's connection. Without VIP the launcher
                // shows the refusal message instead of relaunching.
                gate.Dispose();
                Temp.Pump(() => s.Win.StatusText == VipAutoRelaunchGate.NonVipMessage, 60);
                // The first client is still the only one running, which shows that nothing
                // relaunched it.
                uint first = WinManager.GamePids(s.P.Installed("system")).Single();

                // Bought VIP: the next dead client is closed and a new one started with the account.
                s.P.Server.SetVip(777, true);
                Process.GetProcessById((int)first).Kill();
                System.Threading.Thread.Sleep(3100);
                s.Win.StartGame(0);
                s.Wait();
                // Three runs are expected: the first start, the start after VIP, and the relaunch
                // that replaces the second client, which has no gate to reach.
                Temp.Pump(() => s.Runs().Length == 3, 60);
                s.Wait();
                uint[] pids = WinManager.GamePids(s.P.Installed("system")).ToArray();
                uint relaunched = pids.Single();
                // The one game process left is the one the third run recorded.
                Assert.Equal(uint.Parse(s.Runs()[2].Split(' ')[0].Substring(4)), relaunched);
                var sess = new VipSessionState(VipSessionState.DefaultPath(s.App));
                sess.Load();
                // The relaunched client is mapped to the same account as the one it replaced.
                Assert.Equal("player01", sess.ResolveAccountForPid(relaunched));
            }
        }

        [Fact]
        public void BossKeyIsRegisteredAndTogglesTheGameWindows()
        {
            using (var s = new Setup(install: false))
            {
                // Registering the same id again fails while the window holds the boss key.
                Assert.False(WinManager.RegisterHotKey(s.Win.Handle, MainForm.BossKeyId, WinManager.MOD_CONTROL | WinManager.MOD_ALT, WinManager.VK_H));
                MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                Message m = Message.Create(s.Win.Handle, WinManager.WM_HOTKEY, new IntPtr(MainForm.BossKeyId), IntPtr.Zero);
                // Two hotkey messages hide and then show the game windows, and the log records
                // both. No client runs here, so both log lines end in 0.
                wndProc.Invoke(s.Win, new object[] { m });
                wndProc.Invoke(s.Win, new object[] { m });
                Assert.Contains("老闆鍵: 隱藏 0", s.Log);
                Assert.Contains("老闆鍵: 顯示 0", s.Log);
                IntPtr h = s.Win.Handle;
                s.Win.Close();
                // Once the window closes, the id is free again: registering it succeeds, and it is
                // then released.
                Assert.True(WinManager.RegisterHotKey(h, MainForm.BossKeyId, 0, WinManager.VK_H));
                WinManager.UnregisterHotKey(h, MainForm.BossKeyId);
            }
        }
    }
}
