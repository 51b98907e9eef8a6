namespace Vellafen.FeatureEngine.Operations.Shared;

using Vellafen.FeatureEngine.Base;

/// <summary>
/// A revolve feature's variant. Boss and cut revolves share their code paths, and this record holds what differs
/// between them:
///
/// - <b>Boss</b>: FeatureRevolve2 with Merge = True adds material.
/// - <b>Cut</b>: FeatureRevolve2 removes material; the swept volume must overlap an existing body or there is
///   nothing to cut.
///
/// - `Noun`: the English noun for the feature, used in its messages.
/// - `FeatureLabel`: the human-readable tree label ("Revolve" / "Revolve Cut").
/// - `ExtraFailureCauses`: the cut-specific "does not intersect any solid material" line; a boss has none.
/// </summary>
public sealed record RevolveVariant(
    string ToolName,
    bool IsCut,
    string Noun,
    string FeatureLabel,
    IReadOnlyList<string> ExtraFailureCauses)
{
    /// <summary>
    /// A boss has no extra failure causes, so its list is empty rather than null and callers can
    /// enumerate it directly.
    /// </summary>
    public static readonly RevolveVariant Boss = new(
        ToolName: "create_revolve_boss",
        IsCut: false,
        Noun: "revolve",
        FeatureLabel: "Revolve",
        ExtraFailureCauses: Array.Empty<string>());

    /// <summary>
    /// The cut's extra cause explains a failure a boss cannot have: a cut whose swept volume misses
    /// every body removes nothing.
    /// </summary>
    public static readonly RevolveVariant Cut = new(
        ToolName: "create_revolve_cut",
        IsCut: true,
        Noun: "revolved cut",
        FeatureLabel: "Revolve Cut",
        ExtraFailureCauses:
        [
            "The revolved profile does not intersect any solid material: a revolved CUT removes material, "
          + "so the swept volume must overlap an existing body.",
        ]);

    /// <summary>
    /// A cut reports RemovesMaterial and a boss AddsMaterial; this follows IsCut alone, so a new
    /// variant only needs the flag set correctly.
    /// </summary>
    public GeometricEffect Effect => IsCut ? GeometricEffect.RemovesMaterial : GeometricEffect.AddsMaterial;

    /// <summary>FeatureRevolve2's Merge argument: True for a boss (fuse with any existing body), False for a cut.</summary>
    public bool HonoursMerge => !IsCut;

    /// <summary>The API call named in the feature's own tool/error text.</summary>
    public string ApiCall => IsCut ? "FeatureRevolve2 (cut)" : "FeatureRevolve2";
}
