/*
 * Index and fade math for a carousel that shows up to three entries, starting at the current one.
 */
using System;

namespace BuildPieceSwap.Core
{
    public static class CarouselRules
    {
        /// <summary>
        /// For current 4, slot 2 and count 5 this gives 1; a slot beyond three or beyond count
        /// gives -1.
        /// </summary>
        public static int FollowingIndex(int current, int slot, int count) =>
            count <= 0 || slot < 0 || slot >= Math.Min(3, count) ? -1 : (current + slot) % count;
        public static float Opacity(int slot, float progress, float nextStart, float nextEnd, float lastStart)
        {
            float t = Math.Max(0, Math.Min(1, progress));
            return slot == 0 ? 1 : slot == 1 ? nextStart + (nextEnd-nextStart)*t : lastStart * (1 - t);
        }
    }
}
