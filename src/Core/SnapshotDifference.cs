namespace BuildPieceSwap.Core
{
    /// <summary>
    /// The first field in which a placed piece differs from its catalogue snapshot. Catalog turns a
    /// value into the text key "snapshot_" + its lower-case name.
    /// </summary>
    public enum SnapshotDifference { None, Identity, Safety, Anchors, Geometry, Network, Recipe }
}
