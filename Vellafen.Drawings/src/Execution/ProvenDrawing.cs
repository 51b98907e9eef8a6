using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A file on disk that VELLAFEN's own record says it wrote as a drawing of a particular model: the
/// path the drawing was written to, the SHA256 of the bytes put there, and the model it was
/// generated from.
/// </summary>
public sealed class ProvenDrawing
{
    internal ProvenDrawing(string path, string sha256, string model)
    {
        // Built only inside this assembly, so a ProvenDrawing comes from VELLAFEN's own record
        // rather than from a caller.
        Path = path;
        Sha256 = sha256;
        Model = model;
    }

    public string Path { get; }
    public string Sha256 { get; }

    /// <summary>
    /// The model the drawing was generated from.
    /// </summary>
    public string Model { get; }

    /// <summary>Whether the drawing is one made of this model, by document path comparison.</summary>
    internal bool Draws(string modelPath) => DocumentPath.Same(Model, modelPath);
}
