/*
 * Checks the vendor's gamble stock. Offers above progression are brought down to allowed tiers,
 * and lucky offers are upgraded once and kept in a per-world JSON stock history. A later session
 * with luck off therefore still shows the saved upgrades. Lucky stock is announced once while the
 * vendor stays open. An unreadable history turns lucky stock off, no upgrade happens once every
 * boss is defeated, and saved upgrades that no longer fit are not shown.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using Newtonsoft.Json;
using Xunit;

namespace LocalEpicLootLuckyFinds.Tests
{
    public class VendorTests : Host
    {
        private const string Lucky = "[Vendor]\nLucky Gear Chance Percent = 100\n", NoLuck = "[Vendor]\nLucky Gear Chance Percent = 0\n";
        private static readonly string[] Filtered = { "SwordBronze (400 coins, Magic)", "ArmorBronzeChest (500 coins, Rare)", "Entrails (20 coins, Magic)" };
        private static readonly string[] Upgraded = { "SwordIron (400 coins, Magic)", "ArmorIronChest (500 coins, Rare)", "Entrails (20 coins, Magic)" };
        private string HistoryPath => Path.Combine(ConfigDir, "LuckyFindsStock", "7001-1001.json");

        /// <summary>
        /// Each offer is described as "Item (coins, rarity)".
        /// </summary>
        private static string[] Offers(MerchantPanel vendor) => vendor.GambleOffers.Select(World.Describe).ToArray();

        [Fact]
        public void VendorDropsOffersAboveProgressionAndUpgradesLuckyOnesOnce()
        {
            Play(Lucky);
            var vendor = World.OpenVendor();
            Assert.Equal(Upgraded, Offers(vendor));
            var sword = vendor.GambleOffers[0];
            // The upgraded offer is a single item at quality 1 with 200 durability and world level
            // 1.
            Assert.Equal((1, 1, 200f, 1), (sword.Item.m_stack, sword.Item.m_quality, sword.Item.m_durability, sword.Item.m_worldLevel));
            // The gamble ID still comes from the original SwordBronze offer, even though the
            // upgrade is what the vendor shows.
            Assert.Equal("SwordBronze-Magic-400", GambleAdventureFeature.GetGambleID(sword));
            Assert.Contains("\"Upgrade\": \"SwordIron\"", File.ReadAllText(HistoryPath));
            // Luck is now 0, so the upgrades must come from the saved history rather than a new
            // roll.
            Play(NoLuck);
            Assert.Equal(Upgraded, Offers(World.OpenVendor()));
        }

        [Fact]
        public void LuckyOffersAreAnnouncedOnceWhileTheVendorIsOpen()
        {
            Play(Lucky);
            var vendor = World.OpenVendor();
            // Two frames, then turning the vendor off and on and another frame, still give exactly
            // one sound and one HUD message. Every saved entry is then marked Announced.
            World.Frame();
            World.Frame();
            vendor.enabled = false;
            vendor.enabled = true;
            World.Frame();
            var log = Log.ToString();
            Assert.Single(Regex.Matches(log, @"\[Audio\] Lucky vendor discovery"));
            Assert.Single(Regex.Matches(log, @"\[HUD Center\] Lucky Find! The vendor has special equipment\."));
            Assert.All(JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, StockEntry>>(File.ReadAllText(HistoryPath)).Values, e => Assert.True(e.Announced));
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"0|SwordBronze-Magic-400\": null}")]
        public void UnreadableHistoryTurnsLuckyStockOff(string history)
        {
            Write(HistoryPath, history);
            Play(Lucky);
            Assert.Equal(Filtered, Offers(World.OpenVendor()));
            Assert.Contains("Lucky vendor stock disabled for this session", Log.ToString());
        }

        [Fact]
        public void NoUpgradeWhenEveryBossIsDefeated()
        {
            Play(Lucky);
            // Setting the first key of every region counts all bosses as defeated, so the offers
            // must match Epic Loot's stock item for item.
            foreach (var keys in EpicLoot.GatedItemType.GatedItemTypeHelper.BiomesToBossKeys.Values) ZoneSystem.instance.SetGlobalKey(keys[0]);
            Assert.Equal(AdventureDataManager.Gamble.Stock.Select(s => s.Item), World.OpenVendor().GambleOffers.Select(o => o.ItemID));
        }

        [Fact]
        public void SavedUpgradeThatNoLongerFitsIsNotShown()
        {
            // None of the three saved upgrades may appear. Every offer, the leather chest added
            // below included, shows as filtered.
            Write(HistoryPath, "{\"0|SwordBronze-Magic-400\": {\"Upgrade\": \"SwordIronFire\"}, \"0|ArmorBronzeChest-Rare-500\": {\"Upgrade\": \"Entrails\"}, \"0|ArmorLeatherChest-Magic-100\": {\"Upgrade\": \"SwordGone\"}}");
            Play(Lucky);
            AdventureDataManager.Gamble.Stock.Add(("ArmorLeatherChest", 100, ItemRarity.Magic));
            Assert.Equal(Filtered.Append("ArmorLeatherChest (100 coins, Magic)"), Offers(World.OpenVendor()));
        }
    }
}
