// Stand-in for the member the loader's own Harmony build adds: UnpatchSelf removes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
