/*
 * Stand-in for the one member of HarmonyX (the Harmony fork the BepInEx loader ships) that the
 * plug-in calls and Lib.Harmony lacks: UnpatchSelf removes every patch made under this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
