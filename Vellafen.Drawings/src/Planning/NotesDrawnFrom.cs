using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

/// <summary>What the gate had in hand when it decided the part-in-hand's notes.</summary>
/// <remarks>
/// The reference's name, its read sheet, the company standard, the part as drawn and what its
/// charter proved about its hand.
/// </remarks>
public sealed record NotesDrawnFrom(
    string Reference,
    ReferenceSheet Sheet,
    CompanyDrawingStandard Standard,
    DrawnModel Drawn,
    HandProof Hand);
