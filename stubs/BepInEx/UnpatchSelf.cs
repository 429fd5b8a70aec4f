// Stand-in for the loader's Harmony build (HarmonyX), whose UnpatchSelf the plugin calls; the real
// Lib.Harmony package does the work.
namespace HarmonyLib {
    public static class HarmonyXExtensions {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
