/*
 * Checks loot from bounty targets. A target killed while its bounty is in progress drops items of
 * the bounty's region, or of the next region when bounty luck is 100 percent. A corpse drops on
 * its next frame. Minions and bounties in any other state fall back to the creature rules. A plain
 * roll afterwards shows the bounty region did not carry over to the next kill.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.Adventure;
using Xunit;
using static Heightmap.Biome;

namespace LocalEpicLootLuckyFinds.Tests
{
    public class BountyTests : Host
    {
        /// <summary>
        /// Creature and bounty luck are both set to 0, so each kill has one expected result.
        /// </summary>
        private const string NoLuck = "[Creatures]\nLucky Gear Chance Percent = 0\n[Bounties]\nLucky Gear Chance Percent = 0\n";
        private const string LuckyBounties = "[Bounties]\nLucky Gear Chance Percent = 100\n";
        private static readonly string[] Capped = { "SwordBronze", "Unidentified ArmorBronzeChest", "Entrails" };
        private static readonly string[] Swamp = { "SwordIron", "Unidentified ArmorIronChest", "Entrails" };

        private static string Accept(Player player, Heightmap.Biome biome = Heightmap.Biome.Swamp, BountyState state = BountyState.InProgress)
        {
            // The ID is built from biome and state, so several bounties added in one test stay
            // distinct.
            var info = new BountyInfo { ID = "bounty-" + biome + "-" + state, Target = "Draugr", Biome = biome, State = state, PlayerID = player.GetPlayerID() };
            player.GetAdventureSaveData().Bounties.Add(info);
            return info.ID;
        }

        private static List<string> KillTarget(string bountyId, bool isAdd = false)
        {
            World.Spawn("Draugr", bountyId: bountyId, isAdd: isAdd).OnDeath();
            return World.PickUp();
        }

        private static List<string> RollAfterwards()
        {
            // Rolls the Draugr table again with no bounty. Expecting the capped creature items
            // shows the bounty's region applied only to that kill.
            LootRoller.RollLoot("Draugr(Clone)");
            return World.PickUp();
        }

        [Fact]
        public void BountyTargetDropsItemsOfTheBountysRegionOrTheNext()
        {
            Assert.Equal(Swamp, KillTarget(Accept(Play(NoLuck))));
            Assert.Equal(Capped, RollAfterwards());
            Assert.Equal(new[] { "SwordSilver", "Unidentified ArmorWolfChest", "Entrails" }, KillTarget(Accept(Play(LuckyBounties))));
        }

        [Fact]
        public void BountyCorpseDropsItemsOfTheBountysRegionOnItsNextFrame()
        {
            World.Spawn("Draugr", true, Accept(Play(NoLuck))).OnDeath();
            // The corpse spawns its loot in its own Update, so nothing drops before the frame
            // below.
            Assert.Empty(World.PickUp());
            World.Frame();
            Assert.Equal(Swamp, World.PickUp());
            Assert.Equal(Capped, RollAfterwards());
        }

        [Fact]
        public void MinionsAndBountiesNotInProgressUseCreatureRules()
        {
            var player = Play(NoLuck);
            // The same accepted bounty, but a kill spawned with isAdd set gets capped creature
            // drops.
            Assert.Equal(Capped, KillTarget(Accept(player), isAdd: true));
            Assert.Equal(Capped, KillTarget(Accept(player, state: BountyState.Available)));
            Assert.Equal(Capped, KillTarget(Accept(player, state: BountyState.Claimed)));
        }

        [Fact]
        public void LastRegionNeverGoesAboveItself() =>
            Assert.Equal(new[] { "SwordBlackmetal", "Unidentified ArmorPaddedCuirass", "Entrails" }, KillTarget(Accept(Play(LuckyBounties), Plains)));
    }
}
