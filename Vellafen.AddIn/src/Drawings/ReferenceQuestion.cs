using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One pair the part holds no partner for — what the engineer is asked
/// to resolve. <c>ArtifactId</c> may be the standard id the marker
/// carries or, for a file made before the marker existed, the part
/// path recorded in the manifest; either names what to look up when the
/// part is loaded to pick the pair again.
/// </summary>
internal sealed record HeldReference(string ArtifactId, string DisplayName, string PairId, string Fingerprint);

/// <summary>
/// One standard drawing the part could still use, named by the standard
/// it follows. <c>OptionId</c> is the name the caller will send back.
/// </summary>
internal sealed record ReferenceOption(string OptionId, string DrawingPath, StandardReferencePair Pair)
{
    /// <summary>bare file name, for building display names</summary>
    public string FileName => System.IO.Path.GetFileName(DrawingPath);
}

/// <summary>
/// The part's questions: how each held reference might be dealt with,
/// and into what. <c>HeldPickedAgain</c> names references whose live
/// ids did not match their stored fingerprint.
/// </summary>
internal sealed record ReferenceQuestion(
    string PartType,
    IReadOnlyList<HeldReference> Held,
    IReadOnlyList<ReferenceOption> Options)
{
    /// <summary>held references picked again; empty unless set</summary>
    public IReadOnlyList<string> HeldPickedAgain { get; init; } = System.Array.Empty<string>();
}
