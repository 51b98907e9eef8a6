using System.Collections.Generic;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// How a set's reference files were read: how many were typed, and the ones that still need
/// their parts read.
/// </summary>
internal sealed record UntypedReferencePass(
    int Typed,
    IReadOnlyList<string> NeedTheirParts)
{
    /// <summary>A turn with no references to read.</summary>
    public static readonly UntypedReferencePass Nothing = new(0, System.Array.Empty<string>());
}
