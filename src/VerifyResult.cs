/*
 * Plain data holder for a verification pass: Ok and Bad counters, problem messages, counts keyed
 * by state name, and bad file entries.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxdeVio
{
    /// <summary>Result of deep verification (integrity vs. manifest).</summary>
    public sealed class VerifyResult
    {
        public int Ok;
        public int Bad;
        public List<string> Problems = new List<string>();
        public Dictionary<string, int> ByState = new Dictionary<string, int>();
        public List<string> BadFiles = new List<string>();
    }
}
