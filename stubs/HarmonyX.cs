// Stand-in for HarmonyX, BepInEx's fork of Harmony: the one member Plugin.cs calls that the real Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
