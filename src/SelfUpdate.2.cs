/*
 * Defines the possible outcomes of a self-update check, and the callback signature used to fetch
 * one file per attempt.
 */
namespace IxdeVio
{
    public enum SelfUpdateAction
    {
        SkipNoEntry = 0,
        SkipLegacy = 1,
        RefuseNoHash = 2,
        UpToDate = 3,
        DownloadAndApply = 4,
        GiveUpLoop = 5,
    }

    public delegate bool SelfUpdateFetcher(string url, string dest, long size, string md5, int attempt);
}
