/*
 * Stand-in for the game's own types (Valheim) that the add-on and the loot mod touch: regions,
 * items and their database, the network world and its saved values, creatures, corpses and the
 * player's HUD. Not the game: only what their callers need, working on data the host sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet, Chest, Legs, Shoulder, Tool, Utility, Trophy }

        public sealed class SharedData { public ItemType m_itemType; public float m_maxDurability; }

        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public bool m_noCraftOnlyUpgrade;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public static class Game
{
    public static int m_worldLevel;
}

/// <summary>The local host's network session: a server that also has a player, and the world's time.</summary>
public class ZNet
{
    public static ZNet instance;
    public bool m_isServer = true, m_isDedicated;
    public long m_worldUID;
    public double m_netTime;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
}

/// <summary>World-wide keys; a defeated boss sets its key.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> globalKeys = new();
    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
}

public class ZDO
{
    private readonly Dictionary<string, object> values = new();
    /// <summary>The local host owns what it creates.</summary>
    public bool m_ownedLocally = true;
    public bool IsOwner() => m_ownedLocally;
    public string GetString(string name, string defaultValue = "") => values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public void Set(string name, string value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO zdo = new();
    public ZDO GetZDO() => zdo;
}

public class Character : MonoBehaviour
{
    /// <summary>When set, death leaves a corpse that drops the loot later.</summary>
    public bool m_ragdoll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (m_ragdoll)
        {
            var corpse = new GameObject(gameObject.name + " corpse");
            corpse.AddComponent<ZNetView>();
            corpse.AddComponent<Ragdoll>().Setup(default, drop);
        }
        else if (drop) drop.OnDeath();
        Destroy(gameObject);
    }
}

/// <summary>The game's own drops are not modelled; loot mods hook OnDeath.</summary>
public class CharacterDrop : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { }
}

public class Ragdoll : MonoBehaviour
{
    private bool lootPending;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        if (!characterDrop) return;
        GetComponent<ZNetView>().GetZDO().Set("characterName", characterDrop.gameObject.name);
        lootPending = true;
    }

    private void Update()
    {
        if (!lootPending) return;
        lootPending = false;
        SpawnLoot();
        Destroy(gameObject);
    }

    /// <summary>The corpse's loot; loot mods hook it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLoot() { }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[HUD " + type + "] " + msg);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
}
