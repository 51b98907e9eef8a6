using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>One review run: the answer and what was written, when the reply carries the drawing back.</summary>
internal sealed record DrawingReview(DrawingsToolAnswer Answer, ReviewSheetOutcome? Outcome);
