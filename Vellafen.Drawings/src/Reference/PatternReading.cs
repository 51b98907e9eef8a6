namespace Vellafen.Drawings.Reference;

using System;
using Vellafen.Drawings.Contracts;

/// <summary>
/// One step that turns exactly one <see cref="ReadingInputs"/> into one pattern's evidence.
/// </summary>
/// <param name="Deriver">The name of the recipe the production reads with.</param>
/// <param name="Write">
/// Writes the pattern's extracted components into the pattern, reading only the inputs.
/// </param>
public sealed record PatternReading(
    string Deriver,
    Action<ExtractedDrawingPattern, ReadingInputs> Write);
