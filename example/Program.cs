// The start: does the plugin loader's and the engine's part for the plugin, with the stand-ins in
// stubs/. The game's assembly is loaded first, as in the game; the config folder is
// BepInEx/config under the working directory.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Assembly.Load("assembly_valheim");
        var manager = new GameObject();
        // Load order: the hard dependency first. Every PluginInfo is registered before any Start.
        foreach (BaseUnityPlugin plugin in new BaseUnityPlugin[]
            { manager.AddComponent<OverhaulMod.OverhaulModPlugin>(), manager.AddComponent<PoVPerformanceOptimizer.Plugin>() })
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        manager.SendMessage("Start");
        Object.Destroy(manager);
    }
}
