using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.Bootstrap;
using PoVPerformanceOptimizer;
using UnityEngine;
using Xunit;

// The plugin keeps static state and logs to the console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin as the example host does: its config in a fresh folder, the log captured, and
/// every loaded plugin destroyed at the end, so the shared instance is cleared.
/// </summary>
public abstract class PluginTest : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    protected readonly string ConfigFile;
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly List<GameObject> managers = new List<GameObject>();

    protected PluginTest()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        Console.SetOut(log);
    }

    public void Dispose()
    {
        foreach (var manager in managers) if (manager != null) UnityEngine.Object.Destroy(manager);
        Console.SetOut(console);
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    }

    protected static BaseUnityPlugin Owner(GameObject manager)
    {
        return manager.AddComponent<OverhaulMod.OverhaulModPlugin>();
    }

    /// <summary>
    /// A new launch: the given plugins, then this one, are added (Awake) and registered, and Start
    /// runs unless only Awake is wanted.
    /// </summary>
    protected Plugin Load(bool start, params Func<GameObject, BaseUnityPlugin>[] before)
    {
        Chainloader.PluginInfos.Clear();
        var manager = new GameObject();
        managers.Add(manager);
        foreach (var add in before)
        {
            var other = add(manager);
            Chainloader.PluginInfos[other.Info.Metadata.GUID] = other.Info;
        }
        var plugin = manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.Guid] = plugin.Info;
        if (start) manager.SendMessage("Start");
        return plugin;
    }

    /// <summary>
    /// What the plugin logged since the last call.
    /// </summary>
    protected string TakeLog()
    {
        var text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    protected static object Get(Plugin plugin, string field)
    {
        return typeof(Plugin).GetField(field, Any).GetValue(plugin);
    }

    protected static void Set(Plugin plugin, string field, object value)
    {
        typeof(Plugin).GetField(field, Any).SetValue(plugin, value);
    }

    /// <summary>
    /// Calls one of the plugin's static hooks; args receives what it writes to ref and out parameters.
    /// </summary>
    protected static object Call(string method, params object[] args)
    {
        try { return typeof(Plugin).GetMethod(method, Any).Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
}
