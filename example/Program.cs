using BepInEx.Bootstrap;
Chainloader.Start(typeof(EpicLoot.EpicLoot), typeof(LocalEpicLootLuckyFinds.Bootstrap));
