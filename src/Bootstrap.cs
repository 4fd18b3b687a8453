/*
 * Runs the loot-mod compatibility check once at load and adds the main Plugin component only when
 * the check finds nothing. A missing loot mod, any reported issue, or any exception is logged, and
 * the add-on stays inactive with no patches applied.
 */
using System;
using BepInEx;
using System.Runtime.CompilerServices;

namespace LocalEpicLootLuckyFinds
{
    [BepInPlugin(Plugin.Guid, "Epic Loot: Luck Finds", Version)]
    [BepInDependency("randyknapp.mods.epicloot")]
    public sealed class Bootstrap : BaseUnityPlugin
    {
        internal const string Version = "1.5.5";
        private void Awake()
        {
            try
            {
                // The lookup uses the same GUID as the BepInDependency attribute; if it is absent,
                // nothing else runs.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out var epic)) { Logger.LogError("Luck Finds inactive: Epic Loot is missing."); return; }
                // The assembly is taken from the live plugin instance, so the check inspects the
                // copy that is actually loaded.
                var assembly = epic.Instance.GetType().Assembly;
                var issues = ApiContract.Check(assembly);
                if (issues.Count > 0) { Logger.LogWarning("Luck Finds inactive on Epic Loot " + epic.Metadata.Version + "; no patches applied. " + string.Join("; ", issues.ToArray())); return; }
                Logger.LogInfo("Epic Loot " + epic.Metadata.Version + " passed Luck Finds API checks. This checks API compatibility, not all in-game behavior.");
                // Reached only when the issue list is empty; Plugin's static StartConfig and
                // StartLogger are set before the component is added.
                StartEngine();
            }
            catch (Exception e) { Logger.LogError("Luck Finds inactive: compatibility/startup check failed: " + e); }
        }

        // JIT-loading the engine needs BepInEx/assembly_valheim types; keep it out of this method's signature.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartEngine() { Plugin.StartConfig = Config; Plugin.StartLogger = Logger; gameObject.AddComponent<Plugin>(); }
    }
}
