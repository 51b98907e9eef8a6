namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// What the 3D model contributes to one run - its face, edge, feature, hole and component
/// counts, whether the read was truncated, its diagnostics, and a fingerprint of the model.
/// </summary>
public sealed record ProgramModelRead(
    int Faces,
    int Edges,
    int Features,
    int Holes,
    int Components,
    bool Truncated,
    List<string> Diagnostics)
{
    /// <summary>
    /// These are init-only outside the positional set, so a read built without them leaves them at
    /// zero or null.
    /// </summary>
    public int Cylinders { get; init; }
    public int AngledFaces { get; init; }
    public string? Fingerprint { get; init; }
}
