using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Model handle(s) proven by a targetRef. Assembly targets retain the top
/// document separately from the document containing the edited component.
/// </summary>
public sealed record CadResolvedTarget(
    CadTargetRef Reference,
    IModelDoc2 TopDocument,
    IModelDoc2 TargetDocument,
    IComponent2? Component,
    IFeature Feature,
    IFeature? SketchFeature,
    IFeature? AssemblyFeature,
    IFeature? AssemblySketchFeature,
    // Pid-verified assembly entity (see targetContext.AssemblyEntityByPid).
    // Null on a legacy ref captured without a PID.
    object? AssemblyEntity,
    // When non-null: the caller's feature_name did NOT match and
    // ResolveNameCorrected fuzzy-matched to Reference.OwningFeature
    // (reported by bridge.py's ReferenceMatcher). that can be a DIFFERENT
    // feature than the one asked for — Reference/the handles are the
    // corrected one; this carries the original passed-in name so the verb
    // result can surface a warning instead of silently editing the wrong
    // thing. Null means the name was an exact, unambiguous hit.
    string? NameCorrectedFrom = null)
{
    /// <summary>
    /// Non-null exactly when a name correction happened (i.e. the feature
    /// that will actually be edited is NOT what was literally asked for).
    /// </summary>
    public string? NameCorrectionWarning => NameCorrectedFrom == null
        ? null
        : $"Fuzzy-matched '{NameCorrectedFrom}' → '{Reference.OwningFeature}'. That is a DIFFERENT feature " +
          "from the name you sent — confirm it is the one you meant, and use the exact name on future calls.";
}
