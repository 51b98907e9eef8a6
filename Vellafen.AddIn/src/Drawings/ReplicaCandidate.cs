namespace Vellafen.AddIn.Core.Drawings
{
    using Vellafen.Drawings.Replica;

    /// <summary>
    /// A model path with the replica stored for it and, where the drawing no
    /// longer references it, the notice saying why. Unreferenced is null for
    /// a candidate the drawing still names.
    /// </summary>
    public sealed record ReplicaCandidate(
        string ModelPath, StoredReplica Stored, ReplicaNotice? Unreferenced)
    {
        /// <summary>
        /// Empty rather than null for a candidate the drawing still names, so callers can show it
        /// without a check.
        /// </summary>
        public string Reason => Unreferenced?.Reason ?? "";
    }
}
