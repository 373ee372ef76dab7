namespace BuildPieceSwap.Core
{
    public enum StructuralComponent
    {
        Piece, WearNTear, ZNetView, MaterialValues, MaterialNotifier, RandomRotation, MeshCombine, UnknownBehaviour,
        Transform, Collider, MeshFilter, MeshRenderer, LodGroup, ParticleSystem, ParticleRenderer, OtherNative
    }

    public static class StructuralComponents
    {
        /// <summary>
        /// The wet object only counts as visual when it lies strictly below the piece root and holds
        /// neither colliders nor snap points.
        /// </summary>
        public static bool WetBranchIsVisual(bool belowRoot, bool hasColliders, bool hasSnapPoints) =>
            belowRoot && !hasColliders && !hasSnapPoints;

        /// <summary>
        /// Null when the component is allowed where it stands, else the short reason that is put
        /// before its type name.
        /// </summary>
        public static string Rejection(StructuralComponent kind, bool onRoot, bool inFragment, bool hierarchySpecific, bool inVisualWet)
        {
            switch (kind)
            {
                case StructuralComponent.Piece:
                case StructuralComponent.WearNTear:
                case StructuralComponent.ZNetView:
                    return onRoot ? null : "piece component below the root";
                case StructuralComponent.MeshCombine:
                case StructuralComponent.RandomRotation:
                    return hierarchySpecific ? "visual behaviour over colliders or snap points" : null;
                case StructuralComponent.UnknownBehaviour:
                    return inFragment || inVisualWet ? null : "unknown behaviour";
                case StructuralComponent.OtherNative:
                    return inFragment || inVisualWet ? null : "unsupported native component";
                default:
                    return null;
            }
        }
    }
}
