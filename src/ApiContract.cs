/*
 * Checks that a loaded loot-mod assembly still offers every type, field, method, parameter list
 * and enum value the add-on depends on, using a list of flat pipe-separated strings. Check passes
 * Entries to Compatibility.Check, which returns one message for each entry that does not match. It
 * then adds one more message when FindRollTarget cannot single out exactly one per-table roll
 * method. That method is found separately because two signatures of it are accepted, while each
 * entry in Entries must match one exact key. An empty result is what lets startup go ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LocalEpicLootLuckyFinds
{
    internal static class ApiContract
    {
        /// <summary>
        /// Each entry starts with a kind letter and a full type name, with nested types written
        /// using '/'. T only needs the type to exist. E adds a member name and its underlying
        /// integer as decimal text, so "Available|0" requires BountyState.Available to equal 0. F
        /// adds the name, the static and public flags, and the field type. M adds the name, static,
        /// public, the return type and the comma-separated parameter types, which is empty when
        /// there are none. P adds a method name and its parameter names in order. F and M strings
        /// must match Compatibility.FieldKey and MethodKey character for character, including
        /// "True"/"False" as bool.ToString writes them.
        /// </summary>
        internal static readonly string[] Entries = {
            "E|EpicLoot.Adventure.BountyState|Abandoned|4",
            "E|EpicLoot.Adventure.BountyState|Available|0",
            "E|EpicLoot.Adventure.BountyState|Claimed|3",
            "E|EpicLoot.Adventure.BountyState|Complete|2",
            "E|EpicLoot.Adventure.BountyState|InProgress|1",
            "E|EpicLoot.GatedItemType.GatedItemTypeMode|BossKillUnlocksCurrentBiomeItems|1",
            "E|EpicLoot.GatedItemType.GatedItemTypeMode|BossKillUnlocksNextBiomeItems|2",
            "E|EpicLoot.GatedItemType.GatedItemTypeMode|PlayerMustHaveCraftedItem|4",
            "E|EpicLoot.GatedItemType.GatedItemTypeMode|PlayerMustKnowRecipe|3",
            "E|EpicLoot.GatedItemType.GatedItemTypeMode|Unlimited|0",
            "F|EpicLoot.Adventure.AdventureDataManager|Gamble|True|True|EpicLoot.Adventure.Feature.GambleAdventureFeature",
            "F|EpicLoot.Adventure.AdventureSaveData|WorldID|False|True|System.Int64",
            "F|EpicLoot.Adventure.BountyInfo|Biome|False|True|Heightmap/Biome",
            "F|EpicLoot.Adventure.BountyInfo|PlayerID|False|True|System.Int64",
            "F|EpicLoot.Adventure.BountyInfo|RewardCoins|False|True|System.Int32",
            "F|EpicLoot.Adventure.BountyInfo|State|False|True|EpicLoot.Adventure.BountyState",
            "F|EpicLoot.Adventure.BountyListElement|NameText|False|True|UnityEngine.UI.Text",
            "F|EpicLoot.Adventure.BountyListElement|Tooltip|False|True|UITooltip",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|Cost|False|True|EpicLoot.Adventure.Currencies",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|GuaranteedRarity|False|True|System.Boolean",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|IsGamble|False|True|System.Boolean",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|Item|False|True|ItemDrop/ItemData",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|ItemID|False|True|System.String",
            "F|EpicLoot.Adventure.Feature.SecretStashItemInfo|Rarity|False|True|EpicLoot.ItemRarity",
            "F|EpicLoot.CreatureDecision|Biome|False|True|System.String",
            "F|EpicLoot.CreatureDecision|Name|False|True|System.String",
            "F|EpicLoot.CreatureSorterRunner|LastDecisions|True|False|System.Collections.Generic.List`1<EpicLoot.CreatureDecision>",
            "F|EpicLoot.GatedItemType.GatedItemTypeHelper|AllItemsWithDetails|True|True|System.Collections.Generic.Dictionary`2<System.String,EpicLoot.GatedItemType.GatedItemDetails>",
            "F|EpicLoot.GatedItemType.GatedItemTypeHelper|BiomesInOrder|True|True|System.Collections.Generic.List`1<Heightmap/Biome>",
            "F|EpicLoot.GatedItemType.GatedItemTypeHelper|BiomesToBossKeys|True|True|System.Collections.Generic.Dictionary`2<Heightmap/Biome,System.Collections.Generic.List`1<System.String>>",
            "F|EpicLoot.LootDrop|Item|False|True|System.String",
            "M|EpicLoot.Adventure.AdventureSaveData|GetBountyInfoByID|False|True|EpicLoot.Adventure.BountyInfo|System.String",
            "M|EpicLoot.Adventure.BountyInfo|get_ID|False|True|System.String|",
            "M|EpicLoot.Adventure.BountyListElement|SetItem|False|True|System.Void|EpicLoot.Adventure.BountyInfo",
            "M|EpicLoot.Adventure.Currencies|Clone|False|True|EpicLoot.Adventure.Currencies|",
            "M|EpicLoot.Adventure.Feature.AdventureFeature|GetCurrentInterval|False|True|System.Int32|",
            "M|EpicLoot.Adventure.Feature.BountiesAdventureFeature|GetAvailableBounties|False|True|System.Collections.Generic.List`1<EpicLoot.Adventure.BountyInfo>|System.Int32,System.Boolean,System.Collections.Generic.List`1<EpicLoot.Adventure.Feature.BountiesAdventureFeature/BountyFilterNote>",
            "M|EpicLoot.Adventure.Feature.GambleAdventureFeature|GetGambleID|True|True|System.String|EpicLoot.Adventure.Feature.SecretStashItemInfo",
            "M|EpicLoot.Adventure.Feature.GambleAdventureFeature|GetGambleItems|False|True|System.Collections.Generic.List`1<EpicLoot.Adventure.Feature.SecretStashItemInfo>|",
            "M|EpicLoot.Adventure.Feature.SecretStashItemInfo|.ctor|False|True|System.Void|System.String,ItemDrop/ItemData,EpicLoot.Adventure.Currencies,System.Boolean",
            "M|EpicLoot.Adventure.MerchantPanel|OnEnable|False|True|System.Void|",
            "M|EpicLoot.Adventure.PlayerExtensions_Adventure|GetAdventureSaveData|True|True|EpicLoot.Adventure.AdventureSaveData|Player",
            "M|EpicLoot.EpicLoot|CanBeMagicItem|True|True|System.Boolean|ItemDrop/ItemData",
            "M|EpicLoot.EpicLoot|GetGatedItemTypeMode|True|True|EpicLoot.GatedItemType.GatedItemTypeMode|",
            "M|EpicLoot.GatedItemType.GatedItemDetails|get_RequiredBosses|False|True|System.Collections.Generic.List`1<System.String>|",
            "M|EpicLoot.GatedItemType.GatedItemDetails|get_Type|False|True|System.String|",
            "M|EpicLoot.GatedItemType.GatedItemTypeHelper|GetGatedItemNameFromItemOrType|True|True|System.String|System.String,EpicLoot.GatedItemType.GatedItemTypeMode",
            "M|EpicLoot.LootDenyList|IsDenied|True|True|System.Boolean|System.String",
            "M|EpicLoot.LootRoller|AnyItemSpawnCheatsActive|True|True|System.Boolean|",
            "M|EpicLoot.LootRoller|SpawnNormalItem|True|False|System.Void|EpicLoot.LootDrop,System.String,UnityEngine.Vector3,System.Single,EpicLoot.LootRoller/LootOutput",
            "M|EpicLoot.LootRoller|TrySpawnUnidentified|True|False|System.Boolean|EpicLoot.LootDrop,UnityEngine.Vector3&,System.Single,EpicLoot.LootRoller/LootOutput",
            "P|EpicLoot.Adventure.BountyListElement|SetItem|info",
            "P|EpicLoot.Adventure.Feature.BountiesAdventureFeature|GetAvailableBounties|interval,removeAcceptedBounties,diagnostics",
            "P|EpicLoot.Adventure.Feature.GambleAdventureFeature|GetGambleID|itemInfo",
            "P|EpicLoot.Adventure.Feature.GambleAdventureFeature|GetGambleItems|",
            "P|EpicLoot.Adventure.MerchantPanel|OnEnable|",
            "P|EpicLoot.EpicLoot|GetGatedItemTypeMode|",
            "P|EpicLoot.LootRoller|SpawnNormalItem|lootDrop,objectName,dropPoint,luckFactor,output",
            "P|EpicLoot.LootRoller|TrySpawnUnidentified|lootDrop,dropPoint,luckFactor,output",
            "T|EpicLoot.Adventure.AdventureDataManager",
            "T|EpicLoot.Adventure.AdventureSaveData",
            "T|EpicLoot.Adventure.BountyInfo",
            "T|EpicLoot.Adventure.BountyListElement",
            "T|EpicLoot.Adventure.BountyState",
            "T|EpicLoot.Adventure.Currencies",
            "T|EpicLoot.Adventure.Feature.AdventureFeature",
            "T|EpicLoot.Adventure.Feature.BountiesAdventureFeature",
            "T|EpicLoot.Adventure.Feature.GambleAdventureFeature",
            "T|EpicLoot.Adventure.Feature.SecretStashItemInfo",
            "T|EpicLoot.Adventure.MerchantPanel",
            "T|EpicLoot.Adventure.PlayerExtensions_Adventure",
            "T|EpicLoot.CreatureDecision",
            "T|EpicLoot.CreatureSorterRunner",
            "T|EpicLoot.EpicLoot",
            "T|EpicLoot.GatedItemType.GatedItemDetails",
            "T|EpicLoot.GatedItemType.GatedItemTypeHelper",
            "T|EpicLoot.GatedItemType.GatedItemTypeMode",
            "T|EpicLoot.ItemRarity",
            "T|EpicLoot.LootDenyList",
            "T|EpicLoot.LootDrop",
            "T|EpicLoot.LootRoller",
            "T|EpicLoot.LootTable"
        };

        /// <summary>
        /// Reports mismatches only as messages and never rejects by throwing, because
        /// Compatibility.Check catches errors entry by entry.
        /// </summary>
        internal static List<string> Check(Assembly assembly)
        {
            // The roll-method message is appended to this list, so it always comes after the
            // contract messages.
            var issues = Compatibility.Check(assembly, Entries);
            // The roll method has no entry in Entries because either of two shapes is accepted for
            // it; a missing or ambiguous match adds just this single message.
            if (FindRollTarget(assembly) == null) issues.Add("API changed: EpicLoot.LootRoller.RollLootTableInternal (per-table roll)");
            return issues;
        }

        /// <summary>
        /// Looks for the static non-public RollLootTableInternal on LootRoller whose full key and
        /// parameter names match one of two accepted shapes. One shape has five parameters ending
        /// in output; the other has the same five plus a trailing LootRollOptions named options.
        /// Returns null when the type is absent, when no method matches, or when more than one
        /// does, so a caller gets a method only when the choice is unambiguous.
        /// </summary>
        internal static MethodInfo FindRollTarget(Assembly assembly)
        {
            var roller = assembly.GetType("EpicLoot.LootRoller");
            // Assembly.GetType with only a name returns null instead of throwing when the type is
            // missing.
            if (roller == null) return null;
            // Only static non-public methods are listed, which matches the "True|False" flags in
            // both keys. The exact-case name filter that follows means IgnoreCase never widens the
            // match.
            var candidates = roller.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                .Where(method => method.Name == "RollLootTableInternal")
                .Where(method =>
                {
                    // The key is built the same way as the contract entries, so the declaring
                    // type, static and public flags, return type and parameter types are all
                    // compared in one string.
                    var key = Compatibility.MethodKey(method);
                    // Parameter names are compared as well as types, so renaming a parameter also
                    // rejects the method.
                    var names = string.Join(",", method.GetParameters().Select(parameter => parameter.Name));
                    return (key == "M|EpicLoot.LootRoller|RollLootTableInternal|True|False|System.Void|EpicLoot.LootTable,System.Int32,System.String,UnityEngine.Vector3,EpicLoot.LootRoller/LootOutput" && names == "lootTable,level,objectName,dropPoint,output") ||
                           (key == "M|EpicLoot.LootRoller|RollLootTableInternal|True|False|System.Void|EpicLoot.LootTable,System.Int32,System.String,UnityEngine.Vector3,EpicLoot.LootRoller/LootOutput,EpicLoot.LootRollOptions" && names == "lootTable,level,objectName,dropPoint,output,options");
                })
                .ToArray();
            // Exactly one match is required. For example, if both the five- and six-parameter
            // overloads exist, Length is 2 and the result is null, which Check reports as an
            // issue.
            return candidates.Length == 1 ? candidates[0] : null;
        }
    }
}
