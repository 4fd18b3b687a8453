/*
 * Stand-in for the loot mod's adventure features (Epic Loot): the vendor's gamble stock and the
 * bounties offered per interval of world time, the player's adventure save data and the merchant
 * panel that shows both. Offers are made fresh from the host's stock and targets on each call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public enum BountyState { Available = 0, InProgress = 1, Complete = 2, Claimed = 3, Abandoned = 4 }

    public class BountyInfo
    {
        public string ID { get; set; }
        public string Target;
        public Heightmap.Biome Biome;
        public int RewardCoins;
        public long PlayerID;
        public BountyState State;
    }

    public class AdventureSaveData
    {
        public long WorldID;
        public readonly List<BountyInfo> Bounties = new();
        public BountyInfo GetBountyInfoByID(string id) => Bounties.FirstOrDefault(b => b.ID == id);
    }

    public static class PlayerExtensions_Adventure
    {
        /// <summary>
        /// Save data lives only in memory, one object per Player instance, made on first request
        /// with the current world's ID, so it is gone once that Player object is collected; Epic
        /// Loot keeps it with the character's saved data.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, AdventureSaveData> SaveData = new();
        public static AdventureSaveData GetAdventureSaveData(this Player player) =>
            SaveData.GetValue(player, _ => new AdventureSaveData { WorldID = ZNet.instance.GetWorldUID() });
    }

    public class Currencies
    {
        public int Coins;
        public Currencies Clone() => (Currencies)MemberwiseClone();
    }

    public static class AdventureDataManager
    {
        public static GambleAdventureFeature Gamble = new();
        public static BountiesAdventureFeature Bounties = new();
    }

    /// <summary>Shows the gamble offers and one element per available bounty each time it opens.</summary>
    public class MerchantPanel : MonoBehaviour
    {
        public List<SecretStashItemInfo> GambleOffers = new();
        public readonly List<BountyListElement> BountyList = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            GambleOffers = AdventureDataManager.Gamble.GetGambleItems();
            foreach (var element in BountyList) Destroy(element.gameObject);
            BountyList.Clear();
            var bounties = AdventureDataManager.Bounties;
            foreach (var info in bounties.GetAvailableBounties(bounties.GetCurrentInterval(), true, null))
            {
                var element = new GameObject("Bounty " + info.ID).AddComponent<BountyListElement>();
                element.SetItem(info);
                BountyList.Add(element);
            }
        }
    }

    public class BountyListElement : MonoBehaviour
    {
        public Text NameText;
        public UITooltip Tooltip;

        private void Awake() { NameText = gameObject.AddComponent<Text>(); Tooltip = gameObject.AddComponent<UITooltip>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItem(BountyInfo info)
        {
            NameText.text = info.Target + ": " + info.RewardCoins + " coins";
            Tooltip.m_topic = info.Target;
            Tooltip.m_text = "Hunt " + info.Target + " in the " + info.Biome + ".\nReward: " + info.RewardCoins + " coins";
        }
    }
}

namespace EpicLoot.Adventure.Feature
{
    public abstract class AdventureFeature
    {
        /// <summary>Seconds of world time that one interval of offers lasts.</summary>
        public const double IntervalSeconds = 1800;
        public int GetCurrentInterval() => (int)(ZNet.instance.GetTimeSeconds() / IntervalSeconds);
    }

    public class SecretStashItemInfo
    {
        public string ItemID;
        public ItemDrop.ItemData Item;
        public Currencies Cost;
        public bool IsGamble;
        public bool GuaranteedRarity;
        public ItemRarity Rarity;
        public SecretStashItemInfo(string itemId, ItemDrop.ItemData item, Currencies cost, bool isGamble) { ItemID = itemId; Item = item; Cost = cost; IsGamble = isGamble; }
    }

    public class GambleAdventureFeature : AdventureFeature
    {
        public readonly List<(string Item, int Coins, ItemRarity Rarity)> Stock = new();

        /// <summary>
        /// Offers are built from Stock with its listed coin price and a guaranteed rarity, the same
        /// on every call whatever the interval; Epic Loot's gamble rolls its offers randomly
        /// instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<SecretStashItemInfo> GetGambleItems() => Stock.Select(s => new SecretStashItemInfo(s.Item,
                ObjectDB.instance.GetItemPrefab(s.Item).GetComponent<ItemDrop>().m_itemData.Clone(), new Currencies { Coins = s.Coins }, true)
            { Rarity = s.Rarity, GuaranteedRarity = true }).ToList();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetGambleID(SecretStashItemInfo itemInfo) => itemInfo.ItemID + "-" + itemInfo.Rarity + "-" + itemInfo.Cost.Coins;
    }

    public class BountiesAdventureFeature : AdventureFeature
    {
        public class BountyFilterNote { public string BountyID, Reason; }

        public readonly List<(string Target, Heightmap.Biome Biome, int Coins)> Targets = new();

        /// <summary>The interval's bounties for the local player; accepted ones are left out when asked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<BountyInfo> GetAvailableBounties(int interval, bool removeAcceptedBounties, List<BountyFilterNote> diagnostics)
        {
            var saveData = Player.m_localPlayer.GetAdventureSaveData();
            var result = new List<BountyInfo>();
            for (var i = 0; i < Targets.Count; i++)
            {
                var id = interval + "-" + i + "-" + Targets[i].Target;
                var accepted = saveData.GetBountyInfoByID(id);
                if (accepted != null && removeAcceptedBounties) { diagnostics?.Add(new BountyFilterNote { BountyID = id, Reason = "accepted" }); continue; }
                result.Add(accepted ?? new BountyInfo { ID = id, Target = Targets[i].Target, Biome = Targets[i].Biome, RewardCoins = Targets[i].Coins, PlayerID = Player.m_localPlayer.GetPlayerID() });
            }
            return result;
        }
    }
}
