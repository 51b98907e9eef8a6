namespace Vellafen.AddIn.Core.Drawings
{
    using Vellafen.Drawings.Replica;

    /// <summary>
    /// A reference the drawing recorded and the ask left behind, with the
    /// notice that names it as out of use.
    /// </summary>
    public sealed record UnusedReference(string Reference, ReplicaNotice Why);
}
