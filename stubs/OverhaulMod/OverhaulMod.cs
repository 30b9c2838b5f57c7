/*
 * Stand-in for the overhaul mod, the plugin's hard dependency: a plugin under its GUID and the
 * version the plugin supports. It holds none of the mod's code, so the pierce and spatial
 * installers skip on its assembly.
 */
using BepInEx;

namespace OverhaulMod
{
    [BepInPlugin("treextr.pathofvalheiman", "Overhaul mod stand-in", "7.5.7")]
    public sealed class OverhaulModPlugin : BaseUnityPlugin { }
}
