// Stand-in for the loader's Harmony build's UnpatchSelf, missing from Lib.Harmony 2.4.3 (own code).
namespace HarmonyLib
{
    public static class UnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
