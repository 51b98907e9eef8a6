namespace Vellafen.Drawings.Execution;

/// <summary>
/// The version of the build that made a drawing; never blank.
/// </summary>
public sealed record DrawingBuildVersion
{
    public DrawingBuildVersion(string value)
    {
        // Blank or whitespace versions throw here, so every instance holds a non-blank value.
        Value = !string.IsNullOrWhiteSpace(value) ? value
            : throw new ArgumentException("a drawing is stamped with the version of the build that made it", nameof(value));
    }

    public string Value { get; }
}

/// <summary>
/// The writer's name on a drawing's sheet format.
/// </summary>
public sealed class DrawingProvenanceStamp
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create a stamp; the value is not
    /// checked.
    /// </summary>
    internal DrawingProvenanceStamp(string value) => Value = value;
    public string Value { get; }
}
