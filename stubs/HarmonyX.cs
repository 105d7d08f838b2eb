// Stand-in for HarmonyX's Harmony.UnpatchSelf(): Lib.Harmony has UnpatchAll(id) instead.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
