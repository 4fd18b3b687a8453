/*
 * Decides, once per key, whether a bounty's coin reward is tripled, and checks that a stored
 * decision is consistent.
 */
using System.Collections.Generic;

namespace LocalEpicLootLuckyFinds
{
    public sealed class BountyRewardEntry { public int BaseCoins; public int Coins; public bool Lucky; }
    internal static class BountyRules
    {
        /// <summary>
        /// A reward is lucky only when coins are positive, no more than int.MaxValue / 3 so that
        /// tripling cannot overflow, and Policy.Wins accepts the sample. For example, a lucky 100
        /// gives BaseCoins 100 and Coins 300.
        /// </summary>
        internal static BountyRewardEntry Decide(int coins, double sample) { bool lucky = coins > 0 && coins <= int.MaxValue / 3 && Policy.Wins(sample, 20d); return new BountyRewardEntry { BaseCoins = coins, Coins = lucky ? coins * 3 : coins, Lucky = lucky }; }
        /// <summary>
        /// An existing key is left untouched and false is returned, so the first decision for a key
        /// is kept.
        /// </summary>
        internal static bool DecideOnce(Dictionary<string, BountyRewardEntry> history, string key, int coins, double sample) { if (history.ContainsKey(key)) return false; history.Add(key, Decide(coins, sample)); return true; }
        /// <summary>
        /// Null is invalid. A lucky entry must satisfy the same bounds as Decide with exactly
        /// triple coins; an unlucky one must have Coins equal to BaseCoins.
        /// </summary>
        internal static bool Valid(BountyRewardEntry e) { return e != null && (e.Lucky ? e.BaseCoins > 0 && e.BaseCoins <= int.MaxValue / 3 && e.Coins == e.BaseCoins * 3 : e.Coins == e.BaseCoins); }
    }
}
