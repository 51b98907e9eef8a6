namespace Vellafen.FeatureEngine.Base;

/// <summary>Feature type names the host reports for pattern features, and the tool that edits them.</summary>
public static class FeatureTypeNames
{
    public const string CircularPattern = "CirPattern";
    public const string LinearPattern = "LPattern";
    public const string EditPatternVerb = "edit_pattern";
}
