/*
 * Redirects Epic Loot equipment rolls, gamble-vendor stock and bounty coin rewards on a locally
 * hosted, non-dedicated game, using Harmony patches that share thread-static state. A loot roll
 * opens a RollContext in ContextPatch, and creature deaths and corpse loot attach a BountyScope to
 * it. SpawnNormalItem and TrySpawnUnidentified then ask Pick for a replacement item name, which is
 * either fed through Resolve or swapped into the drop for the length of the call. Each prefix
 * saves the previous thread-static value and its finalizer restores it, so nested or failing calls
 * leave no stale state. Vendor upgrades and lucky bounty decisions are made once per key, saved to
 * per-world, per-player JSON files under the config folder, and reapplied on later listings.
 * StartConfig and StartLogger must be set before Awake, which binds the settings and applies the
 * patches; if any patch fails, none stay applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.GatedItemType;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
namespace LocalEpicLootLuckyFinds;

/// <summary>
/// Awake stores the component in the static instance field, and the static helpers and patches read
/// settings, stock and the logger through it.
/// </summary>
public sealed class Plugin : MonoBehaviour
{
    public const string Guid = "local.epicloot.luckyfinds";
    internal static ConfigFile StartConfig;
    internal static ManualLogSource StartLogger;
    private new ConfigFile Config => StartConfig;
    private new ManualLogSource Logger => StartLogger;
    private bool ready;
    private readonly HashSet<string> warnings = new();
    private static readonly System.Random random = new();
    /// <summary>
    /// Reflected handle to the static list of creature decisions. Pick reads it on every roll to
    /// find a creature's native biome, so Awake refuses to patch if it is missing.
    /// </summary>
    private static readonly FieldInfo Decisions = AccessTools.Field(typeof(CreatureSorterRunner), "LastDecisions");
    /// <summary>
    /// Per-thread roll state that ContextPatch replaces for each loot table roll and restores to
    /// the outer value afterwards.
    /// </summary>
    [ThreadStatic] private static RollContext context;
    /// <summary>
    /// Item name chosen by Pick for the SpawnNormalItem call in progress; while it is non-null,
    /// Resolve returns it instead of the gated name.
    /// </summary>
    [ThreadStatic] private static string selected;
    /// <summary>
    /// Choices caches Pick's answer per LootDrop within one roll, so repeated lookups for the same
    /// drop agree.
    /// </summary>
    public sealed class RollContext { public string Source; public BountyScope Bounty; public readonly Dictionary<LootDrop, string> Choices = new(); }
    public sealed class BountyScope { public string Source; public Heightmap.Biome Biome; }
    /// <summary>
    /// Bounty scope of the death or corpse whose loot is being spawned; each new RollContext copies
    /// it.
    /// </summary>
    [ThreadStatic] private static BountyScope bounty;
    /// <summary>
    /// ZDO key under which a corpse keeps its creature's bounty ID, so loot spawned later from the
    /// corpse is still treated as bounty loot.
    /// </summary>
    private const string RagdollBountyId = "local-lucky-bounty-id";
    private static Plugin instance;

    private ConfigEntry<bool> enabledSetting, logFinds;
    private ConfigEntry<float> chance, bountyChance, vendorChance;
    private Dictionary<string, StockEntry> stock;
    private string stockPath;
    private MerchantPanel panel;
    private AudioSource chimeSource;
    private AudioClip chime;
    private bool stockFailed;
    private List<string> visibleLucky = new();
    private Dictionary<string, BountyRewardEntry> bountyRewards;
    private string bountyRewardPath;
    private string bountyRewardScope;
    private bool bountyRewardsFailed;
    private Harmony harmony;

    /// <summary>
    /// True only for a host that is also playing (server, not dedicated, with a local player),
    /// after the patches applied and while the setting is on. Every patch falls back to unmodified
    /// behaviour otherwise.
    /// </summary>
    private static bool Active => instance != null && instance.ready && instance.enabledSetting.Value &&
                                  Player.m_localPlayer != null && ZNet.instance != null && ZNet.instance.IsServer() &&
                                  !ZNet.instance.IsDedicated() && ZoneSystem.instance != null;

    private void Awake()
    {
        instance = this;
        enabledSetting = Config.Bind("General", "Enabled", true,
            "Use native-creature equipment tiers capped by the first undefeated boss. Local host only.");
        chance = Config.Bind("Creatures", "Lucky Gear Chance Percent", 1f,
            new ConfigDescription(
                "Per equipment roll chance to bypass the boss cap up to this creature's own native region; never above it.",
                new AcceptableValueRange<float>(0f, 100f)));
        bountyChance = Config.Bind("Bounties", "Lucky Gear Chance Percent", 5f,
            new ConfigDescription(
                "Per accepted main bounty equipment roll chance for the next region. Does not affect triple-coin bounties.",
                new AcceptableValueRange<float>(0f, 100f)));
        vendorChance = Config.Bind("Vendor", "Lucky Gear Chance Percent", 5f,
            new ConfigDescription(
                "Per newly generated equipment gamble offer chance for the same category exactly one tier above boss progression. No candidate means the original item.",
                new AcceptableValueRange<float>(0f, 100f)));
        logFinds = Config.Bind("General", "Log Lucky Finds", true,
            "Log regional equipment decisions and lucky upgrades for verification.");
        harmony = new Harmony(Guid);
        try
        {
            // Checked before patching because Pick depends on this field; throwing here lands in
            // the catch, which leaves ready false.
            if (Decisions == null) throw new MissingFieldException("CreatureSorterRunner.LastDecisions");
            harmony.PatchAll(typeof(Plugin).Assembly);
            ready = true;
            Logger.LogInfo("Luck Finds " + Bootstrap.Version + " loaded. Lucky gear chances: creatures=" + chance.Value + "%, bounties=" +
                           bountyChance.Value + "%, vendor=" + vendorChance.Value + "%. Lucky bounty coins: 20% chance for 3x coins.");
        }
        catch (Exception e)
        {
            // A failed patch, including the transpiler count check or a TargetMethod that matches
            // no single method, reaches this block, and UnpatchSelf removes everything already
            // applied under this id.
            ready = false;
            harmony.UnpatchSelf();
            Logger.LogError("Regional loot inactive: " + e);
        }
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        if (chimeSource) Destroy(chimeSource);
        if (chime) Destroy(chime);
    }

    private static void Warn(string text)
    {
        // Each distinct message is logged once; later warnings with the same text are dropped.
        if (instance.warnings.Add(text)) instance.Logger.LogWarning(text);
    }

    /// <summary>
    /// Biome order used as tier indices: index 0 is the first gated biome, and None and Ocean are
    /// removed.
    /// </summary>
    private static List<Heightmap.Biome> Progression() =>
        GatedItemTypeHelper.BiomesInOrder.Where(b => b != Heightmap.Biome.None && b != Heightmap.Biome.Ocean).ToList();

    /// <summary>
    /// A biome counts as defeated when it has at least one boss key and all its keys are set
    /// globally; biomes without keys count as not defeated. Policy.Ceiling turns these flags into
    /// the cap index that Tier results are compared against.
    /// </summary>
    private static int Ceiling(List<Heightmap.Biome> order) =>
        Policy.Ceiling(order.Select(b =>
            GatedItemTypeHelper.BiomesToBossKeys.TryGetValue(b, out var keys) && keys.Count > 0 &&
            keys.All(k => ZoneSystem.instance.GetGlobalKey(k))).ToArray());

    /// <summary>
    /// Returns the highest progression index among the item's required bosses. It returns -1 if
    /// there are no bosses or if any boss is not a key of a listed biome. "none" counts as index 0
    /// unless some biome lists it. Example: bosses keyed to the biomes at indices 1 and 3 give 3.
    /// </summary>
    private static int Tier(GatedItemDetails d, List<Heightmap.Biome> order)
    {
        if (d?.RequiredBosses == null || d.RequiredBosses.Count == 0) return -1;
        var max = -1;
        foreach (var boss in d.RequiredBosses)
        {
            var index = boss == "none" ? 0 : -1;
            for (var i = 0; i < order.Count; i++)
                if (GatedItemTypeHelper.BiomesToBossKeys.TryGetValue(order[i], out var keys) && keys.Contains(boss)) index = i;
            if (index < 0) return -1;
            max = Math.Max(max, index);
        }

        return max;
    }

    /// <summary>
    /// Equipment means Epic Loot can enchant the item and its type name is one of the listed
    /// weapon, armour, shield or tool types; the rules here leave all other items alone.
    /// </summary>
    private static bool Equipment(ItemDrop.ItemData item) => item != null && EpicLoot.EpicLoot.CanBeMagicItem(item) &&
                                                          item.m_shared.m_itemType.ToString() is
                                                              "OneHandedWeapon" or "TwoHandedWeapon"
                                                              or "TwoHandedWeaponLeft" or "Bow" or "Shield" or "Helmet"
                                                              or "Chest" or "Legs" or "Tool" or "Shoulder";

    /// <summary>
    /// Returns the item name to spawn in place of the drop's own, or null to keep Epic Loot's
    /// boss-gated roll. The native biome comes from the active bounty when the roll's source is the
    /// bounty target, and otherwise from the creature decision with the same name. Policy maps the
    /// native index, the cap and the luck roll to a target tier. The item is then drawn from the
    /// narrowest non-empty pool at that tier.
    /// </summary>
    private static string Pick(LootDrop drop)
    {
        if (!Active || context == null || LootRoller.AnyItemSpawnCheatsActive() || drop == null) return null;
        // Only answers reached at the end of the try block or after an exception are cached. Early
        // returns for an unknown native biome, non-equipment or an empty pool are recomputed on
        // the next call.
        if (context.Choices.TryGetValue(drop, out var cached)) return cached;
        string result = null;
        try
        {
            var order = Progression();
            var decisions = Decisions.GetValue(null) as List<CreatureDecision>;
            // Spawned objects carry a "(Clone)" suffix, which is stripped so names match decisions
            // and bounty scopes.
            var name = (context.Source ?? "").Replace("(Clone)", "").Trim();
            var decision = decisions?.FirstOrDefault(d => d.Name == name);
            var bountyScoped = context.Bounty != null && context.Bounty.Source == name;
            // For bounty drops the bounty's biome replaces the creature's own. A biome name that
            // matches nothing gives -1, which keeps the base roll.
            var native = bountyScoped ? order.IndexOf(context.Bounty.Biome) :
                decision == null ? -1 : order.FindIndex(b => string.Equals(b.ToString(), decision.Biome, StringComparison.OrdinalIgnoreCase));
            if (native < 0) return null;
            var db = ObjectDB.instance;
            var source = db?.GetItemPrefab(drop.Item)?.GetComponent<ItemDrop>();
            if (!Equipment(source?.m_itemData)) return null;
            var cap = Ceiling(order);
            // Creature rolls can only win when the native region lies above the boss cap, and
            // bounty rolls only when a later region exists. Otherwise wins is false and, through
            // short-circuiting, no random number is drawn.
            var wins = (bountyScoped ? native < order.Count - 1 : native > cap) &&
                       Policy.Wins(random.NextDouble(), bountyScoped ? instance.bountyChance.Value : instance.chance.Value);
            var target = bountyScoped ? Policy.BountyTarget(native, order.Count, wins) : Policy.Target(native, cap, wins);
            GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(drop.Item, out var original);
            var exactType = new List<string>();
            var sameSlot = new List<string>();
            var sameTier = new List<string>();
            // Only items with an enabled recipe that is not upgrade-only are eligible, so
            // replacements are always craftable gear.
            var craftable = new HashSet<string>(db.m_recipes.Where(r => r != null && r.m_enabled && !r.m_noCraftOnlyUpgrade && r.m_item != null).Select(r => r.m_item.gameObject.name));
            foreach (var pair in GatedItemTypeHelper.AllItemsWithDetails)
            {
                // Items gated by "none", items at another tier, denied items and uncraftable items
                // are skipped before the type checks.
                if (pair.Value?.RequiredBosses == null || pair.Value.RequiredBosses.Contains("none") ||
                    Tier(pair.Value, order) != target || LootDenyList.IsDenied(pair.Key) || !craftable.Contains(pair.Key)) continue;
                var prefab = db.GetItemPrefab(pair.Key)?.GetComponent<ItemDrop>();
                if (!Equipment(prefab?.m_itemData)) continue;
                sameTier.Add(pair.Key);
                if (prefab.m_itemData.m_shared.m_itemType == source.m_itemData.m_shared.m_itemType) sameSlot.Add(pair.Key);
                if (original != null && pair.Value.Type == original.Type) exactType.Add(pair.Key);
            }

            // Pool fallback order: same gated type as the original, then same item type, then any
            // equipment at the target tier.
            if (exactType.Count == 0) exactType = sameSlot.Count > 0 ? sameSlot : sameTier;
            if (exactType.Count == 0)
            {
                Warn("No equipment pool for " + order[target] + "; retaining boss-gated base roll.");
                return null;
            }

            // The ordinal sort fixes the order regardless of dictionary enumeration before a
            // random index is drawn.
            exactType.Sort(StringComparer.Ordinal);
            // If the original item is already in the pool at the target tier, it is kept rather
            // than rerolled.
            result = exactType.Contains(drop.Item)
                ? drop.Item
                : exactType[random.Next(exactType.Count)];
            if (instance.logFinds.Value)
                instance.Logger.LogInfo((bountyScoped ? wins ? "Lucky bounty" : "Bounty drop" : wins ? "Lucky Find" : "Regional drop") + ": " + name + " native=" + order[native] +
                                        " bossCap=" + order[cap] + " target=" + order[target] + " " +
                                        drop.Item + " -> " + result);
        }
        catch (Exception e)
        {
            Warn("Regional selection failed; retaining boss-gated roll: " + e.Message);
        }

        context.Choices[drop] = result;
        return result;
    }

    /// <summary>
    /// Takes the place of both gating calls inside SpawnNormalItem (see NormalPatch). With no
    /// selection it returns what the replaced call would.
    /// </summary>
    internal static string Resolve(string input, GatedItemTypeMode mode) =>
        selected ?? GatedItemTypeHelper.GetGatedItemNameFromItemOrType(input, mode);

    /// <summary>
    /// Builds a bounty scope from a creature's or corpse's ZDO, or returns null when inactive, when
    /// no ID is stored, or when Policy rejects it. Corpses read the copied ID under RagdollBountyId
    /// and pass false for the IsAdd flag. The third argument is true only when the local player's
    /// save data holds the bounty as in progress or complete.
    /// </summary>
    private static BountyScope ReadBounty(ZDO zdo, string source, bool ragdoll = false)
    {
        if (!Active || zdo == null) return null;
        try
        {
            var id = zdo.GetString(ragdoll ? RagdollBountyId : "BountyID", "");
            if (string.IsNullOrEmpty(id)) return null;
            var info = Player.m_localPlayer.GetAdventureSaveData().GetBountyInfoByID(id);
            if (!Policy.AcceptedBounty(true, !ragdoll && zdo.GetBool("IsAdd", false),
                    info != null && (info.State == BountyState.InProgress || info.State == BountyState.Complete))) return null;
            return new BountyScope { Source = source.Replace("(Clone)", "").Trim(), Biome = info.Biome };
        }
        catch (Exception e)
        {
            Warn("Bounty classification unavailable; ordinary rules used: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Loads the vendor history for the current world and player. A repeated call for the same path
    /// returns the cached result without rereading, so after a read failure the stock stays
    /// disabled until the world or player changes. A null map or any null entry counts as a failed
    /// read.
    /// </summary>
    private bool LoadStock()
    {
        var key = Player.m_localPlayer.GetAdventureSaveData().WorldID + "-" + Player.m_localPlayer.GetPlayerID();
        var path = Path.Combine(Paths.ConfigPath, "LuckyFindsStock", key + ".json");
        if (path == stockPath) return !stockFailed;
        stockPath = path;
        visibleLucky.Clear();
        stockFailed = false;
        try
        {
            stock = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, StockEntry>>(File.ReadAllText(path)) : new Dictionary<string, StockEntry>();
            if (stock == null || stock.Values.Any(x => x == null)) throw new InvalidDataException("Invalid stock history");
            return true;
        }
        catch (Exception e)
        {
            stockFailed = true;
            Warn("Lucky vendor stock disabled for this session: cannot read saved history: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes to a .tmp file first and then replaces or moves it onto the real path, so an
    /// interrupted write leaves the previous history intact.
    /// </summary>
    private bool SaveStock()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stockPath));
            var temp = stockPath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(stock, Formatting.Indented));
            if (File.Exists(stockPath)) File.Replace(temp, stockPath, null);
            else File.Move(temp, stockPath);
            return true;
        }
        catch (Exception e)
        {
            Warn("Could not save vendor luck history; no new announcement: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Tags each replacement offer with the ID of the offer it replaced and its stock key. The weak
    /// table lets entries go once the offer object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<SecretStashItemInfo, OfferTag> Tags = new();
    private sealed class OfferTag { public string OriginalID, Key; }

    /// <summary>
    /// Returns an upgraded item name for one gamble offer, or null. The win roll and the item
    /// choice both sample from the key, with "|roll" or "|item" appended, instead of the shared
    /// Random. Candidates pass Policy.VendorCandidate against the target tier and the original's
    /// type, then are sorted ordinally before indexing. Example: with 4 candidates and a sample of
    /// 0.6, (int)(2.4) picks index 2.
    /// </summary>
    private static string UpgradeFor(SecretStashItemInfo offer, List<Heightmap.Biome> order, int cap, string key)
    {
        var target = Policy.VendorTarget(cap, order.Count);
        if (target < 0 || !offer.IsGamble || !Equipment(offer.Item) || !GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(offer.ItemID, out var original) ||
            !Policy.Wins(StockRules.Sample(key + "|roll"), instance.vendorChance.Value)) return null;
        var db = ObjectDB.instance;
        var craftable = new HashSet<string>(db.m_recipes.Where(r => r != null && r.m_enabled && !r.m_noCraftOnlyUpgrade && r.m_item != null).Select(r => r.m_item.gameObject.name));
        var candidates = GatedItemTypeHelper.AllItemsWithDetails
            .Where(e => Policy.VendorCandidate(target, Tier(e.Value, order), original.Type, e.Value.Type, craftable.Contains(e.Key) && !LootDenyList.IsDenied(e.Key)) && Equipment(db.GetItemPrefab(e.Key)?.GetComponent<ItemDrop>()?.m_itemData))
            .Select(e => e.Key).OrderBy(x => x, StringComparer.Ordinal).ToList();
        return candidates.Count == 0 ? null : candidates[(int)(StockRules.Sample(key + "|item") * candidates.Count)];
    }

    /// <summary>
    /// Rewrites eligible gamble offers in place. Each offer's key is the current gamble interval
    /// plus its gamble ID, and DecideOnce, handed UpgradeFor as a delegate, reports whether the
    /// history changed. New decisions are saved before anything is shown; if saving fails, stock is
    /// disabled and no offer is replaced. Replacements get fresh item data at quality 1, a stack of
    /// one, full durability and the current world level, and keep the original cost and rarity.
    /// </summary>
    private static void ApplyLuckyStock(List<SecretStashItemInfo> offers, List<Heightmap.Biome> order, int cap)
    {
        // Cleared first so that Update only sees keys from the offers in this listing.
        instance.visibleLucky.Clear();
        if (!instance.LoadStock()) return;
        try
        {
            var interval = AdventureDataManager.Gamble.GetCurrentInterval();
            var offerKeys = new Dictionary<SecretStashItemInfo, string>();
            var changed = false;
            foreach (var offer in offers)
            {
                if (!offer.IsGamble || !Equipment(offer.Item)) continue;
                // GetGambleID is patched to return the replaced offer's ID for tagged offers, so
                // an offer that was already swapped keeps the same key.
                var id = GambleAdventureFeature.GetGambleID(offer);
                var key = interval + "|" + id;
                offerKeys[offer] = key;
                changed |= StockRules.DecideOnce(instance.stock, key,
                    () => UpgradeFor(offer, order, cap, instance.stockPath + "|" + key));
            }
            if (changed && !instance.SaveStock()) { instance.stockFailed = true; return; }
            for (var index = 0; index < offers.Count; index++)
            {
                var offer = offers[index];
                if (!offerKeys.TryGetValue(offer, out var key)) continue;
                var upgrade = instance.stock[key].Upgrade;
                if (string.IsNullOrEmpty(upgrade)) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(upgrade);
                // The saved name is checked again at display time. A removed prefab, a newly
                // denied item or a non-equipment prefab leaves the original offer in place.
                if (!prefab || LootDenyList.IsDenied(upgrade)) continue;
                var item = prefab.GetComponent<ItemDrop>();
                if (!item || !Equipment(item.m_itemData)) continue;
                var data = item.m_itemData.Clone();
                data.m_dropPrefab = prefab; data.m_worldLevel = Game.m_worldLevel; data.m_stack = 1; data.m_quality = 1;
                data.m_durability = data.GetMaxDurability();
                var replacement = new SecretStashItemInfo(upgrade, data, offer.Cost.Clone(), true) { GuaranteedRarity = offer.GuaranteedRarity, Rarity = offer.Rarity };
                Tags.Add(replacement, new OfferTag { OriginalID = GambleAdventureFeature.GetGambleID(offer), Key = key });
                offers[index] = replacement; instance.visibleLucky.Add(key);
            }
        }
        catch (Exception e) { Warn("Lucky stock unavailable; remaining offers unchanged: " + e.Message); }
    }

    [HarmonyPatch(typeof(MerchantPanel), "OnEnable")]
    private static class VendorOpenPatch
    {
        /// <summary>
        /// Remembers the last merchant panel opened; Update only announces lucky offers while that
        /// panel is visible.
        /// </summary>
        private static void Postfix(MerchantPanel __instance) => instance.panel = __instance;
    }

    /// <summary>
    /// Announces newly visible lucky offers at most once each. Entries are marked Announced and
    /// saved before the chime plays. If saving fails the marks are rolled back, so a later frame
    /// tries again.
    /// </summary>
    private void Update()
    {
        if (!Active || panel == null || !panel.isActiveAndEnabled || visibleLucky.Count == 0 || stockFailed || stock == null) return;
        try
        {
            // Distinct stops a key from being marked or counted twice when several offers share
            // it.
            var first = visibleLucky.Distinct().Where(k => stock.TryGetValue(k, out var entry) && StockRules.NeedsAnnouncement(entry)).ToList();
            if (first.Count == 0) return;
            EnsureChime();
            foreach (var key in first) stock[key].Announced = true;
            if (!SaveStock())
            {
                foreach (var key in first) stock[key].Announced = false;
                return;
            }

            chimeSource.PlayOneShot(chime, .65f);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Lucky Find! The vendor has special equipment.");
            if (logFinds.Value) Logger.LogInfo("Vendor discovery chime: " + first.Count + " new lucky offer(s); announcement saved.");
        }
        catch (Exception e) { Warn("Vendor discovery sound unavailable: " + e.Message); }
    }

    /// <summary>
    /// Builds the chime once and keeps it. It is four sine notes, each starting 0.18 s after the
    /// previous one and lasting up to 0.6 s (26460 samples at 44100 Hz), with a 12 ms attack,
    /// exponential decay and a 60 ms fade-out. The last note starts at sample 23814 and ends before
    /// 50274, inside the 57330-sample buffer.
    /// </summary>
    private void EnsureChime()
    {
        if (chimeSource != null && chime != null) return;
        var samples = new float[57330];
        var notes = new[] { 659.255, 830.609, 987.767, 1318.51 };
        for (var note = 0; note < notes.Length; note++)
            for (var i = 0; i < 26460; i++)
            {
                var index = (int)(note * .18 * 44100) + i; if (index >= samples.Length) break;
                var t = i / 44100.0;
                var envelope = Math.Min(1, t / .012) * Math.Exp(-7 * t) * Math.Min(1, (.6 - t) / .06);
                // Overlapping notes are summed; at 0.18 amplitude each, all four together peak at
                // most at 0.72.
                samples[index] += (float)(.18 * Math.Sin(2 * Math.PI * notes[note] * t) * envelope);
            }

        chime = AudioClip.Create("Lucky vendor discovery", samples.Length, 1, 44100, false);
        chime.SetData(samples, 0);
        chimeSource = gameObject.AddComponent<AudioSource>();
        chimeSource.playOnAwake = false;
        // A spatialBlend of 0 makes the source play in 2D, so its volume does not depend on the
        // listener's position.
        chimeSource.spatialBlend = 0;
    }

    /// <summary>
    /// Follows the same pattern as LoadStock for bounty coin history. It caches per
    /// world-and-player scope built with the invariant culture, and any entry that
    /// BountyRules.Valid rejects disables the feature until the scope changes.
    /// </summary>
    private bool LoadBountyRewards()
    {
        var scope = Player.m_localPlayer.GetAdventureSaveData().WorldID.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" +
                    Player.m_localPlayer.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (scope == bountyRewardScope) return !bountyRewardsFailed;
        bountyRewardScope = scope;
        bountyRewardPath = Path.Combine(Paths.ConfigPath, "LuckyFindsBounties", scope + ".json");
        bountyRewardsFailed = false;
        try
        {
            bountyRewards = File.Exists(bountyRewardPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, BountyRewardEntry>>(File.ReadAllText(bountyRewardPath))
                : new Dictionary<string, BountyRewardEntry>();
            if (bountyRewards == null || bountyRewards.Values.Any(e => !BountyRules.Valid(e))) throw new InvalidDataException("Invalid bounty history");
            return true;
        }
        catch (Exception e)
        {
            bountyRewardsFailed = true;
            Warn("Lucky bounty coins disabled: cannot read saved history: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes atomically like SaveStock; unlike it, a failure here also disables lucky bounty coins
    /// for the rest of the scope.
    /// </summary>
    private bool SaveBountyRewards()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(bountyRewardPath));
            var temp = bountyRewardPath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(bountyRewards, Formatting.Indented));
            if (File.Exists(bountyRewardPath)) File.Replace(temp, bountyRewardPath, null);
            else File.Move(temp, bountyRewardPath);
            return true;
        }
        catch (Exception e)
        {
            bountyRewardsFailed = true;
            Warn("Lucky bounty coins disabled: cannot save history: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Applies saved coin decisions to the local player's available bounties. Each ID's decision
    /// receives the base coins and a sample keyed by scope and ID, so the same bounty gets the same
    /// outcome across listings. Coins change only after any new decision has been saved.
    /// </summary>
    private void ApplyBountyRewards(List<BountyInfo> offers)
    {
        if (!LoadBountyRewards()) return;
        var local = offers.Where(b => b != null && b.State == BountyState.Available && b.PlayerID == Player.m_localPlayer.GetPlayerID()).ToList();
        var changed = false;
        foreach (var offer in local)
        {
            var id = offer.ID;
            changed |= BountyRules.DecideOnce(bountyRewards, id, offer.RewardCoins,
                StockRules.Sample("lucky-bounty-v1|" + bountyRewardScope + "|" + id));
        }
        if (changed && !SaveBountyRewards()) return;
        foreach (var offer in local) offer.RewardCoins = bountyRewards[offer.ID].Coins;
    }

    [HarmonyPatch(typeof(GambleAdventureFeature), nameof(GambleAdventureFeature.GetGambleItems))]
    private static class VendorPatch
    {
        /// <summary>
        /// Removes gamble equipment that has no gating details, no resolvable tier, or a tier above
        /// the boss cap, then applies lucky stock to the offers that remain.
        /// </summary>
        private static void Postfix(List<SecretStashItemInfo> __result)
        {
            if (!Active || __result == null) return;
            var order = Progression();
            var cap = Ceiling(order);
            __result.RemoveAll(x => Equipment(x.Item) &&
                                    (!GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(x.ItemID, out var d) ||
                                     Tier(d, order) < 0 || Tier(d, order) > cap));
            ApplyLuckyStock(__result, order, cap);
        }
    }

    [HarmonyPatch(typeof(GambleAdventureFeature), nameof(GambleAdventureFeature.GetGambleID))]
    private static class OfferIdPatch
    {
        private static void Postfix(SecretStashItemInfo itemInfo, ref string __result)
        {
            // For tagged replacements, reports the replaced offer's ID, so code keyed by gamble ID
            // treats the replacement as the original offer.
            if (itemInfo != null && Tags.TryGetValue(itemInfo, out var tag)) __result = tag.OriginalID;
        }
    }

    [HarmonyPatch]
    private static class LuckyBountyOffersPatch
    {
        /// <summary>
        /// Picks the GetAvailableBounties overload whose first parameter is an int. Single throws
        /// if there is none or more than one, which makes Awake disable the mod.
        /// </summary>
        private static MethodBase TargetMethod() => typeof(BountiesAdventureFeature).GetMethods()
            .Single(m => m.Name == "GetAvailableBounties" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(int));
        private static void Postfix(List<BountyInfo> __result)
        {
            if (!Active || __result == null) return;
            try { instance.ApplyBountyRewards(__result); }
            catch (Exception e) { Warn("Lucky bounty offers unavailable: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(BountyListElement), nameof(BountyListElement.SetItem))]
    private static class LuckyBountyLabelPatch
    {
        private static void Postfix(BountyListElement __instance, BountyInfo info)
        {
            if (!Active || info == null) return;
            try
            {
                // Labels only bounties saved as lucky whose shown coins still equal the saved
                // amount, so an offer whose coins were not applied gets no label.
                if (!instance.LoadBountyRewards() || !instance.bountyRewards.TryGetValue(info.ID, out var entry) || !entry.Lucky || info.RewardCoins != entry.Coins) return;
                if (__instance.NameText)
                {
                    __instance.NameText.text = "Lucky Bounty: " + __instance.NameText.text;
                    __instance.NameText.color = new Color(1f, .78f, .15f);
                }
                if (__instance.Tooltip)
                {
                    __instance.Tooltip.m_topic = "Lucky Bounty: " + __instance.Tooltip.m_topic;
                    __instance.Tooltip.m_text += "\n\nLucky Bounty: 3x coins. All other rewards unchanged.";
                }
            }
            catch (Exception e) { Warn("Lucky bounty label unavailable: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(EpicLoot.EpicLoot), nameof(EpicLoot.EpicLoot.GetGatedItemTypeMode))]
    private static class BossMode
    {
        private static void Postfix(ref GatedItemTypeMode __result)
        {
            // While active, Epic Loot's gating mode is forced to BossKillUnlocksNextBiomeItems,
            // whatever its own setting.
            if (Active) __result = GatedItemTypeMode.BossKillUnlocksNextBiomeItems;
        }
    }

    [HarmonyPatch]
    private static class ContextPatch
    {
        /// <summary>
        /// Targets the private static RollLootTableInternal overload whose first parameter is a
        /// LootTable.
        /// </summary>
        private static MethodBase TargetMethod() => typeof(LootRoller).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == "RollLootTableInternal" && m.GetParameters()[0].ParameterType == typeof(LootTable));

        /// <summary>
        /// Saves the outer context and opens a new one that carries the roll's object name and the
        /// bounty scope set by the death or corpse patches.
        /// </summary>
        private static void Prefix(string objectName, out RollContext __state)
        {
            __state = context;
            context = new RollContext { Source = objectName, Bounty = bounty };
        }

        /// <summary>
        /// The finalizer restores the outer context even when the roll throws, so nested rolls
        /// unwind correctly.
        /// </summary>
        private static void Finalizer(RollContext __state) => context = __state;
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class BountyDeathPatch
    {
        /// <summary>
        /// Scopes bounty detection to OnDeath so that drops rolled during the death see it; the
        /// finalizer restores the outer value.
        /// </summary>
        private static void Prefix(Character __instance, out BountyScope __state)
        {
            __state = bounty;
            bounty = ReadBounty(__instance.GetComponent<ZNetView>()?.GetZDO(), __instance.gameObject.name);
        }
        private static void Finalizer(BountyScope __state) => bounty = __state;
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    private static class BountyCorpsePatch
    {
        /// <summary>
        /// When the owner of a new corpse finds that its creature was an accepted bounty, the
        /// creature's BountyID is copied to the corpse ZDO so SpawnLoot can find it later.
        /// </summary>
        private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            try
            {
                var source = characterDrop ? characterDrop.GetComponent<ZNetView>()?.GetZDO() : null;
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (characterDrop && zdo != null && zdo.IsOwner() &&
                    ReadBounty(source, characterDrop.gameObject.name) != null)
                    zdo.Set(RagdollBountyId, source.GetString("BountyID", ""));
            }
            catch (Exception e) { Warn("Could not retain bounty corpse context: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
    private static class BountyCorpseLootPatch
    {
        private static void Prefix(Ragdoll __instance, out BountyScope __state)
        {
            __state = bounty;
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // The source name comes from the corpse's characterName value, and Pick treats the
            // roll as a bounty roll only when this name matches the roll's object name.
            bounty = ReadBounty(zdo, zdo?.GetString("characterName", "") ?? "", true);
        }
        private static void Finalizer(BountyScope __state) => bounty = __state;
    }

    [HarmonyPatch]
    private static class NormalPatch
    {
        private static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(LootRoller), "SpawnNormalItem");

        /// <summary>
        /// Chooses the item before SpawnNormalItem runs, and the transpiled body reads the choice
        /// through Resolve.
        /// </summary>
        private static void Prefix(LootDrop lootDrop, out string __state)
        {
            __state = selected;
            selected = Pick(lootDrop);
        }

        private static void Finalizer(string __state) => selected = __state;

        /// <summary>
        /// Redirects both calls to GetGatedItemNameFromItemOrType to Resolve. Any other count
        /// throws, which fails PatchAll so Awake disables the mod rather than redirecting only part
        /// of the method.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetGatedItemNameFromItemOrType),
                new[] { typeof(string), typeof(GatedItemTypeMode) });
            var replacement = AccessTools.Method(typeof(Plugin), nameof(Resolve));
            var list = instructions.ToList();
            var count = list.Count(i => i.Calls(original));
            if (count != 2) throw new InvalidOperationException("Expected two normal gating calls, found " + count);
            foreach (var instruction in list)
                if (instruction.Calls(original)) instruction.operand = replacement;
            return list;
        }
    }

    [HarmonyPatch]
    private static class UnidentifiedPatch
    {
        private static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(LootRoller), "TrySpawnUnidentified");

        private static void Prefix(LootDrop lootDrop, out string __state)
        {
            // The chosen name is written into the shared drop for this call only. The finalizer
            // restores the original name even on failure, so the LootDrop is unchanged afterwards.
            __state = lootDrop.Item;
            var selectedItem = Pick(lootDrop);
            if (selectedItem != null) lootDrop.Item = selectedItem;
        }

        private static void Finalizer(LootDrop lootDrop, string __state) => lootDrop.Item = __state;
    }
}
