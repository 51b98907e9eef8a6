/*
 * Turns a parsed scale spec into one uniform Scale feature through the hooks FeatureOperatorBase
 * defines. ValidateSpec rejects non-positive factors, CheckPreconditions requires an open part or
 * assembly and, in an assembly, a component path, and PrepareSelection does nothing. ExecuteCore
 * enters an edit scope on the target part, records the feature count, calls InsertScale and builds
 * the user-facing result from the new feature. VerifyResult passes that result through unchanged.
 * The expected material effect and the expected volume ratio are computed from the factor alone
 * and are also exposed through public wrappers.
 */
using System;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ScalePart;

/// <summary>
/// Native operator for scale_part: inserts a uniform Scale feature into the
/// active part, or into the part of the component named by ComponentPath when
/// the active document is an assembly.
/// </summary>
public sealed class ScalePartExecutor : FeatureOperatorBase<ScalePartSpec>
{
    /// <summary>
    /// Public pass-throughs so code outside the class hierarchy can read the same expectations the
    /// protected overrides return.
    /// </summary>
    public GeometricEffect ExpectedEffectForPublic(ScalePartSpec s) => ExpectedEffectFor(s);
    public GeometryValueExpectation? ExpectedValueOutcomePublic(ScalePartSpec s) => ExpectedValueOutcome(s);

    /// <summary>
    /// InsertScale scales every axis by the SAME factor, so the body's volume is the factor cubed.
    /// </summary>
    public const double VolumeRatioRelativeTolerance = 0.02;

    /// <summary>
    /// A factor of 2 yields AddsMaterial, 0.5 yields RemovesMaterial, and exactly 1.0 yields None.
    /// </summary>
    protected override GeometricEffect ExpectedEffectFor(ScalePartSpec spec) =>
        spec.ScaleFactor > 1.0 ? GeometricEffect.AddsMaterial
        : spec.ScaleFactor < 1.0 ? GeometricEffect.RemovesMaterial
        : GeometricEffect.None;

    protected override GeometryValueExpectation? ExpectedValueOutcome(ScalePartSpec spec)
    {
        // Volume grows with the cube of a uniform factor: 2 gives 8, 0.5 gives 0.125, and 1.5
        // gives 3.375. The 0.02 tolerance is passed as the relative allowance around that ratio.
        double ratio = Math.Pow(spec.ScaleFactor, 3);
        return new GeometryValueExpectation(
            GeometryValueMetric.VolumeRatio, ratio, VolumeRatioRelativeTolerance,
            $"scale_part ×{spec.ScaleFactor} ⇒ volume ratio {ratio:0.####}");
    }

