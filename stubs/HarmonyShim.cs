// Shim for Lib.Harmony: the plugin calls Harmony.UnpatchSelf(), which the plugin loader's Harmony
// build has and Lib.Harmony lacks. It hands on to Lib.Harmony, removing only this id's patches.
namespace HarmonyLib
{
    static class HarmonyShim
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
