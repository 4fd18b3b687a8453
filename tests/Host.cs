using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalEpicLootLuckyFinds.Tests
{
    /// <summary>A fresh host per test: its own config folder, the printed log captured, the plug-ins unloaded after.</summary>
    public abstract class Host : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new();
        protected readonly string ConfigDir = Directory.CreateTempSubdirectory().FullName;

        protected Host() { Console.SetOut(Log); Paths.ConfigPath = ConfigDir; }

        protected static void Load(params Type[] plugins) => Chainloader.Start(plugins);

        /// <summary>A new world, the settings files of the add-on and of Epic Loot, then both loaded.</summary>
        protected Player Play(string settings = "", string epicLootSettings = "")
        {
            var player = World.Build();
            Write(Plugin.Guid + ".cfg", settings);
            Write("randyknapp.mods.epicloot.cfg", epicLootSettings);
            Load(typeof(EpicLoot.EpicLoot), typeof(Bootstrap));
            return player;
        }

        /// <summary>Writes a file under the config folder, e.g. a saved history.</summary>
        protected void Write(string path, string text)
        {
            path = Path.Combine(ConfigDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        protected static List<string> Kill(string creature)
        {
            World.Spawn(creature).OnDeath();
            return World.PickUp();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Console.SetOut(console);
            Directory.Delete(ConfigDir, true);
        }
    }
}
