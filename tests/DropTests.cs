/*
 * Checks creature loot. With luck off, Epic Loot's roll is replaced by items of the creature's
 * native region capped at the first undefeated boss; with luck at 100 percent, the native region
 * is used. A disabled add-on, item spawn cheats, or a creature with no decision keep Epic Loot's
 * own roll. Further tests pin the order in which pool items are preferred, the items that are
 * never picked, and the edge values of Policy.
 */
using EpicLoot;
using EpicLoot.GatedItemType;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace LocalEpicLootLuckyFinds.Tests
{
    public class DropTests : Host
    {
        private const string Capped = "[Creatures]\nLucky Gear Chance Percent = 0\n", Lucky = "[Creatures]\nLucky Gear Chance Percent = 100\n";

        [Fact]
        public void CreatureDropsComeFromItsRegionCappedByTheFirstUndefeatedBoss()
        {
            Play(Capped);
            Assert.Equal(new[] { "SwordBronze", "Unidentified ArmorBronzeChest", "Entrails" }, Kill("Draugr"));
            // The table entry still names the iron chest after the kill, so the replacement
            // changes the dropped item, not Epic Loot's table.
            Assert.Equal("ArmorIronChest", LootRoller.LootTables["Draugr"].Loot[1].Item);
            // Traced: Draugr's native region is Swamp, and the first undefeated boss caps it at
            // BlackForest. The target is therefore BlackForest, and SwordSilver becomes
            // SwordBronze.
            Assert.Contains("Regional drop: Draugr native=Swamp bossCap=BlackForest target=BlackForest SwordSilver -> SwordBronze", Log.ToString());
            // While the add-on runs, Epic Loot's gating mode must read
            // BossKillUnlocksNextBiomeItems. With the add-on disabled (next test) it stays
            // Unlimited.
            Assert.Equal(GatedItemTypeMode.BossKillUnlocksNextBiomeItems, EpicLoot.EpicLoot.GetGatedItemTypeMode());
        }

        [Fact]
        public void LuckyCreatureDropsComeFromItsNativeRegion()
        {
            Play(Lucky);
            Assert.Equal(new[] { "SwordIron", "Unidentified ArmorIronChest", "Entrails" }, Kill("Draugr"));
        }

        [Fact]
        public void DisabledAddOnLeavesEpicLootsResult()
        {
            Play("[General]\nEnabled = false\n" + Lucky);
            Assert.Equal(new[] { "SwordSilver", "Unidentified ArmorIronChest", "Entrails" }, Kill("Draugr"));
            Assert.Equal(GatedItemTypeMode.Unlimited, EpicLoot.EpicLoot.GetGatedItemTypeMode());
            // The disabled add-on must write no log line at all about the kill.
            Assert.DoesNotContain("Draugr", Log.ToString());
        }

        [Fact]
        public void CheatsOrACreatureWithoutDecisionLeaveEpicLootsRoll()
        {
            // The second settings string goes to Epic Loot's file, where spawn cheats are turned
            // on.
            Play(Lucky, "[Debug]\nItem Spawn Cheats = true\n");
            Assert.Contains("Unidentified ArmorIronChest", Kill("Draugr"));
            Play(Lucky);
            // Skeleton borrows Draugr's table but has no decision of its own, so its roll is left
            // alone and no lucky find is logged.
            LootRoller.LootTables["Skeleton"] = LootRoller.LootTables["Draugr"];
            Assert.Contains("Unidentified ArmorIronChest", Kill("Skeleton"));
            Assert.DoesNotContain("Lucky Find", Log.ToString());
        }

        [Fact]
        public void PoolPrefersGatedTypeThenItemTypeThenTier()
        {
            Play(Capped);
            // Adds silver items gated by a later boss and bronze-tier items gated by the
            // BlackForest boss, to see which one a capped roll picks.
            World.AddItem("KnifeSilver", ItemType.OneHandedWeapon, "Knives", "defeated_dragon");
            World.AddItem("BowSilver", ItemType.Bow, "Bows", "defeated_dragon");
            World.AddItem("MaceBronze", ItemType.OneHandedWeapon, "Maces", "defeated_gdking");
            World.AddItem("ArmorTrollLeatherChest", ItemType.Chest, "ChestArmor", "defeated_gdking");
            LootRoller.LootTables["Draugr"] = World.Table("SwordSilver", "KnifeSilver", "BowSilver");
            LootRoller.LootTables["Greydwarf"] = World.Table("ArmorBronzeChest");
            var drops = Kill("Draugr");
            // The silver sword has a BlackForest counterpart of the same gated type, so it must
            // become SwordBronze.
            Assert.Equal("SwordBronze", drops[0]);
            // No bronze-tier knife exists, so another one-handed weapon of that tier is taken.
            Assert.Contains(drops[1], new[] { "SwordBronze", "MaceBronze" });
            // No bow exists at the cap, so any item of the capped tier may be picked.
            Assert.Contains(drops[2], new[] { "SwordBronze", "MaceBronze", "ArmorBronzeChest", "ArmorTrollLeatherChest" });
            // An item already within the cap is kept as it is.
            Assert.Equal(new[] { "ArmorBronzeChest" }, Kill("Greydwarf"));
        }

        [Fact]
        public void ItemsGatedByNoneDeniedOrWithoutRecipeAreNeverPicked()
        {
            Play(Capped);
            // Denying the flint sword and disabling the leather chest's recipe empties the Meadows
            // pool, so Epic Loot's base roll is kept and the reason is logged.
            LootDenyList.Items.Add("SwordFlint");
            ObjectDB.instance.m_recipes.Find(r => r.m_item.name == "ArmorLeatherChest").m_enabled = false;
            LootRoller.LootTables["Neck"] = World.Table("SwordSilver");
            Kill("Neck");
            Assert.Contains("No equipment pool for Meadows; retaining boss-gated base roll.", Log.ToString());
        }

        [Fact]
        public void RegionWithoutBossKeysIsNeverBeaten()
        {
            Play(Capped);
            // With BlackForest's key list emptied, setting a later boss's key must not count that
            // region as beaten, and the log reports no pool for it.
            GatedItemTypeHelper.BiomesToBossKeys[Heightmap.Biome.BlackForest].Clear();
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Kill("Draugr");
            Assert.Contains("No equipment pool for BlackForest", Log.ToString());
        }

        [Fact]
        public void PolicyEdges()
        {
            // Ceiling returns the index of the first false entry, or the last index when every
            // entry is true; an empty array gives -1.
            Assert.Equal(-1, Policy.Ceiling(new bool[0]));
            Assert.Equal(0, Policy.Ceiling(new[] { false, false }));
            Assert.Equal(1, Policy.Ceiling(new[] { true, false, false }));
            Assert.Equal(2, Policy.Ceiling(new[] { true, true, true }));
            // Target returns the ceiling when not lucky and the native index when lucky. A ceiling
            // of -1 gives -1 even when lucky.
            Assert.Equal(1, Policy.Target(3, 1, false));
            Assert.Equal(3, Policy.Target(3, 1, true));
            Assert.Equal(-1, Policy.Target(2, -1, true));
            Assert.False(Policy.Wins(0, 0));
            Assert.True(Policy.Wins(0.999, 150));
        }
    }
}
