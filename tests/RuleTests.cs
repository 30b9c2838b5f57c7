using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PoVPerformanceOptimizer;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules the terrain hooks rest on, with what a successful install sets, in single-player with
/// the player and the camera at the origin.
/// </summary>
public class TerrainRules : PluginTest
{
    /// <summary>
    /// The pending-rebuild field that TerrainPaceTranspiler must find in LateUpdate and that the
    /// pacing hook reads.
    /// </summary>
    static readonly FieldInfo Pending = typeof(Heightmap).GetField("m_doLateUpdate");
    static readonly MethodInfo Regenerate = typeof(Heightmap).GetMethod("Regenerate");

    /// <summary>
    /// Load(false) skips Start, so no installer overwrites these fields; the player and camera are
    /// new objects whose position is the zero vector.
    /// </summary>
    void Paced()
    {
        var plugin = Load(false);
        Set(null, "terrainSinglePlayer", typeof(ZNet).GetProperty("IsSinglePlayer").GetGetMethod());
        Set(null, "terrainTeleporting", typeof(Player).GetMethod("IsTeleporting"));
        Set(null, "terrainLocalPlayer", typeof(Player).GetField("m_localPlayer"));
        Set(null, "terrainPending", Pending);
        Set(null, "terrainRegenerate", Regenerate);
        Set(null, "terrainWidth", typeof(Heightmap).GetField("m_width"));
        Set(null, "terrainScale", typeof(Heightmap).GetField("m_scale"));
        Set(null, "terrainCollision", typeof(Heightmap).GetField("m_collisionMesh"));
        Set(null, "terrainRender", typeof(Heightmap).GetField("m_renderMesh"));
        Set(plugin, "terrainInstalled", true);
        Set(plugin, "terrainOn", true);
        ZNet.IsSinglePlayer = true;
        Player.m_localPlayer = new GameObject().AddComponent<Player>();
        Camera.main = new GameObject().AddComponent<Camera>();
    }

    /// <summary>
    /// A 64-unit tile centred at (x, 0, 0).
    /// </summary>
    static Heightmap Tile(float x, bool meshes = true)
    {
        // With m_width 64 and m_scale 1 the tile spans 64 units, so tiles at ±1000 are far from
        // the origin and a tile at 100 counts as near in these tests.
        var tile = new GameObject().AddComponent<Heightmap>();
        tile.transform.position = new Vector3(x, 0f, 0f);
        tile.m_width = 64;
        tile.m_scale = 1f;
        if (meshes)
        {
            tile.m_collisionMesh = new Mesh { vertexCount = 4 };
            tile.m_renderMesh = new Mesh { vertexCount = 4 };
        }
        return tile;
    }

    static bool Allow(Heightmap tile)
    {
        return (bool)Call("AllowTerrainWork", tile);
    }

    /// <summary>
    /// Sets the frame and uses up its budget of two rebuilds.
    /// </summary>
    static void Frame(int frame)
    {
        Time.frameCount = frame;
        // Two far tiles are allowed in a fresh frame, which spends its budget, so the next far
        // tile in that frame is refused.
        Assert.True(Allow(Tile(1000f)));
        Assert.True(Allow(Tile(-1000f)));
    }

