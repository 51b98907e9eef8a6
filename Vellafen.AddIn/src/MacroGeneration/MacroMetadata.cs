using System;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// Metadata about a generated macro file.
/// </summary>
public class MacroMetadata
{
    /// <summary>
    /// Full path to the .bas file.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Name of the .bas file (without path).
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Macro name embedded in the VBA code.
    /// </summary>
    public required string MacroName { get; init; }

    /// <summary>
    /// Date the file was created.
    /// </summary>
    public DateTime CreatedDate { get; init; }

    /// <summary>
    /// Date the file was last changed.
    /// </summary>
    public DateTime ModifiedDate { get; init; }

    /// <summary>
    /// Size of the .bas file in bytes.
    /// </summary>
    public long SizeBytes { get; init; }
}
