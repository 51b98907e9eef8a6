using System.Collections.Generic;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A reference's own question, lifted off the bus for the pane.
/// </summary>
internal sealed record ReferenceTypeQuestion(string OptionId, string FileName, IReadOnlyList<string> Choices);

/// <summary>
/// What the engineer chose.
/// </summary>
internal sealed record ReferenceTypeAnswer(string OptionId, string PartType);

/// <summary>
/// One picked reference whose type the engineer may be asked about.
///
/// ArtifactId is what this analysis believes is on the reference right now:
/// empty for a new one. An answer echoes it, so an answer that arrives late
/// still applies to the reference whose question is on the page.
/// </summary>
internal sealed record PickToType(
    string OptionId,
    string FileName,
    string ArtifactId,
    string ModelFileName,
    string Fingerprint,
    ReferenceTypeCheck Check)
{
    /// <summary>True when the entry is one the bus has to answer.</summary>
    public bool Asks => Check.State == "asked";

    /// <summary>
    /// The entry as the surface held it.
    /// </summary>
    public HeldReference AsHeld() => new(ArtifactId, FileName, PairId, Fingerprint);

    /// <summary>
    /// The pairing that picked this reference sent it. Null for one the
    /// engineer picked for itself.
    /// </summary>
    public string? PairId { get; init; }

    /// <summary>
    /// True when the engineer's type on this reference was sent by the pick
    /// being analysed, which is the one that creates the reference.
    /// </summary>
    public bool SentByThisPick { get; init; }
}

/// <summary>
/// A picked reference that carries a type the engineer gave it. 'ByTheEngineer'
/// is true when the pairing that picked it sent the type WITH the reference.
/// </summary>
internal sealed record TypedPick(PickToType Pick, string PartType, bool ByTheEngineer);
