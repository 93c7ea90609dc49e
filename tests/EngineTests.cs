/*
 * Tests Engine, the sync core, directly against a Portal fixture: a fresh install, resumed
 * downloads, failures, the announcement and the English overlay. Publish rewrites a client file on
 * the portal and rehashes it, which is how tests make an installed copy stale. Assertions read
 * SyncResult counters such as Downloaded, Resumed, Wire and UpToDate to see which route each file
 * took.
 */
extern alias portal;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using portal::IxdeVio.Stubs;
using Xunit;

namespace IxdeVio.Tests
{
    public class EngineTests
    {
        const string Changed = "data/map01.dat";

        static void Publish(Portal p, string rel, string content)
        {
            // ASCII keeps the byte count equal to the string length, which the Wire and Resumed
            // checks rely on.
            File.WriteAllText(p.ClientFile(rel), content, Encoding.ASCII);
            PortalLayout.Rehash(p.Root);
        }

        [Fact]
        public void InstallFreshUsesPartsThenLooseFilesWithDirsAndDeletes()
        {
            using (var p = new Portal())
            {
                // A stray file is planted before the first install; the install must remove it,
                // and it must be the only entry in Deleted.
                Directory.CreateDirectory(p.Installed("data"));
                File.WriteAllText(p.Installed("data/obsolete.dat"), "old");
                Engine eng = p.NewEngine();

                SyncResult r = eng.Install(true);
                // With nothing installed, every file comes from the parts, so Extracted equals
                // FileCount, and listed dirs such as log are created.
                Assert.Equal("parts", r.Mode);
                Assert.Empty(r.Errors);
                Assert.Equal(r.FileCount, r.Extracted);
                Assert.Equal(0, r.Verify.Bad);
                Assert.True(Directory.Exists(p.Installed("log")));
                Assert.Equal(new[] { "data/obsolete.dat" }, r.Deleted.ToArray());
                Assert.False(File.Exists(p.Installed("data/obsolete.dat")));
                Assert.Equal(r.Version, eng.InstalledVersion());

                // With most files present, a missing one comes as a loose file.
                File.Delete(p.Installed(Changed));
                SyncResult again = eng.Install(true);
                Assert.Equal("files", again.Mode);
                Assert.Equal(1, again.Downloaded);
                Assert.Equal(again.FileCount - 1, again.UpToDate);
                Assert.Equal(0, again.Verify.Bad);
            }
        }

        [Fact]
        public void UpdateResumesAPartialDownload()
        {
            using (var p = new Portal())
            {
                Engine eng = p.NewEngine();
                eng.Install(false);
                // 6000 ASCII bytes. The first 3000 are planted as the partial, so resuming keeps
                // 3000 (Resumed) and transfers only the other 3000 (Wire).
                string content = new string('x', 3000) + new string('y', 3000);
                Publish(p, Changed, content);
                // Partial downloads sit under .partial in the install folder, at the file's
                // relative path plus .dl.tmp.
                string tmp = Path.Combine(p.Install, ".partial", "data", "map01.dat.dl.tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                File.WriteAllText(tmp, content.Substring(0, 3000));

                SyncResult r = eng.Install(false);
                Assert.Equal(1, r.Downloaded);
                Assert.Equal(3000, r.Resumed);
                Assert.Equal(3000, r.Wire);
                Assert.Equal(content, File.ReadAllText(p.Installed(Changed)));

                // Without resume the stale partial is dropped and the whole file fetched again.
                Publish(p, Changed, content + "z");
                // The leftover partial no longer matches. With Resume off, Wire is the full 6001
                // bytes, showing the partial was ignored.
                File.WriteAllText(tmp, "garbage");
                eng.Resume = false;
                SyncResult full = eng.Install(false);
                Assert.Equal(content.Length + 1, full.Wire);
                Assert.Equal(0, full.Verify.Bad);
            }
        }

        [Fact]
        public void FailuresSurfaceAsErrors()
        {
            using (var p = new Portal())
            {
                Engine eng = p.NewEngine();
                // Repair needs an install.
                Assert.Throws<FetchException>(() => eng.Repair());
                // A download whose md5 differs is refused and its partial dropped.
                string tmp = Path.Combine(p.Dir, "x.tmp");
                // A wrong expected md5 throws, and the target is removed so no mismatching file is
                // left behind.
                Assert.Throws<FetchException>(() => eng.Fetch(Engine.UrlFor(p.ClientUrl, "readme.txt"), tmp, -1, "00000000000000000000000000000000", false, null));
                Assert.False(File.Exists(tmp));
                // A missing server file fails after the retries.
                eng.Retries = 0;
                // With Retries at 0, the missing file fails without repeated attempts.
                Assert.Throws<FetchException>(() => eng.Fetch(Engine.UrlFor(p.ClientUrl, "nope.bin"), tmp, -1, "", false, null));
                // No server at all: the manifest cannot be read.
                eng.Cfg.BaseUrl = "http://127.0.0.1:" + Portal.FreePort() + "/client/";
                // A failed manifest read surfaces as WebException, not FetchException, so callers
                // of Install must handle both.
                Assert.Throws<WebException>(() => eng.Install(false));
            }
        }

        [Fact]
        public void AnnouncementHasHistoryAndEnglishText()
        {
            using (var p = new Portal())
            {
                Announcement a = p.NewEngine().LoadAnnouncement();
                Assert.NotEqual("", a.Id);
                Assert.True(a.History.Count >= 2);
                // GetTitle and GetBody choose their text by the global L10n.Current, which is
                // saved and restored so other tests keep their language.
                string prev = L10n.Current;
                try
                {
                    L10n.Current = "tc";
                    Assert.Equal(a.Title, a.GetTitle());
                    L10n.Current = "en";
                    Assert.Equal(a.TitleEn, a.GetTitle());
                    Assert.NotEqual(a.Title, a.TitleEn);
                    Assert.Equal(a.History[0].BodyEn, a.History[0].GetBody());
                }
                finally { L10n.Current = prev; }
            }
        }

        [Fact]
        public void InstallInEnglishAppliesTheOverlay()
        {
            using (var p = new Portal())
            {
                Engine eng = p.NewEngine("en");
                SyncResult r = eng.Install(true);
                Assert.Empty(r.Errors);
                // Each file in the portal's English overlay manifest must end up installed with
                // the overlay's md5, so overlay content wins at those paths.
                var en = LangOverlayManifest.Parse(File.ReadAllText(p.ClientFile("lang_en/manifest_en.json")), "");
                Assert.NotEmpty(en.Files);
                foreach (MFile f in en.Files)
                    Assert.Equal(f.H, Engine.Md5File(p.Installed(f.P)));
            }
        }
    }
}
