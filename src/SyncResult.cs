/*
 * Plain data holder for one synchronization run: counters, the long totals Wire and Resumed,
 * deleted paths, error messages, run metadata strings and a VerifyResult reference that starts
 * null.
 */
using System;
using System.Collections.Generic;

namespace IxdeVio
{
    /// <summary>Result of a synchronization run.</summary>
    public sealed class SyncResult
    {
        public int FileCount;
        public int Downloaded;
        public int UpToDate;
        public int Extracted;
        public long Wire;
        public long Resumed;
        public List<string> Deleted = new List<string>();
        public List<string> Errors = new List<string>();
        public VerifyResult Verify;
        public double Seconds;
        public string Mode = "";
        public string Target = "";
        public string BaseUrl = "";
        public string Version = "";
    }
}
