using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PoVPerformanceOptimizer;
using UnityEngine;
using Xunit;

[BepInPlugin("treextr.pathofvalheiman", "Older overhaul", "7.5.6")]
public sealed class OlderOverhaul : BaseUnityPlugin { }

[BepInPlugin("treextr.pathofvalheiman", "Overhaul revision", "7.5.7.3")]
public sealed class RevisedOverhaul : BaseUnityPlugin { }

[BepInPlugin("robin.valheim.pov_performance_boosts", "Other performance plugin", "1.0.0")]
public sealed class OtherPerformancePlugin : BaseUnityPlugin { }

/// <summary>
/// One test a job, through Awake, Start and OnDestroy as the host runs them.
/// </summary>
public class JobTests : PluginTest
{
    const string AllFalse = "Stable 0.4.6 | Spatial: False | Terrain: False | Pierce: False | Ground: False";

    [Fact]
    public void SettingsAreSavedWithDefaultsAndASwitchSetToFalseKeepsItsInstallerFromRunning()
    {
        // The config folder is a new temp folder, so no file exists yet, every Bind keeps its
        // default and Save writes them all.
        Load(true, Owner);
        var text = File.ReadAllText(ConfigFile);
        Assert.StartsWith("[Optimization]", text);
        foreach (var key in new[] { "SpatialPrefilter", "TerrainPacing", "Pierce", "GroundReuse" })
            Assert.Contains("\n" + key + " = true\n", text);
        // Save writes each description as a "## " line right above its key, so the description and
        // key sit on adjacent lines.
        Assert.Contains("\n## Pace pending rebuilds of existing distant terrain in closed singleplayer; restart to apply.\nTerrainPacing", text);
        Assert.Contains("Terrain Pacing skipped", TakeLog());

        // The next Load builds a new plugin whose ConfigFile constructor reads this edited file,
        // so Bind returns false for TerrainPacing.
        File.WriteAllText(ConfigFile, text.Replace("TerrainPacing = true", "TerrainPacing = false"));
        Load(true, Owner);
        var log = TakeLog();
        // No "Terrain Pacing" text at all means the installer was not even tried, while the pierce
        // installer, still switched on, was tried and skipped.
        Assert.DoesNotContain("Terrain Pacing", log);
        Assert.Contains("Pierce.Any skipped", log);
        Assert.Contains(AllFalse, log);
        // The false read from the file is written back by the save that follows binding, not reset
        // to the default.
        Assert.Contains("\nTerrainPacing = false\n", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void GateRefusesAMissingOrWrongOverhaulOrTheOtherPerformancePluginAndInstallsNothing()
    {
        // The owner is registered after it is destroyed, so its PluginInfo.Instance compares equal
        // to null under the stub's Object equality.
        Func<GameObject, BaseUnityPlugin> destroyedOwner = m => { var o = Owner(m); UnityEngine.Object.Destroy(o); return o; };
        // Each case pairs the expected log text with the plugins loaded before this one: none, a
        // destroyed owner, version 7.5.6, or a correct owner plus the plugin registered under the
        // rival performance GUID.
        var refused = new[]
        {
            Tuple.Create("unavailable; no patches installed.", new Func<GameObject, BaseUnityPlugin>[0]),
            Tuple.Create("unavailable; no patches installed.", new[] { destroyedOwner }),
            Tuple.Create("7.5.7 is supported; no patches installed. Found 7.5.6",
                new Func<GameObject, BaseUnityPlugin>[] { m => m.AddComponent<OlderOverhaul>() }),
            Tuple.Create("detected. Disable it and restart; no Stable patches installed.",
                new Func<GameObject, BaseUnityPlugin>[] { Owner, m => m.AddComponent<OtherPerformancePlugin>() }),
        };
        foreach (var gate in refused)
        {
            Load(true, gate.Item2);
            var log = TakeLog();
            Assert.Contains(gate.Item1, log);
            // A refused gate reaches no installer and prints no status line, so neither "skipped"
            // nor the status prefix may appear.
            Assert.DoesNotContain("skipped", log);
            Assert.DoesNotContain("Stable 0.4.6", log);
        }
        Load(true, m => m.AddComponent<RevisedOverhaul>());
        Assert.Contains(AllFalse, TakeLog());
    }

    [Fact]
    public void EachInstallerSkipsABuildWhoseFingerprintsDoNotMatch()
    {
        Load(true, Owner);
        var log = TakeLog();
        foreach (var skipped in new[] { "Terrain Pacing skipped: ", "Pierce.Any skipped: ",
            "Spatial prefilter experiment skipped: ", "Ground Reuse skipped: " })
            Assert.Contains(skipped, log);
        Assert.Contains(AllFalse + " | Config-only; restart to change settings.", log);
        // No Harmony patch anywhere may have an owner id starting with the plugin's GUID, so a
        // skipping installer leaves nothing patched.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners),
            owner => owner.StartsWith(Plugin.Guid));
    }

    [Fact]
    public void OnlyTheCurrentInstanceTearsDownAndThenEveryHookPassesThrough()
    {
        // Two launches leave two live plugins; the static instance field must name the later one
        // even after the earlier is destroyed.
        var older = Load(true, Owner);
        var current = Load(true, Owner);
        UnityEngine.Object.Destroy(older.gameObject);
        Assert.Same(current, Get(null, "instance"));

        var cleared = new[] { "groundOn", "pierceOn", "terrainOn", "areaEnabled", "areaInstalled" };
        // terrainInstalled and pierceInstalled are set too, so teardown sees installed hooks, but
        // only the five in cleared are checked afterwards.
        foreach (var flag in cleared.Concat(new[] { "terrainInstalled", "pierceInstalled" }))
            Set(current, flag, true);
        UnityEngine.Object.Destroy(current.gameObject);
        Assert.Null(Get(null, "instance"));
        foreach (var flag in cleared) Assert.False((bool)Get(current, flag));
        // After teardown the hooks answer as if absent: no spatial precheck, and terrain work
        // allowed at once.
        Assert.False((bool)Call("MayPrecheck"));
        Assert.True((bool)Call("AllowTerrainWork", new GameObject().AddComponent<Heightmap>()));
    }
}
