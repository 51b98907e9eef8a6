namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// What part of a model a topology read covers: one component (by instance name), one body (by its
/// index) and one face type; an unset field covers everything. Names and types match ignoring case.
/// </summary>
public readonly record struct BodyTopologyScope(string? ComponentName, int? BodyIndex, string? FaceType)
{
    public static BodyTopologyScope Everything => new(null, null, null);

    public bool ScopesComponents => !string.IsNullOrWhiteSpace(ComponentName);

    public bool ScopesBodies => BodyIndex is not null;

    public bool ScopesFaceTypes => !string.IsNullOrWhiteSpace(FaceType);

    public bool IsScoped => ScopesComponents || ScopesBodies || ScopesFaceTypes;

    public bool IncludesComponent(string? componentName) =>
        string.IsNullOrWhiteSpace(ComponentName)
        || string.Equals(ComponentName, componentName, StringComparison.OrdinalIgnoreCase);

    public bool IncludesBodyIndex(int bodyIndex) => BodyIndex is null || BodyIndex == bodyIndex;

    public bool IncludesFaceType(string? faceType) =>
        string.IsNullOrWhiteSpace(FaceType)
        || string.Equals(FaceType, faceType, StringComparison.OrdinalIgnoreCase);
}
