/*
 * Unit tests for the launcher's standalone rules: config normalisation, manifest parsing, session
 * state, relaunch timing, tickets, INI edits, hunt toggles, tool detection and parsing of bot
 * answers. Each test runs on in-memory values or on a temp folder removed in finally.
 * AutoRelaunchManager is driven with explicit times offset from T0, so every delay and cooldown
 * can be stepped through exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace IxdeVio.Tests
{
    public class CfgTests
    {
        [Fact]
        public void LoadSaveRoundTripClampsAndNormalizes()
        {
            string dir = Temp.NewDir();
            try
            {
                string path = Path.Combine(dir, "launcher.json");
                // The input mixes invalid values: an empty baseUrl, miniTopMost as 0, a padded
                // lower-case layout, delay 2, cooldown 10, an upper-case language, and an API URL
                // with a port and a trailing slash.
                File.WriteAllText(path, "{\"baseUrl\":\"\",\"gatePort\":2000,\"miniTopMost\":0,\"topupLayout\":\" b \"," +
                    "\"autoRelaunch\":true,\"autoRelaunchDelaySec\":2,\"autoRelaunchCooldownSec\":10,\"language\":\"EN\",\"apiBaseUrl\":\"http://h:8443/\"}");
                Cfg c = Cfg.Load(path, "def");
                // Load fills the empty baseUrl from the Cfg defaults and InstallDir from its
                // second argument. Delay 2 comes back as 5, cooldown 10 as 30, " b " as "B" and
                // "EN" as "en". ResolveApiBaseUrl drops the :8443 port and the trailing slash.
                Assert.Equal(new Cfg().BaseUrl, c.BaseUrl);
                Assert.Equal("def", c.InstallDir);
                Assert.Equal(2000, c.GatePort);
                Assert.False(c.MiniTopMost);
                Assert.Equal("B", c.TopupLayout);
                Assert.True(c.AutoRelaunch);
                Assert.Equal(5, c.AutoRelaunchDelaySec);
                Assert.Equal(30, c.AutoRelaunchCooldownSec);
                Assert.Equal("en", c.Language);
                Assert.Equal("http://h", c.ResolveApiBaseUrl());

                // Values set in code pass through Save and Load the same way: delay 500 becomes
                // 120, and the unknown layout "x" becomes "A".
                c.AutoRelaunchDelaySec = 500;
                c.TopupLayout = "x";
                c.Save(path);
                Cfg back = Cfg.Load(path, "def");
                Assert.Equal(120, back.AutoRelaunchDelaySec);
                Assert.Equal("A", back.TopupLayout);
                Assert.False(back.MiniTopMost);
                // ResolveGameDir is the install directory plus system.
                Assert.Equal(Path.Combine("def", "system"), back.ResolveGameDir());

                File.WriteAllText(path, "not json");
                // Unparseable JSON does not throw; Load returns defaults, with gate port 1978.
                Assert.Equal(1978, Cfg.Load(path, "def").GatePort);
            }
            finally { Temp.Delete(dir); }
        }
    }

    public class ManifestTests
    {
        [Fact]
        public void ParseSortsFilesAndPartsAndReadsLauncherEntries()
        {
            // The entry with an empty path, the part with no name and the non-string 5 in delete
            // are all dropped.
            Manifest m = Manifest.Parse("{\"version\":3,\"files\":[{\"p\":\"b.txt\",\"s\":2,\"h\":\"x\"},{\"p\":\"\",\"s\":1},{\"p\":\"a.txt\",\"s\":1,\"h\":\"y\",\"b\":0}]," +
                "\"parts\":[{\"i\":2,\"name\":\"p2.zip\"},{\"i\":1,\"name\":\"p1.zip\",\"size\":10,\"md5\":\"m\"},{\"i\":3}]," +
                "\"delete\":[\"old.txt\",5],\"dirs\":[\"log\"],\"launcher\":{\"p\":\"L.exe\",\"version\":7,\"h\":\"AB\"}}");
            // Files and parts come back sorted whatever their JSON order. A missing b reads as -1,
            // and so does a missing part size.
            Assert.Equal(new[] { "a.txt", "b.txt" }, new[] { m.Files[0].P, m.Files[1].P });
            Assert.Equal(0, m.Files[0].B);
            Assert.Equal(-1, m.Files[1].B);
            Assert.Equal(2, m.Parts.Count);
            Assert.Equal("p1.zip", m.Parts[0].Name);
            Assert.Equal(-1, m.Parts[1].Size);
            Assert.Equal(new[] { "old.txt" }, m.Delete.ToArray());
            Assert.True(m.HasLauncher);
            Assert.Equal("L.exe", m.LauncherFile);
            // The launcher version is read as the text "7", and its hash is lower-cased to "ab".
            Assert.Equal("7", m.LauncherVersion);
            Assert.Equal("ab", LauncherEntry.FromManifest(m).Md5);
            Assert.False(LauncherEntry.FromManifest(m, true).Present);
            // A top-level array instead of an object throws FormatException.
            Assert.Throws<FormatException>(() => Manifest.Parse("[1,2]"));
        }
    }

    public class VipSessionStateTests
    {
        [Fact]
        public void SessionTokensPersistProtectedAndResolveAccounts()
        {
            string dir = Temp.NewDir();
            try
            {
                var accounts = new AccountStore(Path.Combine(dir, "accounts.json"));
                // The store is never saved. It only feeds the credential lookup below, with the
                // password kept through AccountStore.Protect.
                accounts.Items.Add(new AccountStore.Account { User = "player01", PwB64 = AccountStore.Protect("pass1234") });

                string file = VipSessionState.DefaultPath(dir);
                var s = new VipSessionState(file);
                // Pid 42 is tied to player01 at launch. The token must not appear as plain text in
                // the file, yet a second instance loading that file reads it back.
                s.RecordLaunch(new uint[] { 1 }, new uint[] { 1, 42 }, 0, "player01", true);
                s.SetToken("player01", "tok-secret", true, true);
                s.SetLastCharId("player01", 777, true);
                Assert.DoesNotContain("tok-secret", File.ReadAllText(file));
                var view = new VipSessionState(file);
                view.Load();
                string tok;
                Assert.True(view.TryGetToken("player01", out tok));
                Assert.Equal("tok-secret", tok);
                Assert.Equal("player01", view.ResolveAccountForPid(42));
                Assert.Equal(777, view.LastCharIdByUser["player01"]);
                string pw;
                // User lookup ignores case, and the protected password comes back as the original
                // text.
                Assert.True(view.TryGetSavedCredentials(accounts, "PLAYER01", out pw));
                Assert.Equal("pass1234", pw);

                // A HUD identity wins over the fallbacks, even when empty.
                view.ResolveAccountForHudV2(new IntPtr(0x77), 0, "", "", false);
                Assert.Equal("", view.ResolveAccountForGameHwnd(new IntPtr(0x77), accounts, null));
                Assert.Equal("player01", view.ResolveAccountForGameHwnd(IntPtr.Zero, accounts, null));

                File.WriteAllText(file, "{broken");
                var corrupt = new VipSessionState(file);
                // A corrupt file loads as empty state instead of throwing.
                corrupt.Load();
                Assert.Empty(corrupt.Tokens);
            }
            finally { Temp.Delete(dir); }
        }
    }

    public class AutoRelaunchManagerTests
    {
        /// <summary>
        /// A fixed base time; every timing case adds seconds to it, so results do not depend on the
        /// clock.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void RelaunchesOnlyAfterDelayOutsideCooldownAndWhenStillOffline()
        {
            var cfg = new Cfg { AutoRelaunch = true, AutoRelaunchDelaySec = 10, AutoRelaunchCooldownSec = 60 };
            var m = new AutoRelaunchManager();
            var pids = new List<uint> { 100 };
            var offline = new Dictionary<uint, bool> { { 100, false } };
            m.RegisterLaunch(null, null, 100, 0, "player01", null, T0);

            // With a delay of 10 s, pid 100 (registered at T0) gives nothing at 0 or 5 s. At 11 s
            // it gives a decision with cooldown key acc:0, built from account index 0.
            Assert.Null(m.Evaluate(cfg, pids, offline, T0));
            Assert.Null(m.Evaluate(cfg, pids, offline, T0.AddSeconds(5)));
            RelaunchDecision d = m.Evaluate(cfg, pids, offline, T0.AddSeconds(11));
            Assert.NotNull(d);
            Assert.Equal(100u, d.TargetPid);
            Assert.Equal("player01", d.AccountName);
            Assert.Equal("acc:0", d.CooldownKey);

            // Back online at the second look: nothing is closed.
            bool killed = false; int relaunched = -1;
            // The first callback rechecks the pid. Answering false cancels the decision, so the
            // kill callback never runs and the call returns false.
            Assert.False(m.ExecuteDecision(d, T0.AddSeconds(11), p => false, p => killed = true, (i, k) => relaunched = i, null));
            Assert.False(killed);

            Assert.Null(m.Evaluate(cfg, pids, offline, T0.AddSeconds(30)));
            // Nothing comes at 30 s after the cancel. By 41 s a new decision arrives, and
            // confirming it runs kill and then relaunch with index 0.
            d = m.Evaluate(cfg, pids, offline, T0.AddSeconds(41));
            Assert.NotNull(d);
            Assert.True(m.ExecuteDecision(d, T0.AddSeconds(41), p => true, p => killed = true, (i, k) => relaunched = i, null));
            Assert.True(killed);
            Assert.Equal(0, relaunched);
            // Handled: the same pid does not fire twice.
            Assert.Null(m.Evaluate(cfg, pids, offline, T0.AddSeconds(200)));

            // The new client of the same account waits out the global interval and the cooldown.
            var m2 = new AutoRelaunchManager();
            // The relaunch is executed at 20 s. Pid 200 of the same account, registered at 21 s,
            // is past its 10 s delay by 31 s, yet gets a decision only at 81 s, more than 60 s
            // after the relaunch.
            m2.RegisterLaunch(null, null, 100, 0, "player01", null, T0);
            m2.Evaluate(cfg, pids, offline, T0);
            Assert.True(m2.ExecuteDecision(m2.Evaluate(cfg, pids, offline, T0.AddSeconds(20)), T0.AddSeconds(20), p => true, null, null, null));
            m2.RegisterLaunch(null, null, 200, 0, "player01", null, T0.AddSeconds(21));
            var two = new List<uint> { 100, 200 };
            var off2 = new Dictionary<uint, bool> { { 100, false }, { 200, false } };
            Assert.Null(m2.Evaluate(cfg, two, off2, T0.AddSeconds(22)));
            Assert.Null(m2.Evaluate(cfg, two, off2, T0.AddSeconds(60)));
            Assert.NotNull(m2.Evaluate(cfg, two, off2, T0.AddSeconds(81)));

            // Manual close and a disabled feature both stop decisions.
            m2.MarkManualClosed(200);
            Assert.Null(m2.Evaluate(cfg, two, off2, T0.AddSeconds(300)));
            m2.ObservePids(new uint[] { 100 }, T0.AddSeconds(301));
            // Pid 300 of player02 is registered and evaluated at 301 s, starting its clock, and
            // then the feature is switched off.
            m2.RegisterLaunch(null, null, 300, 1, "player02", null, T0.AddSeconds(301));
            var three = new List<uint> { 100, 300 };
            var off3 = new Dictionary<uint, bool> { { 100, false }, { 300, false } };
            m2.Evaluate(cfg, three, off3, T0.AddSeconds(301));
            cfg.AutoRelaunch = false;
            Assert.Null(m2.Evaluate(cfg, three, off3, T0.AddSeconds(400)));
            cfg.AutoRelaunch = true;
            // Turning it back on starts the offline timer afresh.
            Assert.Null(m2.Evaluate(cfg, three, off3, T0.AddSeconds(401)));
            // In numbers: nothing at 401 s, then a decision at 412 s, 11 s after re-enabling.
            Assert.NotNull(m2.Evaluate(cfg, three, off3, T0.AddSeconds(412)));
        }

        [Fact]
        public void PendingLaunchBindsTheNextNewPidAndLiveAccountRebinds()
        {
            var m = new AutoRelaunchManager();
            // Pid 1 exists before the launch is registered, so it keeps an empty account. Pid 9,
            // first seen 3 s later, takes acc2 from the pending launch.
            m.ObservePids(new uint[] { 1 }, T0);
            m.RegisterLaunch(new uint[] { 1 }, new uint[] { 1 }, 0, 2, "acc2", null, T0);
            m.ObservePids(new uint[] { 1, 9 }, T0.AddSeconds(3));
            Assert.Equal("acc2", m.GetTrackedInfo(9).AccountName);
            Assert.Equal("", m.GetTrackedInfo(1).AccountName);

            var store = new AccountStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
            store.Items.Add(new AccountStore.Account { User = "Alpha" });
            // A live name that matches a stored user, ignoring case, adopts the stored spelling
            // and index 0. An unknown name switches the cooldown key to live:9.
            m.SyncLiveWindowAccount(9, "alpha", store);
            Assert.Equal("Alpha", m.GetTrackedInfo(9).AccountName);
            Assert.Equal(0, m.GetTrackedInfo(9).AccountIdx);
            m.SyncLiveWindowAccount(9, "nobody", store);
            Assert.Equal("live:9", m.GetTrackedInfo(9).CooldownKey);

            // A pending launch older than its TTL is dropped.
            m.RegisterLaunch(null, null, 0, 3, "late", null, T0);
            // The new pid appears PendingTtlSec + 1 seconds after registration, so the pending
            // launch has expired and pid 10 stays at index -1.
            m.ObservePids(new uint[] { 1, 9, 10 }, T0.AddSeconds(AutoRelaunchManager.PendingTtlSec + 1));
            Assert.Equal(-1, m.GetTrackedInfo(10).AccountIdx);
        }
    }

    public class LaunchTicketTests
    {
        [Fact]
        public void VerifyAcceptsFreshTicketsOnly()
        {
            DateTime now = DateTime.UtcNow;
            string t = LaunchTicket.Build(now);
            // A fresh ticket verifies. A check 5 s past the allowed skew fails, and so does one 60
            // s before the ticket was built.
            Assert.True(LaunchTicket.Verify(t, now, LaunchTicket.DefaultMaxSkewSeconds));
            Assert.False(LaunchTicket.Verify(t, now.AddSeconds(LaunchTicket.DefaultMaxSkewSeconds + 5), LaunchTicket.DefaultMaxSkewSeconds));
            Assert.False(LaunchTicket.Verify(t, now.AddSeconds(-60), LaunchTicket.DefaultMaxSkewSeconds));
            char last = t[t.Length - 1];
            // Changing or adding one character fails even with a 180 s window, so the whole string
            // is checked, not only its time.
            Assert.False(LaunchTicket.Verify(t.Substring(0, t.Length - 1) + (last == '0' ? '1' : '0'), now, 180));
            Assert.False(LaunchTicket.Verify(t + "0", now, 180));
        }
    }

    public class GameSettingsTests
    {
        [Fact]
        public void SetKeepsLayoutAddsSectionsAndSaveKeepsABackup()
        {
            string dir = Temp.NewDir();
            try
            {
                string ini = Path.Combine(dir, "game.ini");
                // Written in code page 950 with a non-ASCII comment, odd spacing and mixed-case
                // names, to show that Save keeps untouched lines and the encoding.
                File.WriteAllText(ini, "top=1\r\n[Video]\r\n Width = 800\r\n; note \u6d77\u76dc\r\n[Sound]\r\nvol=3\r\n", Encoding.GetEncoding(950));
                var g = new GameSettings(ini);
                g.Load();
                // Section and key lookups ignore case, and a missing key yields the given default.
                Assert.Equal("800", g.Get("video", "WIDTH", ""));
                Assert.Equal(3, g.GetInt("Sound", "vol", 0));
                Assert.Equal(-1, g.GetInt("Sound", "missing", -1));
                g.SetInt("Video", "width", 1024);
                g.Set("Video", "height", "768");
                g.Set("Net", "port", "1978");
                g.Save();
                // Width keeps everything up to its equals sign, with only the value part replaced.
                // Height goes at the end of its section, and the new Net section follows a blank
                // line. The previous file survives as game.ini.bak.
                Assert.Equal("top=1\r\n[Video]\r\n Width =1024\r\n; note \u6d77\u76dc\r\nheight=768\r\n[Sound]\r\nvol=3\r\n\r\n[Net]\r\nport=1978\r\n", File.ReadAllText(ini, Encoding.GetEncoding(950)));
                Assert.Contains("800", File.ReadAllText(ini + ".bak"));
            }
            finally { Temp.Delete(dir); }
        }
    }

    public class VipHuntCfgTests
    {
        [Fact]
        public void ToggleFileKeepsOtherCharsAndButtonFollowsState()
        {
            string dir = Temp.NewDir();
            try
            {
                // The cfg folder does not exist yet; the first write creates it.
                string path = Path.Combine(dir, "cfg", "vip_hunt.cfg");
                VipHuntCfg.WriteToggle(path, "HeroOne", true);
                VipHuntCfg.WriteToggle(path, "HeroTwo", false);
                string origin;
                // Each character has its own line, so HeroTwo's write leaves HeroOne unchanged.
                // HeroOne reads 1 with origin here when on, and 0 with an empty origin when off;
                // an unknown name reads 0.
                Assert.Equal(1, VipHuntCfg.ReadAutohunt(path, "HeroOne", out origin));
                Assert.Equal("here", origin);
                VipHuntCfg.WriteToggle(path, "HeroOne", false);
                Assert.Equal(0, VipHuntCfg.ReadAutohunt(path, "HeroOne", out origin));
                Assert.Equal("", origin);
                Assert.Equal(0, VipHuntCfg.ReadAutohunt(path, "Nobody", out origin));
                // A name containing a tab is refused.
                Assert.Throws<ArgumentException>(() => VipHuntCfg.WriteToggle(path, "a\tb", true));
                // Upsert on a config string sets autohunt=1 and origin=here, drops origin_map and
                // keeps radius first.
                Assert.Equal("radius=1;autohunt=1;origin=here", VipHuntCfg.Upsert("radius=1;origin_map=3", true));

                Assert.Equal(VipHuntCfg.ToneGrey, VipHuntCfg.ButtonTone(true, false, 0, -1, 0, true, 0));
                Assert.Equal(VipHuntCfg.ToneRed, VipHuntCfg.ButtonTone(true, false, 1, -1, 0, true, 0));
                Assert.Equal(VipHuntCfg.ToneGold, VipHuntCfg.ButtonTone(true, true, 1, 0, 2));
                Assert.Equal(VipHuntCfg.ToneGrey, VipHuntCfg.ButtonTone(false, true, 0, -1, 0));
            }
            finally { Temp.Delete(dir); }
        }
    }

    public class AntiCheatScannerTests
    {
        [Fact]
        public void DetectHitMatchesToolsByNameOrTitleButNotHosts()
        {
            // AHK matches as a name but ahkhelper does not. A title match counts for notepad but
            // not for chrome or Game.
            Assert.NotNull(AntiCheatScanner.DetectHit("Cheat Engine", ""));
            Assert.NotNull(AntiCheatScanner.DetectHit("x64dbg", ""));
            Assert.NotNull(AntiCheatScanner.DetectHit("AHK", ""));
            Assert.Null(AntiCheatScanner.DetectHit("ahkhelper", ""));
            Assert.NotNull(AntiCheatScanner.DetectHit("notepad", "WPE PRO - packet"));
            Assert.Null(AntiCheatScanner.DetectHit("chrome", "Cheat Engine download"));
            Assert.Null(AntiCheatScanner.DetectHit("Game", "cheat engine"));
            Assert.Null(AntiCheatScanner.DetectHit("notepad", "notes"));
        }
    }

    public class VipBotClientTests
    {
        [Fact]
        public void ParsesStateConfigAndTokenExpiry()
        {
            // Out-of-range values come back changed: radius 50 as 200, fairy food 99 as 95,
            // autohunt 2 as 0. Skills lose -1 and the repeated 3, the char_id 0 entry is skipped,
            // and used time over the limit leaves 0 remaining.
            VipBotStateResponse r = VipBotClient.ParseStateResponse("{\"ok\":true,\"free_tier\":{\"enabled\":false,\"daily_limit_sec\":100,\"used_sec\":400}," +
                "\"chars\":[{\"char_id\":5,\"name\":\"A\",\"online\":true,\"is_vip\":true,\"config\":{\"radius\":50,\"skills\":[3,3,-1,4],\"fairy_food_pct\":99,\"autohunt\":2}},{\"char_id\":0,\"name\":\"skip\"}]}");
            Assert.True(r.Ok);
            Assert.Single(r.Chars);
            VipBotCharInfo c = r.Chars[0];
            Assert.Equal(200, c.Config.Radius);
            Assert.Equal(new List<int> { 3, 4 }, c.Config.Skills);
            Assert.Equal(95, c.Config.FairyFoodPct);
            Assert.Equal(0, c.Config.Autohunt);
            Assert.Same(r.FreeTier, c.FreeTier);
            Assert.False(r.FreeTier.Enabled);
            Assert.Equal(0, r.FreeTier.RemainingSec);
            // An error page from the portal is a failed answer, not a crash.
            Assert.False(VipBotClient.ParseStateResponse("<html>502</html>").Ok);

            // The token's first segment is unpadded base64url JSON whose e is 600 s ahead. The
            // remaining time must fall between 590 and 600 s to allow for test time, and a string
            // with no dot fails.
            long exp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 600;
            string head = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"e\":" + exp + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            long left;
            Assert.True(VipBotClient.TryGetTokenRemainingSeconds(head + ".sig", out left));
            Assert.InRange(left, 590, 600);
            Assert.False(VipBotClient.TryGetTokenRemainingSeconds("nodot", out left));
        }
    }
}
