/*
 * Checks how SelfUpdate.Decide picks an action from a hash, an empty string, the remote launcher
 * entry, the saved apply stamp and a final flag. It covers loop give-up, the apply-count cap and
 * entries that lack a hash or a version.
 */
using Xunit;

namespace IxdeVio.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void DecideStopsLoopsAndRefusesEntriesWithoutHashes()
        {
            var remote = new LauncherEntry { Present = true, Version = "v2", Md5 = "aa" };
            var stamp = new SelfUpdateStamp { TargetVersion = "v2", TargetMd5 = "aa", ApplyCount = 1, Phase = "applying" };
            Assert.Equal(SelfUpdateAction.GiveUpLoop, SelfUpdate.Decide("bb", "", remote, stamp, true).Action);
            Assert.Equal(SelfUpdateAction.DownloadAndApply, SelfUpdate.Decide("bb", "", remote, stamp, false).Action);
            // Raising the count to the cap turns the call that downloaded above, with the flag
            // false, into a loop give-up.
            stamp.ApplyCount = SelfUpdate.MaxApplyPerTarget;
            Assert.Equal(SelfUpdateAction.GiveUpLoop, SelfUpdate.Decide("bb", "", remote, stamp, false).Action);
            Assert.Equal(SelfUpdateAction.RefuseNoHash, SelfUpdate.Decide("bb", "", new LauncherEntry { Present = true, Version = "v2" }, null, false).Action);
            Assert.Equal(SelfUpdateAction.SkipLegacy, SelfUpdate.Decide("bb", "", new LauncherEntry { Present = true, Md5 = "aa" }, null, false).Action);
        }
    }
}
