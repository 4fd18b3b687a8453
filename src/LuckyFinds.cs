/*
 * Makes seeded, repeatable upgrade decisions by hashing a key into a fraction in [0,1). Wins
 * compares that fraction with a percent chance. DecideOnce stores one rolled upgrade per key in a
 * shared history, and NeedsAnnouncement reports entries still to announce. Policy turns progress
 * flags and a lucky flag into clamped target indexes.
 */
using System;

namespace LocalEpicLootLuckyFinds
{
    public sealed class StockEntry
    {
        public string Upgrade;
        public bool Announced;
    }
    internal static class StockRules
    {
        internal static double Sample(string key)
        {
            System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create();
            byte[] digest = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key)); hash.Dispose();
            // Joins the first four digest bytes big-endian into one unsigned value.
            uint sample = (uint)(
                digest[0] << 24 |
                digest[1] << 16 |
                digest[2] << 8 |
                digest[3]);
            // Dividing by 2^32 keeps the result below 1; 4294967295 gives about 0.99999999977.
            return sample / 4294967296.0;
        }
        /// <summary>
        /// An existing key returns false without calling roll.
        /// </summary>
        internal static bool DecideOnce(System.Collections.Generic.Dictionary<string, StockEntry> history, string key, System.Func<string> roll)
        { if (history.ContainsKey(key)) return false; history.Add(key, new StockEntry { Upgrade = roll() }); return true; }
        internal static bool NeedsAnnouncement(StockEntry e) => e != null && !string.IsNullOrEmpty(e.Upgrade) && !e.Announced;
    }
    internal static class Policy
    {
        internal static int Ceiling(bool[] defeated)
        {
            if (defeated == null || defeated.Length == 0) return -1;
            // {true,false,true} gives 1, and all true gives the last index.
            for (int i = 0; i < defeated.Length; i++) if (!defeated[i]) return i;
            return defeated.Length - 1;
        }
        internal static int Target(int native, int cap, bool lucky)
        { if (native < 0 || cap < 0) return -1; return lucky ? native : Math.Min(native, cap); }
        internal static int BountyTarget(int region, int count, bool lucky)
        { if (region < 0 || region >= count) return -1; return Math.Min(region + (lucky ? 1 : 0), count - 1); }
        internal static bool AcceptedBounty(bool hasId, bool isAdd, bool acceptedOrComplete)
        { return hasId && acceptedOrComplete && !isAdd; }
        internal static int VendorTarget(int cap, int count)
        { return cap < 0 || cap >= count - 1 ? -1 : cap + 1; }
        internal static bool VendorCandidate(int target, int candidate, string originalType, string candidateType, bool eligible)
        { return eligible && target >= 0 && candidate == target && !string.IsNullOrEmpty(originalType) && originalType == candidateType; }
        internal static bool Wins(double sample, double percent) {
            // A percent of 25 wins when sample is below 0.25.
            return !double.IsNaN(percent) && sample >= 0 && sample < 1 && sample < Math.Max(0, Math.Min(100, percent)) / 100.0;
        }
    }
}