    [Fact]
    public void TranspilerChecksAllowTerrainWorkBeforeClearingAndRefusesOtherShapes()
    {
        Paced();
        // The DynamicMethod is never built; it only supplies an ILGenerator to make the branch
        // target label.
        var end = new DynamicMethod("LateUpdate", null, new[] { typeof(Heightmap) }).GetILGenerator().DefineLabel();
        // The body is the shape "if (m_doLateUpdate == constant) { m_doLateUpdate = 0;
        // Regenerate(); }": Bne_Un_S jumps past the clear when the field differs from the
        // constant.
        Func<OpCode, CodeInstruction[]> body = constant => new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, Pending), new CodeInstruction(constant),
            new CodeInstruction(OpCodes.Bne_Un_S, end), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldc_I4_0),
            new CodeInstruction(OpCodes.Stfld, Pending), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Regenerate),
            new CodeInstruction(OpCodes.Ret) { labels = { end } }
        };
        // The array is cast to object so that params does not take the CodeInstruction[] itself as
        // the argument list.
        var code = ((IEnumerable<CodeInstruction>)Call("TerrainPaceTranspiler", (object)body(OpCodes.Ldc_I4_2))).ToList();
        // The 10 input instructions become 13: Ldarg_0, call AllowTerrainWork and Brfalse to the
        // end label go in at 4 to 6, after the comparison and before the clear, which moves from 6
        // to 9. A refusal therefore skips the store and m_doLateUpdate keeps its value.
        Assert.Equal(13, code.Count);
        Assert.Equal(OpCodes.Ldarg_0, code[4].opcode);
        Assert.Equal("AllowTerrainWork", ((MethodInfo)code[5].operand).Name);
        Assert.Equal(OpCodes.Brfalse, code[6].opcode);
        Assert.Equal(end, code[6].operand);
        Assert.Equal(OpCodes.Stfld, code[9].opcode);
        // With 3 in place of 2 the pattern does not match, and the transpiler throws rather than
        // return the method unchanged.
        Assert.Throws<InvalidOperationException>(() => Call("TerrainPaceTranspiler", (object)body(OpCodes.Ldc_I4_3)));
    }

    [Fact]
    public void ThirdFarTileInAFrameIsHeldAndReleasedWithinThreeFrames()
    {
        Paced();
        // At 2000 the tile is far; it is asked for only after Frame(10) has spent that frame's
        // budget.
        var held = Tile(2000f);
        Frame(10);
        Assert.False(Allow(held));
        bool released = false;
        // A frame's budget is used before the held tile comes up again; 100 ms may release it sooner.
        for (int frame = 11; frame <= 13 && !released; frame++)
        {
            Frame(frame);
            released = Allow(held);
        }
        Assert.True(released);
    }

    [Fact]
    public void NearTilesTilesWithoutMeshesAndOtherSessionsAlwaysPass()
    {
        Paced();
        Frame(20);
        // Frame(20) spent the budget, so a far tile is refused; each later assertion shows what
        // passes anyway, even with the budget spent.
        Assert.False(Allow(Tile(1000f)));
        Assert.True(Allow(Tile(100f)));
        Assert.True(Allow(Tile(1000f, meshes: false)));
        // The player stays at the origin, so a tile at 3000 passing shows that nearness is judged
        // from the camera.
        Camera.main.transform.position = new Vector3(3000f, 0f, 0f);
        Assert.True(Allow(Tile(3000f)));
        ZNet.IsSinglePlayer = false;
        Assert.True(Allow(Tile(1000f)));
    }

    [Fact]
    public void FullWaitingSetPurgesDestroyedTilesElseLetsANewTileThrough()
    {
        Paced();
        Frame(30);
        // Ends with 256 far tiles refused and waiting, all in frame 30 after the budget is spent.
        var held = Enumerable.Range(0, 256).Select(i => Tile(1000f + i)).ToList();
        Assert.All(held, tile => Assert.False(Allow(tile)));
        var late = Tile(5000f);
        // The set is full and holds no destroyed tile, so a new far tile is let through, not
        // waited.
        Assert.True(Allow(late));
        UnityEngine.Object.Destroy(held[0]);
        // Destroying one waiting tile lets the purge make room, so the same tile is now refused
        // and waits.
        Assert.False(Allow(late));
    }

    [Fact]
    public void AnErrorTurnsPacingOffForTheSession()
    {
        Paced();
        Frame(40);
        // A Camera made with new has no gameObject, so reading its transform throws; the hook
        // answers true and logs.
        Camera.main = new Camera();
        Assert.True(Allow(Tile(1000f)));
        Assert.Contains("Terrain pacing disabled; original path restored", TakeLog());
        Camera.main = new GameObject().AddComponent<Camera>();
        // Frame 40's budget is spent, so this far tile would be refused if pacing were still on;
        // true shows it stays off with a working camera.
        Assert.True(Allow(Tile(2000f)));
    }
}

