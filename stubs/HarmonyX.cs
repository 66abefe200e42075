// Stand-in for the one call of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks:
// UnpatchSelf hands on to Lib.Harmony's UnpatchAll with this instance's id.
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
