// Stand-in for HarmonyX's Harmony.UnpatchSelf() (BepInEx's Harmony fork): Lib.Harmony 2.4.3 lacks it, so this
// extension removes every patch made under the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes all patches this Harmony instance made (and none of other ids).
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
