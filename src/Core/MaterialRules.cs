/*
 * True when the names match exactly and the actual world level is at least the required one.
 */
namespace BuildPieceSwap.Core
{
    public static class MaterialRules
    {
        public static bool Matches(string actualName, int actualWorldLevel, string requiredName, int worldLevel) =>
            actualName == requiredName && actualWorldLevel >= worldLevel;
    }
}
