/*
 * The host's part: each session is a new world with its own settings file. Epic Loot and then the
 * add-on are loaded through the loader, a short session is played and what the game shows is printed.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot.Adventure;

// Plays three sessions that differ only in the add-on's settings text: empty, every Lucky Gear
// Chance Percent at 100, and Enabled set to false. Each session rebuilds the world and loads both
// plug-ins. It then prints the drops of a plain Draugr and of the accepted Draugr bounty's target,
// minion and ragdoll corpse, and the vendor's offers when it is opened, reopened, and opened one
// interval later.
Session("Default settings", "");
Session("Lucky chances 100%", "[Creatures]\nLucky Gear Chance Percent = 100\n[Bounties]\nLucky Gear Chance Percent = 100\n[Vendor]\nLucky Gear Chance Percent = 100\n");
Session("Add-on disabled", "[General]\nEnabled = false\n");

static void Session(string title, string settings)
{
    Console.WriteLine("\n=== " + title + " ===");
    // Clearing the folder keeps one session's settings out of the next. With an empty string the
    // file has no keys, so every entry keeps its default.
    if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "local.epicloot.luckyfinds.cfg"), settings);
    var player = World.Build();
    Chainloader.Start(typeof(EpicLoot.EpicLoot), typeof(LocalEpicLootLuckyFinds.Bootstrap));
    Kill("Creature", World.Spawn("Draugr"));

    var bounties = AdventureDataManager.Bounties;
    // At world time 100 the interval is 0, and Draugr is the first target, so this is bounty
    // 0-0-Draugr. Find gives null if no Draugr is offered.
    var bounty = bounties.GetAvailableBounties(bounties.GetCurrentInterval(), true, null).Find(b => b.Target == "Draugr");
    bounty.State = BountyState.InProgress;
    // Once the bounty is in the save data, GetAvailableBounties leaves it out, because the vendor
    // calls it with removeAcceptedBounties true.
    player.GetAdventureSaveData().Bounties.Add(bounty);
    Console.WriteLine("Accepted bounty " + bounty.ID + ": " + bounty.Target + " in the " + bounty.Biome);
    Kill("Bounty target", World.Spawn("Draugr", bountyId: bounty.ID));
    Kill("Bounty minion", World.Spawn("Draugr", bountyId: bounty.ID, isAdd: true));
    World.Spawn("Draugr", true, bounty.ID).OnDeath();
    Console.WriteLine("Bounty target left a corpse; next frame:");
    World.Frame();
    Console.WriteLine("Corpse dropped: " + string.Join(", ", World.PickUp()));

    var vendor = World.OpenVendor();
    ShowOffers("Vendor opened", vendor);
    for (var frame = 0; frame < 3; frame++) World.Frame();
    vendor.enabled = false;
    vendor.enabled = true;
    ShowOffers("Vendor reopened", vendor);
    World.Frame();
    vendor.enabled = false;
    // Adding IntervalSeconds moves the world from 100 seconds (interval 0) to 1900 seconds
    // (interval 1). New bounty IDs then start with 1- and no longer match the accepted one.
    ZNet.instance.m_netTime += EpicLoot.Adventure.Feature.AdventureFeature.IntervalSeconds;
    vendor.enabled = true;
    ShowOffers("Vendor opened in the next interval", vendor);
    World.Frame();
    // Destroying the manager runs Epic Loot's OnDestroy, which removes its patches before the next
    // session patches again.
    UnityEngine.Object.Destroy(Chainloader.ManagerObject);
}

static void ShowOffers(string what, MerchantPanel vendor)
{
    Console.WriteLine(what + ", offers: " + string.Join("; ", vendor.GambleOffers.ConvertAll(World.Describe)));
    foreach (var bounty in vendor.BountyList)
        Console.WriteLine("  " + bounty.NameText.text + " " + bounty.NameText.color + " | tooltip: " + bounty.Tooltip.m_topic + ": " + bounty.Tooltip.m_text.Replace("\n", " "));
}

static void Kill(string what, Character creature)
{
    var name = creature.name;
    creature.OnDeath();
    Console.WriteLine(what + " " + name + " dropped: " + string.Join(", ", World.PickUp()));
}
