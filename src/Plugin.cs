/*
 * Speeds up hot paths of the overhaul mod and the game by installing four independent sets of
 * Harmony patches. Each set is installed only after its target methods are found by metadata
 * token, their IL matches a recorded SHA-256 fingerprint, and no other patches are present on
 * them. Awake reads the config switches once. Start checks the dependency's exact version and that
 * the other performance plugin is absent, then installs terrain pacing, pierce lookup, spatial
 * prefilter and ground reuse in that order, each under its own Harmony id so a failure unpatches
 * only that set. The static hooks reach plugin state through the shared instance field and act
 * only on the thread that ran Awake; otherwise they pass through to the unpatched behaviour.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

namespace PoVPerformanceOptimizer
{
    /// <summary>
    /// The hard dependency makes BepInEx load the overhaul mod first, so Start can read its
    /// version. The soft dependency only orders loading, so the other performance plugin, if
    /// installed, is already registered when Start checks for it.
    /// </summary>
    [BepInPlugin(Guid, "PoV Performance Optimizer Stable", "0.4.6")]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("robin.valheim.pov_performance_boosts", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(-30000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.pov.performanceoptimizer";
        /// <summary>
        /// Static hooks and transpiler-inserted calls have no plugin reference, so they read state
        /// through this field. It is null before Awake and after OnDestroy, and every hook then
        /// falls back to unpatched behaviour.
        /// </summary>
        static Plugin instance;
        /// <summary>
        /// Managed id of the thread that ran Awake. Every runtime hook compares against it and does
        /// nothing special on any other thread, so the non-thread-safe fields below are only
        /// touched from this one thread.
        /// </summary>
        int mainThread;
        bool enableSpatial;
        bool enableTerrain;
        bool enablePierce;
        bool enableGround;

        HarmonyLib.Harmony areaHarmony;
        HarmonyLib.Harmony pierceHarmony;
        HarmonyLib.Harmony groundHarmony;
        bool areaInstalled;
        bool areaEnabled;

        static MethodInfo areaContains;
        static MethodInfo nodeEmpty;
        static MethodInfo areaVisible;
        static MethodInfo indexMethod;
        static Action originalIndex;

        /// <summary>
        /// Per-thread nesting count of patched Members calls. Prechecks are allowed only at depth
        /// exactly 1, so reentrant Members calls never use the prefilter.
        /// </summary>
        [ThreadStatic] static int areaDepth;
        /// <summary>
        /// Set only after Index has run inside the current outermost Members call, and cleared on
        /// every Members entry and exit.
        /// </summary>
        [ThreadStatic] static bool areaIndexReady;

        bool pierceInstalled;
        bool pierceOn;
        bool pierceFailed;
        bool groundOn;
        /// <summary>
        /// Number of initial Any calls still to be cross-checked against the unpatched result; set
        /// to 32 on install.
        /// </summary>
        int pierceChecksRemaining;
        /// <summary>
        /// Counts calls only after the initial checks are used up; every 128th value triggers
        /// another cross-check.
        /// </summary>
        long pierceSequence;
        /// <summary>
        /// Emitted fast path for Any, taking the stat set as object. It returns false for null.
        /// </summary>
        static Func<object, bool> pierceRawAny;

        HarmonyLib.Harmony terrainHarmony;
        bool terrainInstalled;
        bool terrainOn;
        static MethodInfo terrainRegenerate;
        static MethodInfo terrainSinglePlayer;
        static MethodInfo terrainTeleporting;
        static FieldInfo terrainPending;
        static FieldInfo terrainLocalPlayer;
        static FieldInfo terrainWidth;
        static FieldInfo terrainScale;
        static FieldInfo terrainCollision;
        static FieldInfo terrainRender;
        /// <summary>
        /// Frame whose rebuild count is held in terrainStarted; -1 forces a reset on the first
        /// decision.
        /// </summary>
        int terrainFrame = -1;
        /// <summary>
        /// Rebuilds let through during terrainFrame. AllowTerrainWork increments it, including
        /// forced and near-player rebuilds, so those also use up the per-frame budget of two.
        /// </summary>
        int terrainStarted;
        /// <summary>
        /// Frame number and Stopwatch timestamp of when a tile was first held back. They are not
        /// refreshed while the tile keeps waiting, so the 3-frame and 100 ms limits count from the
        /// first deferral.
        /// </summary>
        sealed class DeferredTile { public int Frame; public long Since; }
        readonly Dictionary<Component, DeferredTile> terrainWaiting =
            new Dictionary<Component, DeferredTile>();
        /// <summary>
        /// Scratch list reused for purging destroyed tiles, because keys cannot be removed from the
        /// dictionary while it is being enumerated.
        /// </summary>
        readonly List<Component> terrainCleanup = new List<Component>();

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 ticks per
        /// second, 1,000,000 ticks gives 100.0 ms.
        /// </summary>
        static double Ms(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Captures the instance and the main thread before any hook can run. Each switch's value
        /// is read once here, so installation in Start sees a fixed set of flags. Config.Save
        /// writes the file with defaults for any missing entries.
        /// </summary>
        void Awake()
        {
            instance = this;
            mainThread = Thread.CurrentThread.ManagedThreadId;
            enableSpatial = Config.Bind("Optimization", "SpatialPrefilter", true,
                "Optimize passive-tree area checks; restart Valheim to apply.").Value;
            enableTerrain = Config.Bind("Optimization", "TerrainPacing", true,
                "Pace pending rebuilds of existing distant terrain in closed singleplayer; restart to apply.").Value;
            enablePierce = Config.Bind("Optimization", "Pierce", true,
                "Optimize targeted penetration rule lookup, retaining safety checks; restart to apply.").Value;
            enableGround = Config.Bind("Optimization", "GroundReuse", true,
                "Reuse duplicate transform/ground probe inputs within one ground tilt update; restart to apply.").Value;
            Config.Save();
        }

        /// <summary>
        /// Runs after every plugin's Awake. Any failed gate returns before anything is patched. The
        /// version check compares only major, minor and build, so a different revision number still
        /// passes.
        /// </summary>
        void Start()
        {
            BepInEx.PluginInfo owner;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out owner) || owner.Instance == null)
            {
                Logger.LogWarning("Path of Valheiman unavailable; no patches installed.");
                return;
            }
            var version = owner.Metadata.Version;
            if (version.Major != 7 || version.Minor != 5 || version.Build != 7)
            {
                Logger.LogWarning("Only Path of Valheiman 7.5.7 is supported; no patches installed. Found " + version);
                return;
            }
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("robin.valheim.pov_performance_boosts"))
            {
                Logger.LogWarning("Performance Boosts detected. Disable it and restart; no Stable patches installed.");
                return;
            }
            // Each installer catches its own exceptions and removes its own patches, so one
            // feature failing does not stop the later ones.
            if (enableTerrain)
                InstallTerrainPacing();
            if (enablePierce)
                InstallPierce(owner.Instance.GetType().Assembly);
            if (enableSpatial)
                InstallSpatialPrefilter(owner.Instance.GetType().Assembly);
            if (enableGround)
                InstallGroundReuse();
            Logger.LogInfo("Stable 0.4.6 | Spatial: " + areaEnabled
                + " | Terrain: " + terrainOn + " | Pierce: " + pierceOn + " | Ground: " + groundOn
                + " | Config-only; restart to change settings.");
        }

        /// <summary>
        /// Rewrites the character's ground tilt update so repeated transform, position, forward,
        /// radius and rotation reads are computed once.
        /// </summary>
        void InstallGroundReuse()
        {
            try
            {
                var update = ExactMethod(typeof(Character).Assembly, 100663382,
                    "Character", "UpdateGroundTilt", "486fc6b614f13b8f42b10c00a9eac38ce50d8c8ecc86ee93123a0ca7e21c73a0");
                // The transpiler assumes an instance method with one float argument and no return
                // value; anything else stops the install before patching.
                if (update.IsStatic || update.ReturnType != typeof(void) || update.GetParameters().Length != 1 || update.GetParameters()[0].ParameterType != typeof(float))
                    throw new InvalidOperationException("Unexpected ground tilt signature");
                groundHarmony = new HarmonyLib.Harmony("local.pov.performanceoptimizer.groundreuse");
                groundHarmony.Patch(update, transpiler: new HarmonyMethod(typeof(Plugin).GetMethod(
                    "GroundReuseTranspiler", BindingFlags.NonPublic | BindingFlags.Static)));
                // Confirms that Harmony recorded this id as an owner of the method. If it did not,
                // the transpiler counts as not applied and the catch block unpatches.
                var info = HarmonyLib.Harmony.GetPatchInfo(update);
                bool owned = false;
                if (info != null)
                    foreach (var owner in info.Owners)
                        if (owner == "local.pov.performanceoptimizer.groundreuse") owned = true;
                if (!owned) throw new InvalidOperationException("Ground transpiler registration not found");
                groundOn = true;
                Logger.LogInfo("Ground Reuse installed.");
            }
            catch (Exception e)
            {
                groundOn = false;
                // groundHarmony is still null if the failure came before it was created;
                // SafeUnpatch ignores null.
                SafeUnpatch(groundHarmony);
                Logger.LogWarning("Ground Reuse skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Holds back rebuilds of distant terrain tiles that already have meshes, so at most two
        /// start per frame in single-player. A held tile is released after 3 frames or 100 ms.
        /// </summary>
        void InstallTerrainPacing()
        {
            var harmony = new HarmonyLib.Harmony("local.pov.performanceoptimizer.terrainpace");
            try
            {
                var heightmapType = AccessTools.TypeByName("Heightmap");
                var playerType = AccessTools.TypeByName("Player");
                var znetType = AccessTools.TypeByName("ZNet");
                // The three types must come from the same game assembly, so that a mod type with
                // the same name cannot be picked up instead.
                if (heightmapType == null || playerType == null || znetType == null ||
                    heightmapType.Assembly.GetName().Name != "assembly_valheim" ||
                    playerType.Assembly != heightmapType.Assembly || znetType.Assembly != heightmapType.Assembly)
                    throw new InvalidOperationException("Game types unavailable");
                var asm = heightmapType.Assembly;
                var custom = ExactMethod(asm, 100670735, "Heightmap", "CustomLateUpdate",
                    "7a8c7377542536b6b797ec0bc706d165d32596ec940debdf359a7a64456358c3");
                var late = ExactMethod(asm, 100670734, "Heightmap", "LateUpdate",
                    "137a9eaf566eaec227e16da6056d65f9c3d745548497372892cae06b7c71ebf8");
                // Regenerate is only fingerprinted and is not patched. The transpiler uses it to
                // recognise the call it guards.
                terrainRegenerate = ExactMethod(asm, 100670741, "Heightmap", "Regenerate",
                    "bd714fca952180f912ed0959e59ef6e0e81ba274c07d949f6e335362328015a6");
                terrainSinglePlayer = AccessTools.PropertyGetter(znetType, "IsSinglePlayer");
                terrainTeleporting = AccessTools.Method(playerType, "IsTeleporting", Type.EmptyTypes);
                terrainPending = AccessTools.Field(heightmapType, "m_doLateUpdate");
                terrainLocalPlayer = AccessTools.Field(playerType, "m_localPlayer");
                terrainWidth = AccessTools.Field(heightmapType, "m_width");
                terrainScale = AccessTools.Field(heightmapType, "m_scale");
                terrainCollision = AccessTools.Field(heightmapType, "m_collisionMesh");
                terrainRender = AccessTools.Field(heightmapType, "m_renderMesh");
                // Every reflected member used later by TerrainDecision is validated here, so the
                // casts there cannot fail on type shape at runtime.
                if (!typeof(Component).IsAssignableFrom(heightmapType) ||
                    terrainSinglePlayer == null || !terrainSinglePlayer.IsStatic ||
                    terrainSinglePlayer.ReturnType != typeof(bool) ||
                    terrainSinglePlayer.GetParameters().Length != 0 ||
                    terrainTeleporting == null || terrainTeleporting.IsStatic ||
                    terrainTeleporting.ReturnType != typeof(bool) || terrainLocalPlayer == null ||
                    !terrainLocalPlayer.IsStatic || terrainPending == null ||
                    terrainPending.FieldType != typeof(int) || terrainWidth == null ||
                    terrainWidth.FieldType != typeof(int) || terrainScale == null ||
                    terrainScale.FieldType != typeof(float) || terrainCollision == null ||
                    terrainRender == null || terrainCollision.FieldType != typeof(Mesh) ||
                    terrainRender.FieldType != typeof(Mesh))
                    throw new InvalidOperationException("Unexpected terrain signatures");
                var transpiler = new HarmonyMethod(typeof(Plugin).GetMethod(
                    "TerrainPaceTranspiler", BindingFlags.NonPublic | BindingFlags.Static));
                // The same transpiler serves both update methods. If the second patch throws, the
                // catch block's UnpatchSelf also removes the first.
                harmony.Patch(custom, transpiler: transpiler);
                harmony.Patch(late, transpiler: transpiler);
                terrainHarmony = harmony;
                terrainInstalled = true;
                // Both flags are set only after both patches succeed; AllowTerrainWork ignores
                // pacing until then.
                terrainOn = true;
                Logger.LogInfo("Terrain Pacing installed; enabled=" + terrainOn);
            }
            catch (Exception e)
            {
                terrainInstalled = terrainOn = false;
                try { harmony.UnpatchSelf(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
                Logger.LogWarning("Terrain Pacing skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Expects exactly this 10-instruction body: if the pending field equals the constant,
        /// clear it to 0, call Regenerate, then return. Any other shape throws, so Harmony leaves
        /// the method unpatched.
        /// </summary>
        static IEnumerable<CodeInstruction> TerrainPaceTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Either constant 1 or 2 is accepted, so the same pattern check can be applied to both
            // patched methods. The branch must target the final ret, and instruction 4 must carry
            // no labels or blocks so nothing can jump past the inserted check.
            if (code.Count != 10 || code[0].opcode != OpCodes.Ldarg_0 || code[1].opcode != OpCodes.Ldfld || !Equals(code[1].operand, terrainPending) ||
                (code[2].opcode != OpCodes.Ldc_I4_1 && code[2].opcode != OpCodes.Ldc_I4_2) ||
                (code[3].opcode != OpCodes.Bne_Un && code[3].opcode != OpCodes.Bne_Un_S) ||
                !(code[3].operand is Label) || code[4].opcode != OpCodes.Ldarg_0 ||
                code[4].labels.Count != 0 || code[4].blocks.Count != 0 || code[5].opcode != OpCodes.Ldc_I4_0 ||
                code[6].opcode != OpCodes.Stfld || !Equals(code[6].operand, terrainPending) ||
                code[7].opcode != OpCodes.Ldarg_0 || code[8].opcode != OpCodes.Call ||
                !Equals(code[8].operand, terrainRegenerate) || code[9].opcode != OpCodes.Ret ||
                !code[9].labels.Contains((Label)code[3].operand))
                throw new InvalidOperationException("Unexpected terrain control flow");
            // Inserts a call to AllowTerrainWork(this) before the field is cleared, and branches
            // to the same ret on false. A denied tile keeps its pending value and is offered again
            // on a later update.
            code.InsertRange(4, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod(
                    "AllowTerrainWork", BindingFlags.NonPublic | BindingFlags.Static)),
                new CodeInstruction(OpCodes.Brfalse, code[3].operand)
            });
            return code;
        }

        /// <summary>
        /// Measures distance in the XZ plane from a point to the tile's square, which extends half
        /// units around its centre; height is ignored. Example: half 32, centre at the origin,
        /// point (200, y, 0) gives ax 168 and az 0, so the point is far. Point (100, y, 100) gives
        /// 68 and 68, and 9248 is not more than 16384, so it is near.
        /// </summary>
        static bool FarFromTile(Vector3 point, Vector3 center, float half)
        {
            float ax = Mathf.Max(0f, Mathf.Abs(point.x - center.x) - half);
            float az = Mathf.Max(0f, Mathf.Abs(point.z - center.z) - half);
            return ax * ax + az * az > 128f * 128f;
        }

        /// <summary>
        /// Returning true lets the rebuild run now. Any exception in the decision turns pacing off
        /// for the rest of the session and drops all waiting tiles, so every later call lets its
        /// rebuild through.
        /// </summary>
        static bool AllowTerrainWork(Component tile)
        {
            var p = instance;
            if (p == null || !p.terrainInstalled || Thread.CurrentThread.ManagedThreadId != p.mainThread) return true;
            if (!p.terrainOn) return true;
            bool allow = true;
            try { allow = p.TerrainDecision(tile); }
            catch (Exception e)
            {
                p.terrainOn = false;
                p.terrainWaiting.Clear();
                p.Logger.LogWarning("Terrain pacing disabled; original path restored: " + e.Message);
                allow = true;
            }
            if (allow) p.terrainStarted++;
            return allow;
        }

        /// <summary>
        /// Checks are ordered so that every case where pacing cannot be judged lets the rebuild
        /// through and forgets the tile. Only a far tile with existing meshes, beyond the budget
        /// and not yet overdue, is refused.
        /// </summary>
        bool TerrainDecision(Component tile)
        {
            int frame = Time.frameCount;
            // The per-frame budget resets on the first decision of each new frame.
            if (frame != terrainFrame) { terrainFrame = frame; terrainStarted = 0; }
            // Outside single-player the whole waiting set is dropped, so nothing stays deferred
            // when the session changes.
            if (tile == null || !(bool)terrainSinglePlayer.Invoke(null, null)) { terrainWaiting.Clear(); return true; }
            var player = terrainLocalPlayer.GetValue(null) as Component;
            var camera = Camera.main;
            if (player == null || camera == null || (bool)terrainTeleporting.Invoke(player, null))
            {
                terrainWaiting.Clear();
                return true;
            }
            var collision = terrainCollision.GetValue(tile) as Mesh;
            var render = terrainRender.GetValue(tile) as Mesh;
            // Tiles without built meshes are never deferred; only rebuilds of tiles that already
            // show terrain are paced.
            if (collision == null || render == null || collision.vertexCount == 0 || render.vertexCount == 0)
            {
                terrainWaiting.Remove(tile);
                return true;
            }
            int width = (int)terrainWidth.GetValue(tile);
            float scale = (float)terrainScale.GetValue(tile);
            float half = width * scale * 0.5f;
            if (width <= 0 || scale <= 0f || float.IsNaN(half) || float.IsInfinity(half))
            {
                terrainWaiting.Remove(tile);
                return true;
            }
            Vector3 center = tile.transform.position;
            // A tile within 128 units of either the player or the main camera rebuilds at once.
            if (!FarFromTile(player.transform.position, center, half) ||
                !FarFromTile(camera.transform.position, center, half))
            {
                terrainWaiting.Remove(tile);
                return true;
            }
            long now = Stopwatch.GetTimestamp();
            DeferredTile entry;
            // Overdue example: a tile first held at frame 100 is released at frame 103, or sooner
            // if 100 ms have passed, whatever the budget.
            if (terrainWaiting.TryGetValue(tile, out entry) &&
                (frame - entry.Frame >= 3 || Ms(now - entry.Since) >= 100.0))
            {
                terrainWaiting.Remove(tile);
                return true;
            }
            // Example: the first two eligible rebuilds in a frame pass here. A third far tile in
            // the same frame is recorded and refused.
            if (terrainStarted < 2) { terrainWaiting.Remove(tile); return true; }
            if (entry == null)
            {
                // The waiting set is capped at 256 entries. First, keys of destroyed tiles are
                // purged; the comparison with null uses Unity's destroyed-object equality. If the
                // set is still full, the new tile rebuilds now instead of being tracked.
                if (terrainWaiting.Count >= 256)
                {
                    terrainCleanup.Clear();
                    foreach (var pair in terrainWaiting)
                        if (pair.Key == null) terrainCleanup.Add(pair.Key);
                    foreach (var dead in terrainCleanup) terrainWaiting.Remove(dead);
                    terrainCleanup.Clear();
                    if (terrainWaiting.Count >= 256) return true;
                }
                terrainWaiting.Add(tile, new DeferredTile { Frame = frame, Since = now });
            }
            // A tile that is already waiting and not overdue is refused again without its
            // timestamps being updated.
            return false;
        }
        /// <summary>
        /// The ground rewrite drops repeated calls to these Unity getters and operators. A member
        /// that already carries a patch would therefore see fewer calls, so such a member aborts
        /// the install.
        /// </summary>
        static void RequireUnpatchedGroundMember(MethodInfo m)
        {
            if (m == null) throw new InvalidOperationException("Missing ground getter/operator");
            var info = HarmonyLib.Harmony.GetPatchInfo(m);
            if (info != null && info.Owners.Count > 0)
                throw new InvalidOperationException("Existing patch on " + m.DeclaringType.FullName + "." + m.Name);
        }

        /// <summary>
        /// A null operand matches any operand for the given opcode.
        /// </summary>
        static bool GroundOp(CodeInstruction c, OpCode op, object operand)
        {
            return c.opcode == op && (operand == null || object.Equals(c.operand, operand));
        }

        /// <summary>
        /// Only the indexed store forms match, not stloc.0 to stloc.3.
        /// </summary>
        static bool GroundStore(CodeInstruction c)
        {
            return c.opcode == OpCodes.Stloc || c.opcode == OpCodes.Stloc_S;
        }

        /// <summary>
        /// No instruction in the block may start or end an exception block. Only the first
        /// instruction may be a branch target: it is emitted again with its labels, while later
        /// instructions are dropped or reordered.
        /// </summary>
        static void GroundRequireInterior(List<CodeInstruction> code, int first, int count)
        {
            for (int i = first; i < first + count; i++)
                if (code[i].blocks.Count != 0 || (i != first && code[i].labels.Count != 0))
                    throw new InvalidOperationException("Unexpected branch/exception boundary in ground reuse block");
        }

        /// <summary>
        /// Matches the 12 instructions that compute this.transform.position combined with
        /// this.transform.forward times the collider radius, using the given add or subtract
        /// operator, and store the result in a local.
        /// </summary>
        static bool MatchGroundPoint(List<CodeInstruction> c, int i,
            MethodInfo compTransform, MethodInfo position, MethodInfo forward,
            FieldInfo collider, MethodInfo radius, MethodInfo mul, MethodInfo combine)
        {
            return i + 11 < c.Count &&
                GroundOp(c[i], OpCodes.Ldarg_0, null) && GroundOp(c[i+1], OpCodes.Call, compTransform) &&
                GroundOp(c[i+2], OpCodes.Callvirt, position) && GroundOp(c[i+3], OpCodes.Ldarg_0, null) &&
                GroundOp(c[i+4], OpCodes.Call, compTransform) && GroundOp(c[i+5], OpCodes.Callvirt, forward) &&
                GroundOp(c[i+6], OpCodes.Ldarg_0, null) && GroundOp(c[i+7], OpCodes.Ldfld, collider) &&
                GroundOp(c[i+8], OpCodes.Callvirt, radius) && GroundOp(c[i+9], OpCodes.Call, mul) &&
                GroundOp(c[i+10], OpCodes.Call, combine) && GroundStore(c[i+11]);
        }

        /// <summary>
        /// Matches this.m_visual.transform as three instructions.
        /// </summary>
        static bool MatchVisualTransform(List<CodeInstruction> c, int i, FieldInfo field, MethodInfo getter)
        {
            return i + 2 < c.Count && GroundOp(c[i], OpCodes.Ldarg_0, null) &&
                GroundOp(c[i+1], OpCodes.Ldfld, field) && GroundOp(c[i+2], OpCodes.Callvirt, getter);
        }

        /// <summary>
        /// Scans the body once and copies instructions to output. Recognised sites are replaced by
        /// shorter sequences that compute a shared value once and reuse it.
        /// </summary>
        static IEnumerable<CodeInstruction> GroundReuseTranspiler(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            var output = new List<CodeInstruction>(code.Count);
            FieldInfo visual = AccessTools.Field(typeof(Character), "m_visual");
            FieldInfo collider = AccessTools.Field(typeof(Character), "m_collider");
            if (visual == null || visual.FieldType != typeof(GameObject) || collider == null || collider.FieldType != typeof(CapsuleCollider))
                throw new InvalidOperationException("Unexpected ground fields");
            MethodInfo compTransform = AccessTools.PropertyGetter(typeof(Component), "transform");
            MethodInfo goTransform = AccessTools.PropertyGetter(typeof(GameObject), "transform");
            MethodInfo position = AccessTools.PropertyGetter(typeof(Transform), "position");
            MethodInfo forward = AccessTools.PropertyGetter(typeof(Transform), "forward");
            MethodInfo localRotation = AccessTools.PropertyGetter(typeof(Transform), "localRotation");
            MethodInfo rotation = AccessTools.PropertyGetter(typeof(Transform), "rotation");
            MethodInfo radius = AccessTools.PropertyGetter(typeof(CapsuleCollider), "radius");
            MethodInfo mul = typeof(Vector3).GetMethod("op_Multiply", new[] { typeof(Vector3), typeof(float) });
            MethodInfo add = typeof(Vector3).GetMethod("op_Addition", new[] { typeof(Vector3), typeof(Vector3) });
            MethodInfo sub = typeof(Vector3).GetMethod("op_Subtraction", new[] { typeof(Vector3), typeof(Vector3) });
            foreach (var m in new[] { compTransform, goTransform, position, forward, localRotation, rotation, radius, mul, add, sub })
                RequireUnpatchedGroundMember(m);
            int points = 0, rotations = 0;
            // New locals for the shared values. firstPoint ends up holding the position and
            // secondPoint the scaled forward offset, not the final points.
            var firstPoint = generator.DeclareLocal(typeof(Vector3));
            var secondPoint = generator.DeclareLocal(typeof(Vector3));
            for (int i = 0; i < code.Count; i++)
            {
                // An add site directly followed by a subtract site is merged into one
                // 24-instruction rewrite.
                if (MatchGroundPoint(code, i, compTransform, position, forward, collider, radius, mul, add) &&
                    MatchGroundPoint(code, i + 12, compTransform, position, forward, collider, radius, mul, sub))
                {
                    GroundRequireInterior(code, i, 24);
                    points++;
                    // The stack becomes transform, transform, then transform and position; storing
                    // the position leaves one transform for the forward getter. Transform,
                    // position, forward, radius and the multiply are then each evaluated once, not
                    // twice.
                    output.Add(code[i]); output.Add(code[i+1]); output.Add(new CodeInstruction(OpCodes.Dup));
                    output.Add(code[i+2]); output.Add(new CodeInstruction(OpCodes.Stloc, firstPoint));
                    output.Add(code[i+5]);
                    for (int j = 6; j <= 9; j++) output.Add(code[i + j]);
                    output.Add(new CodeInstruction(OpCodes.Stloc, secondPoint));
                    // Rebuilds position plus offset, then position minus offset, and keeps the two
                    // original store instructions.
                    output.Add(new CodeInstruction(OpCodes.Ldloc, firstPoint)); output.Add(new CodeInstruction(OpCodes.Ldloc, secondPoint));
                    output.Add(code[i+10]); output.Add(code[i+11]);
                    output.Add(new CodeInstruction(OpCodes.Ldloc, firstPoint)); output.Add(new CodeInstruction(OpCodes.Ldloc, secondPoint));
                    output.Add(code[i+22]); output.Add(code[i+23]);
                    // Together with the loop's i++, this skips all 24 matched instructions.
                    i += 23;
                    continue;
                }
                // Two consecutive m_visual.transform reads followed by a rotation getter become
                // one read, duplicated on the stack. The stack still holds transform then
                // rotation, as before.
                if (i + 6 < code.Count && MatchVisualTransform(code, i, visual, goTransform) &&
                    MatchVisualTransform(code, i + 3, visual, goTransform) &&
                    (GroundOp(code[i + 6], OpCodes.Callvirt, localRotation) || GroundOp(code[i + 6], OpCodes.Callvirt, rotation)))
                {
                    GroundRequireInterior(code, i, 7);
                    rotations++;
                    output.Add(code[i]); output.Add(code[i+1]); output.Add(code[i+2]);
                    output.Add(new CodeInstruction(OpCodes.Dup));
                    output.Add(code[i+6]);
                    i += 6;
                    continue;
                }
                output.Add(code[i]);
            }
            // Anything other than exactly one position site and seven rotation sites throws, so
            // Harmony keeps the method unpatched and the installer's catch block runs.
            if (points != 1 || rotations != 7)
                throw new InvalidOperationException("Unexpected ground reuse site counts: " + points + "/" + rotations);
            return output;
        }

        /// <summary>
        /// Lower-case hexadecimal SHA-256 of the method's IL bytes, the same format ExactMethod
        /// compares against.
        /// </summary>
        static string HashIL(MethodInfo m)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(m.GetMethodBody().GetILAsByteArray()))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Resolves the method by metadata token and checks its declaring type's full name, its
        /// name and that it has a body. It then requires an exact IL hash and no existing Harmony
        /// patches. Every mismatch throws, and each installer turns that into a skipped feature.
        /// </summary>
        static MethodInfo ExactMethod(Assembly assembly, int token, string typeName, string name, string sha)
        {
            var m = assembly.ManifestModule.ResolveMethod(token) as MethodInfo;
            if (m == null || m.DeclaringType.FullName != typeName || m.Name != name || m.GetMethodBody() == null)
                throw new InvalidOperationException("Unexpected method: " + typeName + "." + name);
            string actual;
            using (var hash = SHA256.Create())
                actual = BitConverter.ToString(hash.ComputeHash(m.GetMethodBody().GetILAsByteArray())).Replace("-", "").ToLowerInvariant();
            if (actual != sha) throw new InvalidOperationException("IL fingerprint mismatch: " + typeName + "." + name);
            var info = HarmonyLib.Harmony.GetPatchInfo(m);
            if (info != null && info.Owners.Count > 0) throw new InvalidOperationException("Existing patches: " + typeName + "." + name);
            return m;
        }

        /// <summary>
        /// Adds an early false return to Affects: it fires when, inside the outermost Members call
        /// after Index has run, a non-empty node lies outside the area. Members is wrapped to track
        /// nesting, and Concealed's call to Index is redirected so readiness is recorded.
        /// </summary>
        void InstallSpatialPrefilter(Assembly assembly)
        {
            try
            {
                var members = ExactMethod(assembly, 100677618, "PassiveTree.TreeAreas", "Members",
                    "8e56453c9c5d32d10619ae1d644d882cc7abaab5a3bf3d28215a9ec4f504bd43");
                var concealed = ExactMethod(assembly, 100673480, "PassiveTree.JewelReveal", "Concealed",
                    "84184d6d602dde566427e8cc6a56fd4aa84c94ace2ad3969d18890903076b0b1");
                indexMethod = ExactMethod(assembly, 100673486, "PassiveTree.JewelReveal", "Index",
                    "657a7d119aef0ea84cc9f922e59d1a21cbbc8dabd02523150efb3a0520a06f6f");
                var affects = ExactMethod(assembly, 100677615, "PassiveTree.TreeAreas", "Affects",
                    "30fbe33817d575eb9a2c695bcc6ae2279c4b2a5843f08b6feccdefa7f593f6f2");
                areaVisible = ExactMethod(assembly, 100677614, "PassiveTree.TreeAreas", "Visible",
                    "1c90b283cd4cb75610c56198cc5af344564aa452da8da619ac4b2b6824713bec");
                var ps = affects.GetParameters();
                if (!affects.IsStatic || affects.ReturnType != typeof(bool) || ps.Length != 2 || ps[0].ParameterType.IsValueType || ps[1].ParameterType.IsValueType)
                    throw new InvalidOperationException("Unexpected Affects signature");
                areaContains = ExactMethod(assembly, 100713495, ps[0].ParameterType.FullName, "Contains",
                    "a53d36eefd999cc6c24d5cef2e8f1081915dd6089e2fbfade05f2ed38dc143e1");
                nodeEmpty = ExactMethod(assembly, 100677660, "PassiveTree.Node", "get_Empty",
                    "6c2738a0a9e9d85c3994ea7cc3e51acbe54af866c24305eeeb1a00698dff6934");
                // These results are discarded. The methods are fingerprinted only so the prefilter
                // is not installed if any of them differ.
                ExactMethod(assembly, 100673483, "PassiveTree.JewelReveal", "PathHidden",
                    "b1f362e8a6e3c46c5d05c50a623a2de67a31bccd7c0b96f36bf598ae8b5e0a77");
                ExactMethod(assembly, 100687771, "PassiveTree.UI.TreeWindow", "HiddenEmpty",
                    "1fbe68a4538119b14c56241ae819466ad2022626e5382e949a78bb81e3bb1278");
                ExactMethod(assembly, 100677319, "PassiveTree.Subclasses", "get_Active",
                    "0d880a4aefe3f7923f82e855e2711ba2c316cfb775b4ca04edb4e829b2c650d9");
                ExactMethod(assembly, 100677318, "PassiveTree.Subclasses", "Find",
                    "8591b0a6ca3a14bdc51f0993f56443996721ec570a6f1724910099f8f033d1f2");
                if (areaContains.IsStatic || areaContains.ReturnType != typeof(bool) ||
                    areaContains.GetParameters().Length != 1 || nodeEmpty.IsStatic ||
                    nodeEmpty.ReturnType != typeof(bool) || nodeEmpty.GetParameters().Length != 0 ||
                    ps[1].ParameterType != nodeEmpty.DeclaringType)
                    throw new InvalidOperationException("Unexpected geometry or node signature");
                if (!members.IsStatic || !concealed.IsStatic || !indexMethod.IsStatic ||
                    indexMethod.ReturnType != typeof(void) || indexMethod.GetParameters().Length != 0)
                    throw new InvalidOperationException("Unexpected signatures");
                // The delegate is bound before Concealed is patched. Since only Concealed's call
                // site is redirected, calling it still runs the unpatched Index.
                originalIndex = (Action)Delegate.CreateDelegate(typeof(Action), indexMethod);
                areaHarmony = new HarmonyLib.Harmony("local.pov.performanceoptimizer.spatialprefilter");
                var bind = BindingFlags.Static | BindingFlags.NonPublic;
                // In Harmony, priority 800 runs this prefix before prefixes at default priority,
                // and 0 runs the finalizer after the others. Finalizers also run when Members
                // throws, so the depth count always unwinds.
                var scopePrefix = new HarmonyMethod(typeof(Plugin).GetMethod("AreaScopePrefix", bind)) { priority = 800 };
                var scopeFinal = new HarmonyMethod(typeof(Plugin).GetMethod("AreaScopeFinalizer", bind)) { priority = 0 };
                areaHarmony.Patch(members, prefix: scopePrefix, finalizer: scopeFinal);
                areaHarmony.Patch(concealed, transpiler: new HarmonyMethod(typeof(Plugin).GetMethod("AreaIndexTranspiler", bind)));
                areaHarmony.Patch(affects, transpiler: new HarmonyMethod(typeof(Plugin).GetMethod("SpatialTranspiler", bind)));
                areaInstalled = true; areaEnabled = true;
                Logger.LogInfo("Spatial Prefilter installed; enabled=" + areaEnabled);
            }
            catch (Exception e)
            {
                areaInstalled = areaEnabled = false;
                // areaHarmony may already own patches on Members or Concealed when a later Patch
                // call throws, so all of them are removed.
                if (areaHarmony != null) try { areaHarmony.UnpatchSelf(); } catch (Exception u) { Logger.LogError(u); }
                Logger.LogWarning("Spatial prefilter experiment skipped: " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Redirects the one call to Index inside Concealed to IndexWithinMembers. A count other
        /// than one aborts the patch.
        /// </summary>
        static IEnumerable<CodeInstruction> AreaIndexTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            var replacement = typeof(Plugin).GetMethod("IndexWithinMembers", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var c in code)
                if (c.opcode == OpCodes.Call && object.Equals(c.operand, indexMethod)) { c.operand = replacement; replaced++; }
            if (replaced != 1) throw new InvalidOperationException("Expected exactly one call to JewelReveal.Index, found " + replaced);
            return code;
        }

        /// <summary>
        /// __state records whether this call was counted, so the finalizer only decrements for
        /// calls that incremented.
        /// </summary>
        static void AreaScopePrefix(out bool __state)
        {
            var p = instance;
            __state = p != null && p.areaInstalled && Thread.CurrentThread.ManagedThreadId == p.mainThread;
            if (!__state) return;
            areaDepth++;
            areaIndexReady = false;
        }

        /// <summary>
        /// Clamped at zero; clearing the ready flag keeps an Affects call after Members has
        /// returned from prechecking.
        /// </summary>
        static void AreaScopeFinalizer(bool __state)
        {
            if (!__state) return;
            areaDepth = Math.Max(0, areaDepth - 1);
            areaIndexReady = false;
        }

        /// <summary>
        /// Index always runs exactly as before. Readiness is only marked at depth 1, so calls from
        /// nested Members or from outside Members never enable the precheck.
        /// </summary>
        static void IndexWithinMembers()
        {
            var p = instance;
            if (areaDepth != 1 || p == null || !p.areaInstalled)
            {
                originalIndex();
                return;
            }
            originalIndex();
            areaIndexReady = true;
        }

        /// <summary>
        /// All conditions must hold; any that fails sends Affects straight to its unchanged code.
        /// </summary>
        static bool MayPrecheck()
        {
            var p = instance;
            return p != null && p.areaInstalled && p.areaEnabled && areaDepth == 1 && areaIndexReady;
        }

        /// <summary>
        /// Locates the single Visible call and the single Contains call. It then checks that they
        /// form the sequence: load argument 1 and argument 0's Pr field and call Visible, branch if
        /// false, then argument 0's Contains on argument 1's Pos.
        /// </summary>
        static IEnumerable<CodeInstruction> SpatialTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            int visibleIndex = -1, containsIndex = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Call && object.Equals(code[i].operand, areaVisible))
                {
                    if (visibleIndex >= 0) throw new InvalidOperationException("Duplicate Visible call");
                    visibleIndex = i;
                }
                if (code[i].opcode == OpCodes.Callvirt && object.Equals(code[i].operand, areaContains))
                {
                    if (containsIndex >= 0) throw new InvalidOperationException("Duplicate Contains call");
                    containsIndex = i;
                }
            }
            if (visibleIndex < 3 || containsIndex != visibleIndex + 5 ||
                code[visibleIndex - 3].opcode != OpCodes.Ldarg_1 || code[visibleIndex - 2].opcode != OpCodes.Ldarg_0 ||
                code[visibleIndex - 1].opcode != OpCodes.Ldfld || (code[visibleIndex + 1].opcode != OpCodes.Brfalse && code[visibleIndex + 1].opcode != OpCodes.Brfalse_S) ||
                code[visibleIndex + 2].opcode != OpCodes.Ldarg_0 || code[visibleIndex + 3].opcode != OpCodes.Ldarg_1 ||
                code[visibleIndex + 4].opcode != OpCodes.Ldfld)
                throw new InvalidOperationException("Unexpected Affects instruction layout");
            var prField = code[visibleIndex - 1].operand as FieldInfo;
            var posField = code[visibleIndex + 4].operand as FieldInfo;
            // Pr must be a reference type because the inserted code tests it against null. Pos
            // must be exactly the type Contains takes.
            if (prField == null || prField.Name != "Pr" || prField.FieldType.IsValueType ||
                posField == null || posField.Name != "Pos" || posField.FieldType != areaContains.GetParameters()[0].ParameterType)
                throw new InvalidOperationException("Unexpected Affects fields");
            int start = visibleIndex - 3;
            // No instruction from the first load through Contains may be a branch target or a
            // block boundary, so every path into this region runs the inserted check first.
            for (int i = start; i <= containsIndex; i++)
                if (code[i].blocks.Count != 0 || code[i].labels.Count != 0)
                    throw new InvalidOperationException("Unexpected control flow in Affects");
            // Inserting 15 instructions can push short-branch targets out of their signed one-byte
            // range, so these short forms are widened to long forms.
            foreach (var c in code)
            {
                if (c.opcode == OpCodes.Br_S) c.opcode = OpCodes.Br;
                else if (c.opcode == OpCodes.Brfalse_S) c.opcode = OpCodes.Brfalse;
                else if (c.opcode == OpCodes.Brtrue_S) c.opcode = OpCodes.Brtrue;
                else if (c.opcode == OpCodes.Beq_S) c.opcode = OpCodes.Beq;
                else if (c.opcode == OpCodes.Bne_Un_S) c.opcode = OpCodes.Bne_Un;
            }
            var original = generator.DefineLabel();
            code[start].labels.Add(original);
            var flags = BindingFlags.Static | BindingFlags.NonPublic;
            // If prechecks are allowed, Pr is non-null, the node is not empty and Contains is
            // false, Affects returns false at once. Every other case jumps to the unchanged
            // sequence, which calls Contains again itself.
            var insert = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("MayPrecheck", flags)),
                new CodeInstruction(OpCodes.Brfalse, original),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, prField),
                new CodeInstruction(OpCodes.Brfalse, original),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Callvirt, nodeEmpty),
                new CodeInstruction(OpCodes.Brtrue, original),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldfld, posField),
                new CodeInstruction(OpCodes.Callvirt, areaContains),
                new CodeInstruction(OpCodes.Brtrue, original),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Ret)
            };
            code.InsertRange(start, insert);
            return code;
        }

        /// <summary>
        /// Like ExactMethod, but matches a method on a type nested in parent by its simple name.
        /// This is used for nested-type methods that get_Rules relies on.
        /// </summary>
        static MethodInfo VerifyPierceNested(Assembly a, int token, Type parent, string nested, string method, string sha)
        {
            var m = a.ManifestModule.ResolveMethod(token) as MethodInfo;
            if (m == null || m.DeclaringType.DeclaringType != parent || m.DeclaringType.Name != nested ||
                m.Name != method || m.GetMethodBody() == null || HashIL(m) != sha)
                throw new InvalidOperationException("Unexpected rule iterator IL: " + method);
            var info = HarmonyLib.Harmony.GetPatchInfo(m);
            if (info != null && info.Owners.Count > 0)
                throw new InvalidOperationException("Existing patches: " + method);
            return m;
        }

        /// <summary>
        /// Replaces Any with a direct scan of the stat set's rules list. It keeps cross-checking
        /// the scan against the unpatched Any and disables itself on the first difference.
        /// </summary>
        void InstallPierce(Assembly a)
        {
            try
            {
                var any = ExactMethod(a, 100675396, "PassiveTree.TargetPierce", "Any",
                    "13d44a6f62498f7fe61b425f9f602777bd08cb925e12febf9ed5b9aaab284f4f");
                var targeted = ExactMethod(a, 100675395, "PassiveTree.TargetPierce", "Targeted",
                    "5f7d5a84d499acd23893ca89d02ef3863069157a105038d68398d4a2b712b0a8");
                var rules = ExactMethod(a, 100677117, "PassiveTree.StatSet", "get_Rules",
                    "442e79f543be0dc651183d71f64f5c96831c51a212abdd8d1262a93f09006f51");
                ExactMethod(a, 100677116, "PassiveTree.StatSet", "SameSummaryRule",
                    "c34966506a33430700308f272646430a24b3f8ed77d37c648d5c949236a385b4");
                ExactMethod(a, 100677115, "PassiveTree.StatSet", "SameOvers",
                    "3937fccffde4ee266df05c1b563e172a54f691abe094961878702572502df182");
                ExactMethod(a, 100677114, "PassiveTree.StatSet", "SameGates",
                    "9c6d61b7335b5642b814decc407fa70c9213ef14e77e091691c4261ce6d16258");
                ExactMethod(a, 100677356, "PassiveTree.SubjectGroups", "Of",
                    "b753cded4fc6d44fe1c1f269e8f2bd0ee8e42e87ec086d08a93fa0496b7cd836");
                var statType = rules.DeclaringType;
                VerifyPierceNested(a, 100713246, statType, "<get_Rules>d__84", "MoveNext",
                    "10454202b4e0ba19cb38870c8d6c6a08f201e0290d0e1a9b7edd79e7779ff6af");
                VerifyPierceNested(a, 100713233, statType, "<>c__DisplayClass84_0", "<get_Rules>b__0",
                    "50c38ad96f82e11adcd2b8f66008a612b6068244276d6ec625efa52b2bbef9b5");
                // The raw list field is found by token and must be a List of a struct that has Key
                // and Overs fields.
                var rulesField = a.ManifestModule.ResolveField(67118672);
                if (rulesField == null || rulesField.DeclaringType != statType || rulesField.Name != "rules" ||
                    !rulesField.FieldType.IsGenericType ||
                    rulesField.FieldType.GetGenericTypeDefinition() != typeof(List<>))
                    throw new InvalidOperationException("Unexpected raw rule list");
                var listType = rulesField.FieldType;
                var ruleType = listType.GetGenericArguments()[0];
                var keyField = ruleType.GetField("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var oversField = ruleType.GetField("Overs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (!ruleType.IsValueType || keyField == null || oversField == null ||
                    !any.IsStatic || any.ReturnType != typeof(bool) || any.GetParameters().Length != 1 || any.GetParameters()[0].ParameterType != statType ||
                    !targeted.IsStatic || targeted.ReturnType != typeof(bool) || targeted.GetParameters().Length != 1 || targeted.GetParameters()[0].ParameterType != oversField.FieldType)
                    throw new InvalidOperationException("Unexpected rule signature");
                // The key is compared with ldc.i4, so only enums or integers no wider than 32 bits
                // are accepted; these all load as a 32-bit value.
                var keyType = keyField.FieldType.IsEnum ? Enum.GetUnderlyingType(keyField.FieldType) : keyField.FieldType;
                if (keyType != typeof(int) && keyType != typeof(uint) && keyType != typeof(short) && keyType != typeof(ushort) && keyType != typeof(byte) && keyType != typeof(sbyte))
                    throw new InvalidOperationException("Unexpected rule key type");
                // Owned by the stat type with visibility checks skipped, so the method can read
                // the private rules field directly.
                var fastAny = new DynamicMethod("PoVFastPierceAny", typeof(bool), new[] { typeof(object) }, statType, true);
                var il = fastAny.GetILGenerator();
                var list = il.DeclareLocal(listType);
                var index = il.DeclareLocal(typeof(int));
                var rule = il.DeclareLocal(ruleType);
                var loop = il.DefineLabel();
                var step = il.DefineLabel();
                var check = il.DefineLabel();
                var none = il.DefineLabel();
                // Emits: null input returns false; otherwise it walks the list by index and
                // returns true on the first rule whose key equals 65 and for which Targeted(Overs)
                // is true. If no rule matches, it returns false.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Brfalse, none);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, statType);
                il.Emit(OpCodes.Ldfld, rulesField);
                il.Emit(OpCodes.Stloc, list);
                il.Emit(OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Stloc, index);
                il.Emit(OpCodes.Br, check);
                il.MarkLabel(loop);
                il.Emit(OpCodes.Ldloc, list); il.Emit(OpCodes.Ldloc, index);
                il.Emit(OpCodes.Callvirt, listType.GetProperty("Item").GetGetMethod());
                il.Emit(OpCodes.Stloc, rule);
                // ldloca reads fields from the local copy of the struct instead of copying it
                // again.
                il.Emit(OpCodes.Ldloca, rule); il.Emit(OpCodes.Ldfld, keyField);
                il.Emit(OpCodes.Ldc_I4, 65);
                il.Emit(OpCodes.Bne_Un, step);
                il.Emit(OpCodes.Ldloca, rule); il.Emit(OpCodes.Ldfld, oversField);
                il.Emit(OpCodes.Call, targeted);
                il.Emit(OpCodes.Brfalse, step);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Ret);
                il.MarkLabel(step);
                il.Emit(OpCodes.Ldloc, index); il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Add);
                il.Emit(OpCodes.Stloc, index);
                il.MarkLabel(check);
                il.Emit(OpCodes.Ldloc, index); il.Emit(OpCodes.Ldloc, list);
                il.Emit(OpCodes.Callvirt, listType.GetProperty("Count").GetGetMethod());
                il.Emit(OpCodes.Blt, loop);
                il.MarkLabel(none);
                il.Emit(OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Ret);
                pierceRawAny = (Func<object, bool>)fastAny.CreateDelegate(typeof(Func<object, bool>));
                // A quick check of the emitted code before it is used: a null argument must give
                // false.
                if (pierceRawAny(null)) throw new InvalidOperationException("Null test failed");
                pierceHarmony = new HarmonyLib.Harmony("local.pov.performanceoptimizer.pierceany");
                var prefix = new HarmonyMethod(typeof(Plugin).GetMethod("PiercePrefix", BindingFlags.Static | BindingFlags.NonPublic));
                var postfix = new HarmonyMethod(typeof(Plugin).GetMethod("PiercePostfix", BindingFlags.Static | BindingFlags.NonPublic));
                pierceHarmony.Patch(any, prefix: prefix, postfix: postfix);
                pierceInstalled = pierceOn = true;
                // The first 32 main-thread calls after install run both paths and compare results.
                pierceChecksRemaining = 32;
                Logger.LogInfo("Pierce installed; original-result safety validation enabled.");
            }
            catch (Exception e)
            {
                pierceInstalled = pierceOn = false;
                if (pierceHarmony != null) try { pierceHarmony.UnpatchSelf(); } catch { }
                Logger.LogWarning("Pierce.Any skipped: " + e.Message);
            }
        }

        /// <summary>
        /// pierceFailed is never cleared, so after any failure Any runs unpatched for the rest of
        /// the session.
        /// </summary>
        void PierceFail(string reason)
        {
            pierceFailed = true;
            pierceOn = false;
            Logger.LogWarning("Pierce.Any disabled: " + reason);
        }

        /// <summary>
        /// __0 is Any's stat-set argument. __state 0 means nothing is being compared; 1 or 2
        /// records a fast result of false or true that the postfix checks. When returning false,
        /// the prefix supplies __result and Any's body is skipped.
        /// </summary>
        static bool PiercePrefix(object __0, ref bool __result, out int __state)
        {
            __state = 0;
            var p = instance;
            if (p == null || !p.pierceInstalled || !p.pierceOn || p.pierceFailed ||
                Thread.CurrentThread.ManagedThreadId != p.mainThread) return true;
            try
            {
                bool raw = pierceRawAny(__0);
                // The short-circuit means pierceSequence only advances once the 32 initial checks
                // are used up. The 33rd call gets sequence 1, and the 160th call, at sequence 128,
                // is checked again.
                if (p.pierceChecksRemaining > 0 || ++p.pierceSequence % 128L == 0L)
                {
                    if (p.pierceChecksRemaining > 0) p.pierceChecksRemaining--;
                    __state = raw ? 2 : 1;
                    return true;
                }
                __result = raw;
                return false;
            }
            catch (Exception e)
            {
                p.PierceFail(e.GetType().Name + ": " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Harmony runs the postfix even when the prefix skipped Any; state 0 marks those calls.
        /// Otherwise __result is the unpatched answer, compared against the fast answer encoded in
        /// state.
        /// </summary>
        static void PiercePostfix(bool __result, int __state)
        {
            if (__state == 0) return;
            var p = instance;
            if (p == null) return;
            if (__result != (__state == 2)) p.PierceFail("candidate differs from original");
        }

        /// <summary>
        /// Unpatch errors are logged, not rethrown, so teardown continues for the other feature
        /// sets.
        /// </summary>
        void SafeUnpatch(HarmonyLib.Harmony owner)
        {
            if (owner == null) return;
            try { owner.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); }
        }

        /// <summary>
        /// Only the instance that installed the patches tears them down. Flags are cleared before
        /// unpatching, and instance is cleared last, so any hook still called afterwards takes its
        /// pass-through path.
        /// </summary>
        void OnDestroy()
        {
            if (instance != this) return;
            groundOn = false; SafeUnpatch(groundHarmony);
            pierceOn = false; SafeUnpatch(pierceHarmony);
            terrainOn = false; terrainWaiting.Clear(); SafeUnpatch(terrainHarmony);
            areaEnabled = false; areaInstalled = false; SafeUnpatch(areaHarmony);
            instance = null;
        }
    }
}
