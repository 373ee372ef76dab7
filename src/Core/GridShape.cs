/*
 * Snaps coordinates to an integer grid of 1e-5 units and compares point sets as lines or flat
 * rectangles, chosen by a policy string. It also gives the offset between the minimum corners of
 * two sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildPieceSwap.Core
{
    public readonly struct GridPoint
    {
        public readonly long X, Y, Z;
        public GridPoint(double x, double y, double z) { X = Quantize(x); Y = Quantize(y); Z = Quantize(z); }
        /// <summary>
        /// 1.25 becomes 125000. The checked cast throws OverflowException when the scaled value is
        /// outside the range of long.
        /// </summary>
        static long Quantize(double value) => checked((long)Math.Round(value * 100000));
        internal long Axis(int axis) => axis == 0 ? X : axis == 1 ? Y : Z;
    }

    public static class GridShape
    {
        /// <summary>
        /// Subtracts the target's per-axis minimum from the source's and converts back to units.
        /// Each axis minimum is taken on its own, so the corner need not be an actual point. Empty
        /// input throws.
        /// </summary>
        public static GridPoint PivotOffset(IEnumerable<GridPoint> source, IEnumerable<GridPoint> target)
        {
            var from = source.ToArray(); var to = target.ToArray();
            return new GridPoint((from.Min(p=>p.X)-to.Min(p=>p.X))/100000.0,(from.Min(p=>p.Y)-to.Min(p=>p.Y))/100000.0,(from.Min(p=>p.Z)-to.Min(p=>p.Z))/100000.0);
        }
        /// <summary>
        /// Either side having fewer than two points, or an unknown policy, gives false.
        /// "space-line" needs the same sorted endpoints and both sets collinear. "space-rect" needs
        /// identical bounds, while "offset-rect" needs only equal extents on each axis.
        /// </summary>
        public static bool Matches(IEnumerable<GridPoint> left, IEnumerable<GridPoint> right, string policy)
        {
            GridPoint[] a = left.OrderBy(p=>p.X).ThenBy(p=>p.Y).ThenBy(p=>p.Z).ToArray();
            GridPoint[] b = right.OrderBy(p=>p.X).ThenBy(p=>p.Y).ThenBy(p=>p.Z).ToArray();
            if (a.Length < 2 || b.Length < 2) return false;
            if (policy == "space-line") return a[0].Equals(b[0]) && a[a.Length-1].Equals(b[b.Length-1]) && Line(a) && Line(b);
            if (policy != "space-rect" && policy != "offset-rect") return false;
            long[] amin=Bounds(a,false), amax=Bounds(a,true), bmin=Bounds(b,false), bmax=Bounds(b,true);
            bool sameShape = policy == "offset-rect"
                ? Enumerable.Range(0, 3).All(i => amax[i]-amin[i] == bmax[i]-bmin[i])
                : amin.SequenceEqual(bmin) && amax.SequenceEqual(bmax);
            return sameShape && Rectangle(a,amin,amax) && Rectangle(b,bmin,bmax);
        }
        static long[] Bounds(GridPoint[] points, bool maximum) => Enumerable.Range(0,3)
            .Select(axis => maximum ? points.Max(p=>p.Axis(axis)) : points.Min(p=>p.Axis(axis))).ToArray();
        /// <summary>
        /// Checks collinearity with exact integer cross-product equalities. Coincident endpoints
        /// are rejected.
        /// </summary>
        static bool Line(GridPoint[] points)
        {
            GridPoint start = points[0], end = points[points.Length-1];
            long dx=end.X-start.X, dy=end.Y-start.Y, dz=end.Z-start.Z;
            if (dx==0 && dy==0 && dz==0) return false;
            return points.All(p=>(p.Y-start.Y)*dx==(p.X-start.X)*dy && (p.Z-start.Z)*dx==(p.X-start.X)*dz && (p.Z-start.Z)*dy==(p.Y-start.Y)*dz);
        }
        /// <summary>
        /// Needs exactly two axes that vary, so the set is flat in the third, and a point on each
        /// of the four corners. Interior and edge points are not checked.
        /// </summary>
        static bool Rectangle(GridPoint[] p, long[] minimum, long[] maximum)
        {
            int[] varying = Enumerable.Range(0,3).Where(i=>minimum[i]!=maximum[i]).ToArray();
            if (varying.Length != 2) return false;
            foreach (long u in new[]{minimum[varying[0]],maximum[varying[0]]})
                foreach (long v in new[]{minimum[varying[1]],maximum[varying[1]]})
                    if (!p.Any(q=>q.Axis(varying[0])==u && q.Axis(varying[1])==v)) return false;
            return true;
        }
    }
}
