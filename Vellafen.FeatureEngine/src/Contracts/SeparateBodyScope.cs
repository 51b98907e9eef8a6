namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The shared wording for a criterion two tools disagree over, so their descriptions
/// and error messages announce one rule in one spelling. A literal repeated per tool
/// stops being one rule the moment a third tool copies it.
/// </summary>
public static class SeparateBodyScope
{
    /// <summary>
    /// When several bodies belong in one part file rather than in separate parts.
    /// </summary>
    public const string OnlyInOnePartFile =
        "Only for a brief that asks for ONE part file holding several bodies; "
        + "a product of separate parts is built as part files inserted into an assembly.";
}