/// <summary>
/// The pierce hooks, with what a successful install sets and a fast path that answers true.
/// </summary>
public class PierceRules : PluginTest
{
    Plugin Installed()
    {
        var plugin = Load(false);
        // The fast path answers true for any non-null set, so a false from the original always
        // counts as a mismatch.
        Set(null, "pierceRawAny", (Func<object, bool>)(set => set != null));
        Set(plugin, "pierceInstalled", true);
        Set(plugin, "pierceOn", true);
        // The first 32 calls are cross-checked before the every-128th schedule takes over.
        Set(plugin, "pierceChecksRemaining", 32);
        return plugin;
    }

    /// <summary>
    /// The state the prefix hands to the postfix, or -1 where it answered from the fast path.
    /// </summary>
    static int Prefix(out bool result)
    {
        // The arguments are the set, the result slot the prefix writes and the state slot it hands
        // to the postfix.
        var args = new object[] { new object(), false, 0 };
        // A prefix that returns true lets the original run, so runsAny marks a cross-checked call.
        bool runsAny = (bool)Call("PiercePrefix", args);
        result = (bool)args[1];
        return runsAny ? (int)args[2] : -1;
    }

    [Fact]
    public void TheFirst32CallsAndEvery128thAfterAreCrossChecked()
    {
        Installed();
        var crossChecked = new List<int>();
        // With 32 checks first and then every 128th call, 160 calls give calls 1 to 32 plus call
        // 160 (32 + 128).
        for (int call = 1; call <= 160; call++)
        {
            bool result;
            int state = Prefix(out result);
            if (state < 0) Assert.True(result);
            else
            {
                Assert.Equal(2, state);
                // The original's result true matches the fast answer, so the cross-check passes
                // and the fast path stays on.
                Call("PiercePostfix", true, state);
                crossChecked.Add(call);
            }
        }
        Assert.Equal(Enumerable.Range(1, 32).Concat(new[] { 160 }), crossChecked);
    }

    [Fact]
    public void ADifferentUnpatchedResultTurnsTheFastPathOffForTheSession()
    {
        var plugin = Installed();
        bool result;
        // The original reports false where the fast path answered true, so the postfix turns the
        // fast path off.
        Call("PiercePostfix", false, Prefix(out result));
        Assert.False((bool)Get(plugin, "pierceOn"));
        Assert.Contains("Pierce.Any disabled: candidate differs from original", TakeLog());
        // After that the original runs on every call with state 0, not the cross-check state 2,
        // even past the first 32 calls.
        for (int call = 0; call < 40; call++) Assert.Equal(0, Prefix(out result));
    }
}

public class SpatialRules : PluginTest
{
    [Fact]
    public void MayPrecheckHoldsOnlyAtMembersDepthOneAfterIndexRanInsideIt()
    {
        var plugin = Load(false);
        int indexed = 0;
        Set(null, "originalIndex", (Action)(() => indexed++));
        Set(plugin, "areaInstalled", true);
        Set(plugin, "areaEnabled", true);
        Func<bool> may = () => (bool)Call("MayPrecheck");
        // Each one-slot array receives the state that AreaScopePrefix writes to its out or ref
        // parameter, and the matching finalizer gets that state back.
        object[] outer = new object[1], inner = new object[1];
        Call("AreaScopePrefix", outer);
        // Inside one scope the precheck is refused until IndexWithinMembers has run in it.
        Assert.False(may());
        Call("IndexWithinMembers");
        Assert.True(may());
        Call("AreaScopePrefix", inner);
        Call("IndexWithinMembers");
        // At depth two the precheck is refused even after Index ran there.
        Assert.False(may());
        Call("AreaScopeFinalizer", inner[0]);
        // Closing the inner scope does not bring back the earlier permission at depth one.
        Assert.False(may());
        Call("AreaScopeFinalizer", outer[0]);
        Call("IndexWithinMembers");
        Assert.False(may());
        Assert.Equal(3, indexed);
    }
}

