using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// What taking back a failed automatic definition did: the dimensions and relations it removed, the relations it put back,
/// and what it could not restore.
/// </summary>
internal sealed record SketchRestore(int DimensionsRemoved, int RelationsRemoved, int RelationsPutBack, IReadOnlyList<string> NotRestored)
{
    /// <summary>
    /// True only when every item was restored; a single entry in NotRestored means the sketch
    /// differs from its snapshot.
    /// </summary>
    internal bool Complete => NotRestored.Count == 0;
}
