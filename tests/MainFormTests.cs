/*
 * Builds the real MainForm over an app folder configured for a Portal fixture, feeds it HUD
 * actions through its test hooks and inspects the popups it opens. AppDir writes launcher.json in
 * the chosen language and returns that folder. OpenForm reaches popups opened without a hook by
 * searching Application.OpenForms for a visible form of the given type.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxdeVio.Tests
{
    /// <summary>The launcher window, made as Program makes it, against the portal stand-in.</summary>
    public class MainFormTests
    {
        public static string AppDir(Portal p, string lang = "tc")
        {
            string app = Path.Combine(p.Dir, "app");
            Directory.CreateDirectory(app);
            // Always overwrites launcher.json, unlike the Cli helper in CliTests, so the language
            // argument takes effect.
            p.NewCfg(lang).Save(Path.Combine(app, "launcher.json"));
            return app;
        }

        static T OpenForm<T>() where T : Form
        {
            // Returns null when no visible form of that type is open.
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        [Fact]
        public void HudActionsRouteToEachGameWindowsOwnPopup()
        {
            using (var p = new Portal())
            using (var win = new MainForm(AppDir(p)))
            {
                IntPtr h1 = new IntPtr(0x10010), h2 = new IntPtr(0x20020), h3 = new IntPtr(0x30030);
                win.HandleHudActionV2ForTest(h1, 7001u, WinManager.HUD_ACTION_VIP, "accA", "HeroX", false);
                InGameVipForm f1 = win.GetVipPopupForTest(h1);
                Assert.True(f1.Visible);
                Assert.Equal("accA", f1.ActiveUserForTest);
                // Sending the same action and account again closes the popup. A different account
                // then reopens the same form, rebound to that account and character.
                win.HandleHudActionV2ForTest(h1, 7001u, WinManager.HUD_ACTION_VIP, "accA", "HeroX", false);
                Assert.False(f1.Visible);
                win.HandleHudActionV2ForTest(h1, 7001u, WinManager.HUD_ACTION_VIP, "accB", "HeroY", false);
                Assert.Same(f1, win.GetVipPopupForTest(h1));
                Assert.True(f1.Visible);
                Assert.Equal("accB", f1.ActiveUserForTest);
                Assert.Equal("HeroY", f1.BoundLiveCharName);

                win.HandleHudActionV2ForTest(h2, 8002u, WinManager.HUD_ACTION_VIP, "accC", "HeroZ", false);
                // A second window gets a separate popup at another location and leaves the first
                // popup's account alone.
                InGameVipForm f2 = win.GetVipPopupForTest(h2);
                Assert.NotSame(f1, f2);
                Assert.Equal(2, win.VipPopupCountForTest);
                Assert.NotEqual(f1.Location, f2.Location);
                Assert.Equal("accB", f1.ActiveUserForTest);

                // A window the launcher did not start never borrows another account.
                win.HandleHudActionV2ForTest(h3, 9003u, WinManager.HUD_ACTION_VIP, "", "", true);
                Assert.Equal("", win.GetVipPopupForTest(h3).ActiveUserForTest);

                // Each action records the window's identity and the pid's account.
                var sess = new VipSessionState(VipSessionState.DefaultPath(Path.Combine(p.Dir, "app")));
                sess.Load();
                Assert.Equal("accB", sess.ResolveAccountForPid(7001u));
                Assert.Equal("accC", sess.ResolveAccountForPid(8002u));

                // Wheel, sign-in and top-up open the web popup; 4 the auction.
                win.HandleHudActionV2ForTest(h1, 7001u, WinManager.HUD_ACTION_WHEEL, "accB", "HeroY", false);
                InGameWebPopupForm web = OpenForm<InGameWebPopupForm>();
                // The web popup reports the action and a URL containing /wheel.html, and the
                // auction popup takes the account sent with window h2.
                Assert.Equal(WinManager.HUD_ACTION_WHEEL, web.CurrentActionId);
                Assert.Contains("/wheel.html", web.CurrentUrl);
                win.HandleHudActionV2ForTest(h2, 8002u, WinManager.HUD_ACTION_AUCTION, "accC", "HeroZ", false);
                InGameAuctionForm auction = OpenForm<InGameAuctionForm>();
                Assert.Equal("accC", auction.ActiveUserForTest);
            }
        }
    }
}
