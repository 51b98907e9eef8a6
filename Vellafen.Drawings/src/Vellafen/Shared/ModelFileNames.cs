using System;
using System.IO;

namespace Vellafen.Shared;

/// <summary>
/// What a bare model file name is: a single file name, no folder, no invalid characters.
/// </summary>
public static class ModelFileNames
{
    /// <summary>Longest file name taken.</summary>
    public const int MaxLength = 255;

    /// <summary>True when the name is a file name alone — no separators, no invalid characters, not only dots.</summary>
    public static bool IsBare(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName)
        && fileName.Length <= MaxLength
        && fileName.IndexOfAny(Separators) < 0
        && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && fileName.Trim('.').Length > 0;

    /// <summary>True when the name is a bare SolidWorks part or assembly file name.</summary>
    public static bool IsModel(string? fileName) =>
        IsBare(fileName) && DrawingReferenceKinds.PairsWithADrawing(fileName);

    /// <summary>True when the name is a bare SolidWorks assembly file name.</summary>
    public static bool IsAssembly(string? fileName) =>
        IsModel(fileName)
        && string.Equals(Path.GetExtension(fileName), ".sldasm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both separators are refused on every platform, whatever the platform's invalid-character
    /// list holds.
    /// </summary>
    private static readonly char[] Separators = { '/', '\\' };
}
