using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>The one drawing reviewing runs off: its finding, its rules, its outlines, the basis.</summary>
internal sealed record ChosenReference(
    ReferencePrecedent Precedent,
    DrawingDocumentModel? Document,
    byte[]? Render,
    ReviewBasis? Basis,
    CompanyDrawingStandard? RulesFrom,
    string? StandardName,
    string? PartType,
    bool AttachedToTheChat,
    bool Read)
{
    /// <summary>How the reference relates to the model being reviewed.</summary>
    public ReferenceRelation Relation => Precedent.Relation;

    /// <summary>Neither kind fit; the precedent is still carried, so the reason is not lost.</summary>
    public static ChosenReference Nothing(ReferencePrecedent precedent, ReviewBasis? basis = null)
        // Not read when the basis is unavailable: nothing ran at all.
        => new(precedent, null, null, basis, null, null, null, false, basis?.Kind != "unavailable");

    /// <summary>A reference whose finding is not read.</summary>
    public static ChosenReference Unread(ReferencePrecedent precedent)
        => new(precedent, null, null, null, null, null, null, false, false);
}

/// <summary>What reviewing found to run off, with the tool's reason for it.</summary>
internal sealed record ChoiceBasis(ReviewBasis Basis, ReferenceCandidate? Candidate);