    /// <summary>
    /// Checks run in order: no document, then wrong document type, then the assembly component-path
    /// rule. The first failure is returned.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, ScalePartSpec spec)
    {
        if (doc is null)
        {
            // The remedy argument is left empty here, while the wrong-type case supplies one.
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");
        }

        bool isPart     = DocumentContext.IsPart(doc);
        bool isAssembly = DocumentContext.IsAssembly(doc);

        if (!isPart && !isAssembly)
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("scale_part"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
        }

        // Assembly context requires componentPath
        var cpResult = DocumentContext.RequireComponentPathInAssembly(
            doc, "scale_part", spec.ComponentPath,
            routed: "the scale");
        // A failed component-path check is returned as is, so its own message reaches the caller.
        if (!cpResult.IsMet) return cpResult;

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// scaleFactor must be positive.
    /// </summary>
    protected override IOperationResult? ValidateSpec(ScalePartSpec spec)
    {
        // The comparison covers both zero and negative factors, rejecting them before any document
        // work.
        if (spec.ScaleFactor <= 0)
        {
            return OperationResult.ValidationFailed(
                $"scaleFactor must be positive; received {spec.ScaleFactor}.");
        }
        return null;
    }

    protected override void PrepareSelection(IModelDoc2 doc, ScalePartSpec spec)
    {
        // InsertScale does NOT need a user-selected face.
        // The scale centroid is the body's centroid (default) or model origin.
        // No selection mutation needed here.
    }

    /// <summary>
    /// The using declaration disposes the edit scope on every return below, including the error and
    /// silent-failure paths.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ScalePartSpec spec)
    {
        // ---- Resolve the edit target ---------------------------------------
        using var partEditScope = AssemblyEditPartScope.Enter(
            doc, spec.ComponentPath);
        // Returns before any feature count is taken, so a failed scope entry leaves no guard or
        // InsertScale call behind.
        if (!partEditScope.Success) return partEditScope.FailureResult!;
        IModelDoc2 targetDoc = partEditScope.TargetDoc;

        // ---- Map centroidType to swScaleType_e -----------------------------
        var scaleType = spec.CentroidType == "origin"
            ? swScaleType_e.swScaleAboutOrigin     // part origin
            : swScaleType_e.swScaleAboutCentroid;  // body centroid

        // The guard is created on targetDoc after the scope is entered and before InsertScale, so
        // its delta counts features in the component's part, not the assembly.
        var guard = new FeatureCountGuard(targetDoc);

        // InsertScale(type, uniform, x, y, z): a uniform scale passes the same
        // factor on all three axes.
        IFeature? scaleFeat;
        try
        {
            // The enum is cast to short for the interop call. With uniform true, the same factor
            // goes to all three axes.
            scaleFeat = (IFeature?)((IFeatureManager)targetDoc.FeatureManager).InsertScale(
                (short)scaleType,
                true,                    // uniform scale
                spec.ScaleFactor,        // X
                spec.ScaleFactor,        // Y
                spec.ScaleFactor);       // Z
        }
        catch (Exception ex)
        {
            // The exception message is embedded in the error text. Duration is reported as 0 here.
            return OperationResult.Error(
                $"InsertScale threw an unexpected COM exception: {ex.Message}. " +
                "Check the audit log for details. " +
                "Try opening the part document directly and retrying.",
                durationMs: 0);
        }

        // A null return means no Scale feature exists to name, so no success result can be built.
        if (scaleFeat is null)
        {
            return OperationResult.SilentFailure(
                $"SolidWorks's InsertScale returned null — the Scale feature was not created. " +
                "This typically means the part has no solid bodies, is suppressed, or the scale " +
                "factor conflicted with an existing constraint. " +
                "Open the part directly and verify it contains at least one solid body.",
                durationMs: 0);
        }

        // Read after insertion, so this is the number of features InsertScale added to the target
        // part.
        int deltaFeature = guard.Delta;

        // In an assembly, the component path is the display name. In a part, the document title is
        // used, or "part" if the title is null.
        string workingDoc = string.IsNullOrWhiteSpace(spec.ComponentPath)
            ? targetDoc.GetTitle() ?? "part"
            : spec.ComponentPath;

        string centroidDesc = spec.CentroidType == "origin"
            ? "part origin"
            : "body centroid";
        // Converts the factor to a percentage: 1.5 becomes 150 and 0.5 becomes 50. The 0.## format
        // trims trailing zeros, so 2 prints as 200.
        double scalePercent = spec.ScaleFactor * 100;

        return new OperationResult
        {
            Success = true,
            FeatureName = scaleFeat.Name,
            FeatureCountDelta = deltaFeature,
            UserFacingMessage =
                $"Scaled **{workingDoc}** by {spec.ScaleFactor}x " +
                $"({scalePercent:0.##}% of original size) about the {centroidDesc}. " +
                $"A Scale feature (**{scaleFeat.Name}**) has been added to the part's feature tree. " +
                $"Note: original sketch dimensions remain unchanged — the scale is applied geometrically " +
                $"on top. To revert, suppress or delete the Scale feature."
        };
    }

    /// <summary>
    /// No geometry is re-read here; the volume-ratio expectation is exposed separately through
    /// ExpectedValueOutcome.
    /// </summary>
    protected override IOperationResult VerifyResult(IModelDoc2 doc, ScalePartSpec spec, IOperationResult coreResult)
        => coreResult;
}