public class GroundRules : PluginTest
{
    static readonly MethodInfo Transform = AccessTools.PropertyGetter(typeof(Component), "transform");
    static readonly MethodInfo Position = AccessTools.PropertyGetter(typeof(Transform), "position");
    static readonly MethodInfo Forward = AccessTools.PropertyGetter(typeof(Transform), "forward");
    static readonly MethodInfo Radius = AccessTools.PropertyGetter(typeof(CapsuleCollider), "radius");
    static readonly MethodInfo Multiply = typeof(Vector3).GetMethod("op_Multiply");

    /// <summary>
    /// UpdateGroundTilt's sites: position plus, then minus, forward times the collider's radius,
    /// and m_visual.transform read twice for each rotation.
    /// </summary>
    static List<CodeInstruction> Body(ILGenerator il, int rotations)
    {
        // Each site is 12 instructions and each rotation 7, so Body(il, 7) yields 2 × 12 + 7 × 7 +
        // 1 = 74 instructions.
        var visual = typeof(Character).GetField("m_visual");
        var visualTransform = AccessTools.PropertyGetter(typeof(GameObject), "transform");
        var point = il.DeclareLocal(typeof(Vector3));
        var code = new List<CodeInstruction>();
        foreach (var combine in new[] { "op_Addition", "op_Subtraction" })
            code.AddRange(new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Transform), new CodeInstruction(OpCodes.Callvirt, Position),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Transform), new CodeInstruction(OpCodes.Callvirt, Forward),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, typeof(Character).GetField("m_collider")),
                new CodeInstruction(OpCodes.Callvirt, Radius), new CodeInstruction(OpCodes.Call, Multiply),
                new CodeInstruction(OpCodes.Call, typeof(Vector3).GetMethod(combine)), new CodeInstruction(OpCodes.Stloc_S, point)
            });
        for (int i = 0; i < rotations; i++)
            code.AddRange(new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, visual), new CodeInstruction(OpCodes.Callvirt, visualTransform),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, visual), new CodeInstruction(OpCodes.Callvirt, visualTransform),
                new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Transform), i % 2 == 0 ? "rotation" : "localRotation"))
            });
        code.Add(new CodeInstruction(OpCodes.Ret));
        return code;
    }

    [Fact]
    public void TranspilerComputesSharedValuesOnceAndRefusesOtherSiteCounts()
    {
        // The generator is passed to the transpiler, which can declare locals with it, for example
        // to hold the shared values.
        var il = new DynamicMethod("UpdateGroundTilt", null, new[] { typeof(Character), typeof(float) }).GetILGenerator();
        var code = ((IEnumerable<CodeInstruction>)Call("GroundReuseTranspiler", Body(il, 7), il)).ToList();
        // 74 instructions become 55: the two sites shrink to 19, each rotation from 7 to 5 and the
        // Ret stays; the 8 Dup replace repeated loads.
        Assert.Equal(19 + 7 * 5 + 1, code.Count);
        foreach (var once in new[] { Transform, Position, Forward, Radius, Multiply })
            Assert.Single(code, c => Equals(c.operand, once));
        Assert.Equal(8, code.Count(c => c.opcode == OpCodes.Dup));
        // Six rotations do not match the site count the transpiler expects, so it throws instead
        // of rewriting.
        Assert.Throws<InvalidOperationException>(() => Call("GroundReuseTranspiler", Body(il, 6), il));
    }
}
