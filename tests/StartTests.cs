/*
 * Checks start-up. With Epic Loot loaded, the add-on's component appears and its Harmony patches
 * are owned by Plugin.Guid; destroying the manager object removes them. Without Epic Loot, or with
 * a plug-in that takes Epic Loot's GUID but has none of its types, nothing is patched and the
 * reason is logged. Compatibility.Check reports every mismatching contract line and carries on
 * past a line it cannot inspect.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace LocalEpicLootLuckyFinds.Tests
{
    /// <summary>
    /// Uses Epic Loot's GUID without shipping any of its types, so a start-up check that only
    /// looked at the GUID would accept it.
    /// </summary>
    [BepInPlugin("randyknapp.mods.epicloot", "Not Epic Loot", "1.0.0")]
    public sealed class ImpostorLoot : BaseUnityPlugin { }

    public class StartTests : Host
    {
        /// <summary>
        /// True when any patched method in the process lists the add-on's GUID among its owners.
        /// </summary>
        private static bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

        [Fact]
        public void EngineStartsOnEpicLootAndUnpatchesWhenDestroyed()
        {
            Load(typeof(EpicLoot.EpicLoot), typeof(Bootstrap));
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<Plugin>());
            Assert.True(Patched());
            Assert.Contains("Luck Finds 1.5.5 loaded.", Log.ToString());
            // Destroying the manager object must also undo every patch owned by the add-on.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Assert.False(Patched());
        }

        [Fact]
        public void MissingEpicLootLeavesTheAddOnInactive()
        {
            Load(typeof(Bootstrap));
            Assert.Null(Chainloader.ManagerObject.GetComponent<Plugin>());
            Assert.False(Patched());
            Assert.Contains("[Error:Epic Loot: Luck Finds] Luck Finds inactive: Epic Loot is missing.", Log.ToString());
        }

        [Fact]
        public void EpicLootWithoutTheApiLeavesTheAddOnInactive()
        {
            Load(typeof(ImpostorLoot), typeof(Bootstrap));
            Assert.Null(Chainloader.ManagerObject.GetComponent<Plugin>());
            Assert.False(Patched());
            var log = Log.ToString();
            Assert.Contains("[Warning:Epic Loot: Luck Finds] Luck Finds inactive on Epic Loot 1.0.0; no patches applied.", log);
            Assert.Contains("Missing type: EpicLoot.LootRoller", log);
            Assert.Contains("API changed: EpicLoot.LootRoller.RollLootTableInternal (per-table roll)", log);
        }

        [Fact]
        public void CompatibilityReportsEachMismatchAndGoesOn()
        {
            // The first field gives the kind of each contract line. The last line names a type
            // that exists, so it adds no issue. The E line that names a field rather than an enum
            // value throws, and that line is reported as uninspectable.
            var issues = Compatibility.Check(typeof(EpicLoot.EpicLoot).Assembly, new[] {
                "T|EpicLoot.Missing",
                "F|EpicLoot.LootDrop|Item|True|True|System.String",
                "M|EpicLoot.LootDenyList|IsDenied|True|True|System.Boolean|System.Int32",
                "E|EpicLoot.Adventure.BountyState|Claimed|2",
                "E|EpicLoot.LootDrop|Item|0",
                "T|EpicLoot.LootTable"
            });
            Assert.Equal(new[] {
                "Missing type: EpicLoot.Missing",
                "API changed: F|EpicLoot.LootDrop|Item|True|True|System.String",
                "API changed: M|EpicLoot.LootDenyList|IsDenied|True|True|System.Boolean|System.Int32",
                "API changed: E|EpicLoot.Adventure.BountyState|Claimed|2"
            }, issues.Take(4));
            Assert.StartsWith("Cannot inspect E|EpicLoot.LootDrop|Item|0: InvalidOperationException", issues[4]);
            // Five issues from six lines shows that the check went on after the exception and did
            // not stop at the first mismatch.
            Assert.Equal(5, issues.Count);
            // The test assembly has no per-table roll method, so no target is found.
            Assert.Null(ApiContract.FindRollTarget(typeof(Bootstrap).Assembly));
        }
    }
}
