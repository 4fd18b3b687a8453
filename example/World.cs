/*
 * The host's part: a small world as the game and Epic Loot would hold it. Five regions with one boss
 * each, Eikthyr defeated and the Elder not; swords and chest armour per region, creatures with their
 * native biomes and loot tables.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.GatedItemType;
using UnityEngine;
using static Heightmap.Biome;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Resets the scene and the static tables the stubs read, then fills them for one session: world
/// time, defeated-boss keys, region order with one boss each, gated swords and chest armour with
/// recipes, a deny list, creature biomes, the Draugr loot table, gamble stock, bounty targets and
/// the local player. The other helpers work on that state. Spawn makes creatures, tagged for
/// bounties where asked; Frame sends Update to every object; and PickUp takes the items lying in
/// the scene, telling them apart from database prefabs by ObjectDB's item list. Build has to run
/// first in each session, since AddItem and PickUp use the ObjectDB it creates.
/// </summary>
public static class World
{
    public static Player Build()
    {
        // Everything left from the previous session goes, including old prefabs, creatures and
        // drops. Without this, Frame and PickUp would see them through FindObjectsOfType.
        foreach (var component in Object.FindObjectsOfType<Component>()) Object.Destroy(component.gameObject);
        // 100 seconds divided by IntervalSeconds (1800) truncates to 0, so bounty IDs start with
        // 0-.
        ZNet.instance = new ZNet { m_worldUID = 7001, m_netTime = 100 };
        ZoneSystem.instance = new ZoneSystem();
        // Only Eikthyr is defeated. The current-biome gating mode therefore unlocks Meadows items,
        // and the next-biome mode unlocks Black Forest items as well, since Meadows is the nearest
        // earlier region with a boss.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ObjectDB.instance = new ObjectDB();
        Game.m_worldLevel = 1;
        GatedItemTypeHelper.BiomesInOrder = new() { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean };
        GatedItemTypeHelper.BiomesToBossKeys = new()
        {
            [Meadows] = new() { "defeated_eikthyr" }, [BlackForest] = new() { "defeated_gdking" }, [Swamp] = new() { "defeated_bonemass" },
            [Mountain] = new() { "defeated_dragon" }, [Plains] = new() { "defeated_goblinking" }
        };
        GatedItemTypeHelper.AllItemsWithDetails = new();
        string[] swords = { "SwordFlint", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal" };
        string[] chests = { "ArmorLeatherChest", "ArmorBronzeChest", "ArmorIronChest", "ArmorWolfChest", "ArmorPaddedCuirass" };
        for (var i = 0; i < swords.Length; i++)
        {
            // The i + 1 skips None at index 0, so item i belongs to region i + 1. For example, i =
            // 3 gives Mountain, so SwordSilver and ArmorWolfChest need defeated_dragon.
            var boss = GatedItemTypeHelper.BiomesToBossKeys[GatedItemTypeHelper.BiomesInOrder[i + 1]][0];
            AddItem(swords[i], ItemType.OneHandedWeapon, "Swords", boss);
            AddItem(chests[i], ItemType.Chest, "ChestArmor", boss);
        }
        // The key "none" always counts as killed, but RegionOf gives it -1. Club is therefore
        // always unlocked yet ranks below every region's sword when the highest unlocked sword is
        // picked.
        AddItem("Club", ItemType.OneHandedWeapon, "Swords", "none");
        AddItem("SwordIronFire", ItemType.OneHandedWeapon, "Swords", "defeated_bonemass");
        LootDenyList.Items.Clear();
        LootDenyList.Items.Add("SwordIronFire");
        AddItem("SwordDraugrFang", ItemType.OneHandedWeapon, "Swords", "defeated_bonemass").m_enabled = false;
        AddItem("Entrails", ItemType.Material);
        // This must follow the BiomesInOrder assignment. Neck spawns in Swamp and Meadows, and
        // Sort keeps the earlier of the two, Meadows.
        CreatureSorterRunner.Sort(new() { ["Draugr"] = new[] { Swamp }, ["Greydwarf"] = new[] { BlackForest }, ["Neck"] = new[] { Swamp, Meadows } });
        LootRoller.LootTables.Clear();
        // The '!' makes ArmorIronChest drop unidentified. SwordSilver goes through gating, which
        // in the current-biome mode gives SwordFlint. Entrails is unknown to gating, so its name
        // comes back unchanged.
        LootRoller.LootTables["Draugr"] = Table("SwordSilver", "ArmorIronChest!", "Entrails");
        AdventureDataManager.Gamble = new();
        AdventureDataManager.Gamble.Stock.AddRange(new[] { ("SwordBronze", 400, ItemRarity.Magic), ("ArmorBronzeChest", 500, ItemRarity.Rare),
            ("SwordSilver", 900, ItemRarity.Epic), ("ArmorIronChest", 800, ItemRarity.Magic), ("Entrails", 20, ItemRarity.Magic) });
        AdventureDataManager.Bounties = new();
        AdventureDataManager.Bounties.Targets.AddRange(new[] { ("Draugr", Swamp, 120), ("Greydwarf", BlackForest, 40), ("Troll", BlackForest, 150),
            ("Blob", Swamp, 60), ("Wraith", Swamp, 90), ("Wolf", Mountain, 80), ("Drake", Mountain, 110), ("Fuling", Plains, 130), ("Leech", Swamp, 50) });
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = 1001;
        return Player.m_localPlayer = player;
    }

    /// <summary>An item in the game's database; gated ones get Epic Loot's details and an enabled recipe.</summary>
    public static Recipe AddItem(string name, ItemType type, string gatedType = null, string boss = null)
    {
        var item = new GameObject(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_itemType = type;
        item.m_itemData.m_shared.m_maxDurability = 200;
        ObjectDB.instance.m_items.Add(item.gameObject);
        if (boss == null) return null;
        GatedItemTypeHelper.AllItemsWithDetails[name] = new GatedItemDetails { Type = gatedType, RequiredBosses = new() { boss } };
        var recipe = new Recipe { m_item = item };
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }

    /// <summary>A loot table; an item ending in '!' drops unidentified.</summary>
    public static LootTable Table(params string[] items) =>
        new() { Loot = items.Select(i => new LootDrop { Item = i.TrimEnd('!'), Unidentified = i.EndsWith("!") }).ToList() };

    /// <summary>A creature as the game names its instances, e.g. "Draugr(Clone)".</summary>
    public static Character Spawn(string name, bool ragdoll = false, string bountyId = null, bool isAdd = false)
    {
        // RollLoot strips "(Clone)" before looking up LootTables, so this name still finds the
        // Draugr table.
        var creature = new GameObject(name + "(Clone)");
        var zdo = creature.AddComponent<ZNetView>().GetZDO();
        if (bountyId != null) zdo.Set("BountyID", bountyId);
        zdo.Set("IsAdd", isAdd);
        creature.AddComponent<CharacterDrop>();
        var character = creature.AddComponent<Character>();
        character.m_ragdoll = ragdoll;
        return character;
    }

    public static MerchantPanel OpenVendor() => new GameObject("Vendor").AddComponent<MerchantPanel>();

    public static string Describe(SecretStashItemInfo offer) => offer.ItemID + " (" + offer.Cost.Coins + " coins, " + offer.Rarity + ")";

    /// <summary>One frame: Update on every object in the scene.</summary>
    public static void Frame()
    {
        // The objects are copied into a list first, so Update handlers can create or destroy
        // objects without disturbing the loop. Distinct sends one message per object even when it
        // has several components.
        foreach (var gameObject in Object.FindObjectsOfType<Component>().Select(c => c.gameObject).Distinct().ToList()) gameObject.SendMessage("Update");
    }

    /// <summary>The names of the items lying in the world, which are then picked up.</summary>
    public static List<string> PickUp()
    {
        var drops = Object.FindObjectsOfType<ItemDrop>().Where(i => !ObjectDB.instance.m_items.Contains(i.gameObject)).ToList();
        foreach (var drop in drops) Object.Destroy(drop.gameObject);
        return drops.Select(d => d.name).ToList();
    }
}
