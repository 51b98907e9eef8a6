namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Nodes of the feature tree that hold or present other nodes (folders, the origin, lights and
/// cameras) rather than being features a caller would name.
/// </summary>
public static class FeatureTreeScaffold
{
    private static readonly HashSet<string> SceneNodeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "DetailCabinet", "OriginProfileFeature", "MateGroup", "AmbientLight", "DirectionLight",
        "PointLight", "SpotLight", "CameraFeature",
    };

    public static bool IsContainerOrSceneNode(string? typeName) =>
        !string.IsNullOrWhiteSpace(typeName)
        && (typeName!.EndsWith("Folder", StringComparison.OrdinalIgnoreCase) || SceneNodeTypes.Contains(typeName));
}
