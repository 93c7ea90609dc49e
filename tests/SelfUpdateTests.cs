using System.IO;
using System.Text;
using Xunit;

namespace IxdeVio.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void RunDownloadsAndStagesTheNewLauncherWhichApplyStagedSwapsIn()
        {
            string dir = Temp.NewDir();
            try
            {
                string next = Path.Combine(dir, "next-Launcher.exe");
                File.WriteAllText(next, "NEXT-BUILD", Encoding.ASCII);
                using (var p = new Portal(next))
                {
                    string exe = Path.Combine(dir, "app", "Launcher.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(exe));
                    File.WriteAllText(exe, "CURRENT-BUILD", Encoding.ASCII);
                    Engine eng = p.NewEngine();

                    ApplyResult r = SelfUpdate.Run(eng, exe, SelfUpdate.BuildId, false, eng.Log, null, null, true, false, false);
                    Assert.Equal("ready", r.Status);
                    Assert.False(r.ShouldExit);
                    Assert.Equal("NEXT-BUILD", File.ReadAllText(r.TmpPath));
                    Assert.Equal("CURRENT-BUILD", File.ReadAllText(exe));
                    SelfUpdateStamp st = SelfUpdateStamp.Load(Path.Combine(Path.GetDirectoryName(exe), SelfUpdate.StampName));
                    Assert.Equal("applying", st.Phase);
                    Assert.Equal(1, st.ApplyCount);

                    string err;
                    Assert.True(SelfUpdate.ApplyStaged(Path.GetDirectoryName(exe), "Launcher.exe", out err), err);
                    Assert.Equal("NEXT-BUILD", File.ReadAllText(exe));

                    // The swapped-in file matches the manifest: nothing more to do.
                    ApplyResult again = SelfUpdate.Run(eng, exe, SelfUpdate.BuildId, true, eng.Log, null, null, true, false, false);
                    Assert.Equal("uptodate", again.Status);
                }
            }
            finally { Temp.Delete(dir); }
        }

        [Fact]
        public void DecideStopsLoopsAndRefusesEntriesWithoutHashes()
        {
            var remote = new LauncherEntry { Present = true, Version = "v2", Md5 = "aa" };
            var stamp = new SelfUpdateStamp { TargetVersion = "v2", TargetMd5 = "aa", ApplyCount = 1, Phase = "applying" };
            Assert.Equal(SelfUpdateAction.GiveUpLoop, SelfUpdate.Decide("bb", "", remote, stamp, true).Action);
            Assert.Equal(SelfUpdateAction.DownloadAndApply, SelfUpdate.Decide("bb", "", remote, stamp, false).Action);
            stamp.ApplyCount = SelfUpdate.MaxApplyPerTarget;
            Assert.Equal(SelfUpdateAction.GiveUpLoop, SelfUpdate.Decide("bb", "", remote, stamp, false).Action);
            Assert.Equal(SelfUpdateAction.RefuseNoHash, SelfUpdate.Decide("bb", "", new LauncherEntry { Present = true, Version = "v2" }, null, false).Action);
            Assert.Equal(SelfUpdateAction.SkipLegacy, SelfUpdate.Decide("bb", "", new LauncherEntry { Present = true, Md5 = "aa" }, null, false).Action);
        }
    }

    public class IntegrityTests
    {
        [Fact]
        public void GateRemovesARogueDllAndRestoresAModifiedFile()
        {
            string dir = Temp.NewDir();
            try
            {
                string launcher = Path.Combine(dir, "Launcher.exe");
                File.WriteAllText(launcher, "THIS-BUILD", Encoding.ASCII);
                using (var p = new Portal(launcher))
                {
                    Engine eng = p.NewEngine();
                    eng.Install(true);
                    string original = File.ReadAllText(p.Installed("system/config.ini"));
                    File.WriteAllText(p.Installed("system/hook.dll"), "rogue");
                    File.WriteAllText(p.Installed("system/config.ini"), "speed=99");

                    IntegrityCheckResult r = IntegrityEngine.VerifyAndRepairBeforeLaunch(eng, launcher, true, null);
                    Assert.True(r.Ok, r.ErrorMessage);
                    Assert.Equal(1, r.RogueRemovedCount);
                    Assert.Equal(1, r.RepairedCount);
                    Assert.False(File.Exists(p.Installed("system/hook.dll")));
                    Assert.Equal(original, File.ReadAllText(p.Installed("system/config.ini")));

                    // A launcher that does not match the manifest is refused.
                    File.WriteAllText(launcher, "TAMPERED", Encoding.ASCII);
                    IntegrityCheckResult bad = IntegrityEngine.VerifyAndRepairBeforeLaunch(eng, launcher, true, null);
                    Assert.False(bad.Ok);
                    Assert.NotEqual("", bad.ErrorMessage);
                }
            }
            finally { Temp.Delete(dir); }
        }
    }
}
