/*
 * Layout math that puts hover icons to the right of a bar, one cell plus a gap per slot.
 */
namespace BuildPieceSwap.Core
{
    public static class HoverLayout
    {
        public static (float X, float Top) Anchor(float barRight, float barBottom, float barTop, float cell, float gap) =>
            (barRight + gap, (barBottom + barTop + cell) / 2);
        public static float IconCenterX(int slot, float cell, float gap) => cell / 2 + slot * (cell + gap);
        public static float TextTop(float cell, float gap) => -cell - gap;
    }
}
