using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What a view of the sheet is drawn of, and where it is in that: the model the sketches
/// and the annotations belong to and the replica reads them from. Discovered from the
/// references rather than declared, because the document's own list of the models it
/// refers to holds names rather than paths almost everywhere, and a path it does hold
/// for several rather than naming the one each view is of.
/// </summary>
internal abstract record ReplicaViewModel
{
    /// <summary>The view holds the whole of its model, so the sheet is the model's.</summary>
    public sealed record TheSheet : ReplicaViewModel;

    /// <summary>
    /// A view of another model, with the model open and its configuration shown as only the
    /// view was, so what is read down to are that view's sketches and not another's: open, the
    /// file's last configuration shows everything, at the depth no flat pattern is only
    /// required of.
    /// </summary>
    public sealed record Drawn(IModelDoc2 Doc, string? Configuration) : ReplicaViewModel;
}
