using System;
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

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Console.SetOut(console);
            Directory.Delete(ConfigDir, true);
        }
    }
}
