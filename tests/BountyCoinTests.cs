/*
 * Checks the add-on's lucky bounty coins. After a session starts, each bounty target gets a saved
 * decision in a JSON history under the config folder. Lucky offers show three times the base
 * coins, a gold name and a tooltip note, and a second session gives the same names. The tests also
 * cover offers that are not the local player's available ones, the coin and validity rules at
 * their limits, a history that fails validation, and a list element whose coins differ from the
 * saved ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EpicLoot.Adventure;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace LocalEpicLootLuckyFinds.Tests
{
    public class BountyCoinTests : Host
    {
        private string HistoryPath => Path.Combine(ConfigDir, "LuckyFindsBounties", "7001-1001.json");
        private Dictionary<string, BountyRewardEntry> History() => JsonConvert.DeserializeObject<Dictionary<string, BountyRewardEntry>>(File.ReadAllText(HistoryPath));
        /// <summary>
        /// Keeps the list order, so the comparison after the second session checks order as well as
        /// wording.
        /// </summary>
        private static string[] Names(MerchantPanel vendor) => vendor.BountyList.Select(e => e.NameText.text).ToArray();

        [Fact]
        public void LuckyBountiesPayTripleCoinsAndAreLabelled()
        {
            Play();
            var vendor = World.OpenVendor();
            var history = History();
            var targets = AdventureDataManager.Bounties.Targets;
            // The history must hold exactly one entry per target, and the two checks below need
            // both outcomes present at least once.
            Assert.Equal(targets.Count, history.Count);
            Assert.Contains(history.Values, e => e.Lucky);
            Assert.Contains(history.Values, e => !e.Lucky);
            foreach (var element in vendor.BountyList)
            {
                // Each element is named "Bounty " plus its history key, so cutting that prefix
                // gives the key.
                var entry = history[element.name.Substring("Bounty ".Length)];
                // The tooltip topic carries the lucky prefix, so it is removed before matching the
                // target by name.
                var target = targets.Single(t => t.Target == element.Tooltip.m_topic.Replace("Lucky Bounty: ", ""));
                Assert.Equal(target.Coins, entry.BaseCoins);
                Assert.Equal((entry.Lucky ? "Lucky Bounty: " : "") + target.Target + ": " + entry.Coins + " coins", element.NameText.text);
                Assert.Equal(entry.Lucky ? new Color(1f, .78f, .15f) : new Color(1f, 1f, 1f), element.NameText.color);
                Assert.Equal(entry.Lucky, element.Tooltip.m_text.EndsWith("\n\nLucky Bounty: 3x coins. All other rewards unchanged."));
            }
            var names = Names(vendor);
            // A second session reads the history written by the first, so the names must match
            // exactly rather than be rolled again.
            Play();
            Assert.Equal(names, Names(World.OpenVendor()));
        }

        [Fact]
        public void OnlyTheLocalPlayersAvailableOffersGetADecision()
        {
            var player = Play();
            var offers = new List<BountyInfo> {
                new() { ID = "other", RewardCoins = 10, PlayerID = 2002 },
                new() { ID = "taken", RewardCoins = 10, PlayerID = player.GetPlayerID(), State = BountyState.InProgress }
            };
            // Calls the private method directly with one offer of another player and one already
            // in progress. Neither counts as the local player's available offer, so no history
            // file may be created.
            typeof(Plugin).GetMethod("ApplyBountyRewards", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Chainloader.ManagerObject.GetComponent<Plugin>(), new object[] { offers });
            Assert.False(File.Exists(HistoryPath));
        }

        [Fact]
        public void CoinRules()
        {
            // Zero coins are never lucky. 715827882 (int.MaxValue / 3) triples to 2147483646,
            // which still fits. One more would triple to 2147483649, which overflows, so that
            // offer stays plain.
            Assert.False(BountyRules.Decide(0, 0).Lucky);
            Assert.False(BountyRules.Decide(int.MaxValue / 3 + 1, 0).Lucky);
            Assert.Equal(int.MaxValue / 3 * 3, BountyRules.Decide(int.MaxValue / 3, 0).Coins);
            // A saved entry is valid only when its coins are three times the base and Lucky is
            // set: 40 with 120 and Lucky passes, 40 with 80 and Lucky fails, and 40 with 120
            // without Lucky fails.
            Assert.False(BountyRules.Valid(null));
            Assert.False(BountyRules.Valid(new BountyRewardEntry { BaseCoins = 40, Coins = 80, Lucky = true }));
            Assert.False(BountyRules.Valid(new BountyRewardEntry { BaseCoins = 40, Coins = 120 }));
            Assert.True(BountyRules.Valid(new BountyRewardEntry { BaseCoins = 40, Coins = 120, Lucky = true }));
        }

        [Fact]
        public void InvalidHistoryTurnsLuckyCoinsOff()
        {
            // This lucky entry pays 80 for a base of 40 and fails validation. The whole feature is
            // then off for the session, so every target shows its plain coins and the reason is
            // logged.
            Write(HistoryPath, "{\"0-1-Greydwarf\": {\"BaseCoins\": 40, \"Coins\": 80, \"Lucky\": true}}");
            Play();
            Assert.Equal(AdventureDataManager.Bounties.Targets.Select(t => t.Target + ": " + t.Coins + " coins"), Names(World.OpenVendor()));
            Assert.Contains("Lucky bounty coins disabled: cannot read saved history: Invalid bounty history", Log.ToString());
        }

        [Fact]
        public void NoLabelWhenTheCoinsDifferFromTheSavedOnes()
        {
            Play();
            World.OpenVendor();
            var lucky = History().First(e => e.Value.Lucky);
            var element = new GameObject("Bounty").AddComponent<BountyListElement>();
            // The key is lucky, but the reward passed in is the base rather than the saved triple.
            // The element must therefore show the given coins with no label.
            element.SetItem(new BountyInfo { ID = lucky.Key, Target = "Wraith", RewardCoins = lucky.Value.BaseCoins });
            Assert.Equal("Wraith: " + lucky.Value.BaseCoins + " coins", element.NameText.text);
        }
    }
}
