/*
 * Stand-in for the loot mod the add-on builds on (Epic Loot): the plug-in that hooks creature and
 * corpse deaths, its loot tables and roller, item gating by defeated bosses, its deny list and the
 * native biomes it sorts creatures into. Written from what the add-on calls; the host fills the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public sealed class EpicLoot : BaseUnityPlugin
    {
        private static ConfigEntry<GatedItemTypeMode> gatedMode;
        internal static ConfigEntry<bool> spawnCheats;
        private Harmony harmony;

        private void Awake()
        {
            gatedMode = Config.Bind("Balance", "Gated Item Type Mode", GatedItemTypeMode.Unlimited, "How defeated bosses gate dropped items.");
            spawnCheats = Config.Bind("Debug", "Item Spawn Cheats", false, "Cheats that change what items spawn.");
            harmony = new Harmony("randyknapp.mods.epicloot");
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), postfix: new HarmonyMethod(typeof(EpicLoot), nameof(DropLoot)));
            harmony.Patch(AccessTools.Method(typeof(Ragdoll), "SpawnLoot"), postfix: new HarmonyMethod(typeof(EpicLoot), nameof(DropCorpseLoot)));
        }

        private void OnDestroy() => harmony.UnpatchSelf();

        private static void DropLoot(CharacterDrop __instance) => LootRoller.RollLoot(__instance.gameObject.name);
        private static void DropCorpseLoot(Ragdoll __instance) => LootRoller.RollLoot(__instance.GetComponent<ZNetView>().GetZDO().GetString("characterName"));

        public static bool CanBeMagicItem(ItemDrop.ItemData item) => item.m_shared.m_itemType is
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or
            ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
            ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Tool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GatedItemTypeMode GetGatedItemTypeMode() => gatedMode.Value;
    }

    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public class LootDrop
    {
        public string Item;
        /// <summary>The drop comes as an unidentified item of its kind.</summary>
        public bool Unidentified;
    }

    public class LootTable
    {
        public List<LootDrop> Loot = new();
    }

    public static class LootDenyList
    {
        public static readonly HashSet<string> Items = new();
        public static bool IsDenied(string itemName) => Items.Contains(itemName);
    }

    public class CreatureDecision
    {
        public string Name;
        public string Biome;
    }

    public static class CreatureSorterRunner
    {
        private static List<CreatureDecision> LastDecisions = new();

        /// <summary>Each creature's native biome is the earliest, in progression order, of those it spawns in.</summary>
        public static void Sort(Dictionary<string, Heightmap.Biome[]> spawnBiomes) =>
            LastDecisions = spawnBiomes.Select(c => new CreatureDecision
            {
                Name = c.Key,
                Biome = c.Value.OrderBy(b => GatedItemTypeHelper.BiomesInOrder.IndexOf(b)).First().ToString()
            }).ToList();
    }

    public static class LootRoller
    {
        public static readonly Dictionary<string, LootTable> LootTables = new();

        public class LootOutput
        {
            public readonly List<GameObject> Spawned = new();
        }

        public static bool AnyItemSpawnCheatsActive() => EpicLoot.spawnCheats.Value;

        /// <summary>Rolls the loot table of a creature by its name, as the game names instances or not.</summary>
        public static void RollLoot(string objectName)
        {
            if (LootTables.TryGetValue(objectName.Replace("(Clone)", "").Trim(), out var table)) RollLootTableInternal(table, 1, objectName, default, new LootOutput());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RollLootTableInternal(LootTable lootTable, int level, string objectName, Vector3 dropPoint, LootOutput output)
        {
            // Every entry in the table spawns once, in table order. The drop point and luck factor
            // are not used, and the level is ignored. Epic Loot, by contrast, rolls how many drops
            // a table gives and picks each one by weight.
            foreach (var lootDrop in lootTable.Loot)
            {
                var point = dropPoint;
                if (!TrySpawnUnidentified(lootDrop, ref point, 0f, output)) SpawnNormalItem(lootDrop, objectName, point, 0f, output);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TrySpawnUnidentified(LootDrop lootDrop, ref Vector3 dropPoint, float luckFactor, LootOutput output)
        {
            if (!lootDrop.Unidentified) return false;
            return Spawn(lootDrop.Item, "Unidentified " + lootDrop.Item, output);
        }

        /// <summary>Gates the drop's item by the mode; when the result is no known item, gates its type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SpawnNormalItem(LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor, LootOutput output)
        {
            var mode = EpicLoot.GetGatedItemTypeMode();
            var itemName = GatedItemTypeHelper.GetGatedItemNameFromItemOrType(lootDrop.Item, mode);
            if (!ObjectDB.instance.GetItemPrefab(itemName) && GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(lootDrop.Item, out var details))
                itemName = GatedItemTypeHelper.GetGatedItemNameFromItemOrType(details.Type, mode);
            Spawn(itemName, itemName, output);
        }

        private static bool Spawn(string itemName, string objectName, LootOutput output)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (!prefab) return false;
            var item = new GameObject(objectName).AddComponent<ItemDrop>();
            item.m_itemData = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_itemData.m_dropPrefab = prefab;
            output.Spawned.Add(item.gameObject);
            return true;
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public enum GatedItemTypeMode { Unlimited = 0, BossKillUnlocksCurrentBiomeItems = 1, BossKillUnlocksNextBiomeItems = 2, PlayerMustKnowRecipe = 3, PlayerMustHaveCraftedItem = 4 }

    public class GatedItemDetails
    {
        public string Type { get; set; }
        public List<string> RequiredBosses { get; set; } = new();
    }

    public static class GatedItemTypeHelper
    {
        public static List<Heightmap.Biome> BiomesInOrder = new();
        public static Dictionary<Heightmap.Biome, List<string>> BiomesToBossKeys = new();
        public static Dictionary<string, GatedItemDetails> AllItemsWithDetails = new();

        /// <summary>
        /// An unlocked item comes back as it is; a locked one, or a type name, gives the highest
        /// unlocked item of that type, or null when none is. A name the gating does not know is
        /// returned unchanged.
        /// </summary>
        public static string GetGatedItemNameFromItemOrType(string itemOrType, GatedItemTypeMode mode)
        {
            if (itemOrType == null) return null;
            if (AllItemsWithDetails.TryGetValue(itemOrType, out var details))
            {
                if (Unlocked(details, mode)) return itemOrType;
                itemOrType = details.Type;
            }
            var ofType = AllItemsWithDetails.Where(i => i.Value.Type == itemOrType).ToList();
            if (ofType.Count == 0) return details == null ? itemOrType : null;
            return ofType.Where(i => Unlocked(i.Value, mode)).OrderByDescending(i => i.Value.RequiredBosses.Max(RegionOf))
                .ThenBy(i => i.Key, StringComparer.Ordinal).Select(i => i.Key).FirstOrDefault();
        }

        private static int RegionOf(string bossKey) => BiomesInOrder.FindIndex(b => BiomesToBossKeys.TryGetValue(b, out var keys) && keys.Contains(bossKey));

        private static bool Killed(string bossKey) => bossKey == "none" || ZoneSystem.instance.GetGlobalKey(bossKey);

        private static bool Unlocked(GatedItemDetails details, GatedItemTypeMode mode) => mode switch
        {
            GatedItemTypeMode.BossKillUnlocksCurrentBiomeItems => details.RequiredBosses.All(Killed),
            // The boss of the nearest earlier region that has bosses must be killed.
            GatedItemTypeMode.BossKillUnlocksNextBiomeItems => details.RequiredBosses.All(boss => boss == "none" ||
                BiomesInOrder.Take(Math.Max(0, RegionOf(boss))).Where(b => BiomesToBossKeys.TryGetValue(b, out var keys) && keys.Count > 0)
                    .Select(b => BiomesToBossKeys[b]).LastOrDefault()?.All(Killed) != false),
            _ => true
        };
    }
}
