// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the loader's HarmonyX offers and Lib.Harmony
// lacks; the patching itself is Lib.Harmony's.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
