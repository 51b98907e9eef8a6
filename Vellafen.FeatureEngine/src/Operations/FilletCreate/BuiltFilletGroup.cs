namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// One fillet group the host built: its current name and the edge count of its
/// current Edges container after the build.
/// </summary>
/// <param name="FeatureName">The feature's current name, e.g. <c>Fillet1</c>.</param>
/// <param name="EdgeCount">The edge count of its current Edges container.</param>
internal sealed record BuiltFilletGroup(string FeatureName, int EdgeCount);
