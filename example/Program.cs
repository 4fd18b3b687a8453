/*
 * The host's part: each session is a new world with its own settings file. Epic Loot and then the
 * add-on are loaded through the loader, a short session is played and what the game shows is printed.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

Session("Default settings", "");
Session("Creature lucky chance 100%", "[Creatures]\nLucky Gear Chance Percent = 100\n");
Session("Add-on disabled", "[General]\nEnabled = false\n");

static void Session(string title, string settings)
{
    Console.WriteLine("\n=== " + title + " ===");
    if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "local.epicloot.luckyfinds.cfg"), settings);
    World.Build();
    Chainloader.Start(typeof(EpicLoot.EpicLoot), typeof(LocalEpicLootLuckyFinds.Bootstrap));
    Kill(World.Spawn("Draugr"));
    UnityEngine.Object.Destroy(Chainloader.ManagerObject);
}

static void Kill(Character creature)
{
    var name = creature.name;
    creature.OnDeath();
    Console.WriteLine(name + " dropped: " + string.Join(", ", World.PickUp()));
}
