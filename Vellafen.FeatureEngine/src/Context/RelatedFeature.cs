using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>A feature with its place in the model's dependency graph — what it belongs to, at what distance.</summary>
public sealed record RelatedFeature(
    string Name,
    string TypeName,
    bool IsSketch,
    int Depth,
    string Via = "");
