// Stand-in for HarmonyX's Harmony.UnpatchSelf (not HarmonyX's code): Lib.Harmony has no such member,
// and removing the patches made under this instance's id is the same thing.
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
