using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SweepBoss;

/// <summary>
/// Adds a swept boss through InsertProtrusionSwept4; the profile must be selected before the path
/// because the call reads both from the current selection.
/// </summary>
public sealed class SweepBossExecutor : FeatureOperatorBase<SweepBossSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    protected override bool DeclaresMergeIntent(SweepBossSpec spec) => spec.Merge;

    /// <summary>
    /// A null document is accepted and returns Ok, so the public diagnostic entry point can run
    /// without an open model.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SweepBossSpec spec)
    {
        if (doc is not null)
        {
            bool isPart     = DocumentContext.IsPart(doc);
            bool isAssembly = DocumentContext.IsAssembly(doc);
            // Any document except a Part or Assembly (Drawing, Unknown) is refused with a
            // message that names the invoked tool. A null doc is the public diagnostic entry point
            // and defers to the Execute-time checks below.
            if (!isPart && !isAssembly)
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_sweep"),
                    "Open or activate a Part or Assembly document, then retry.");
            // In an assembly the sweep goes into a component's part, so componentPath is checked
            // before anything else about the assembly.
            var componentPath = DocumentContext.RequireComponentPathInAssembly(doc, "create_sweep", spec.ComponentPath, "the sweep");
            if (!componentPath.IsMet)
                return componentPath;
            // The active-sketch check runs only for a Part; in an assembly the edit happens inside
            // the component scope opened later.
            if (isPart)
            {
                var sketchEditMode = DocumentContext.RequireNoActiveSketch(doc, "create_sweep");
                if (!sketchEditMode.IsMet) return sketchEditMode;
            }
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Runs without a document, so it can only catch faults visible in the spec itself.
    /// </summary>
    protected override IOperationResult? ValidateSpec(SweepBossSpec spec)
    {
        var thin = ThinFeatureThickness.Validate(spec.ThinFeature, spec.WallThicknessMeters);
        if (thin is not null)
            return thin;

        // PATH-EQUALS-PROFILE — a sweep whose profile and path are the SAME sketch cannot be built:
        // a curve cannot be both the cross-section and its own trajectory.
        // Only raised when the caller NAMED both — an omitted role is resolved later from the
        // free sketches.
        if (!string.IsNullOrWhiteSpace(spec.ProfileSketchName)
            && !string.IsNullOrWhiteSpace(spec.PathSketchName)
            && string.Equals(
                SketchTreeHelper.StripSwStatusPrefix(spec.ProfileSketchName),
                SketchTreeHelper.StripSwStatusPrefix(spec.PathSketchName),
                StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.ValidationFailed(
                $"profileSketchName and pathSketchName are both '{spec.ProfileSketchName}'. A sweep needs TWO distinct entities — one profile sketch (cross-section) and one path (a sketch, or a reference curve such as a helix).");
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SweepBossSpec spec)
    {
        // Disposing the scope leaves component edit mode on every return path, including the early
        // error returns below.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success)
            return scope.FailureResult!;

        var topDoc = scope.TopDoc;
        var targetDoc = scope.TargetDoc;
        var targetFeatureMgr = targetDoc.FeatureManager;

        // Stale selections would be read by InsertProtrusionSwept4 as extra profile or path
        // entities.
        topDoc.ClearSelection2(true);

        // Taken before the sketches are selected or the feature is added, so the later diff
        // reports only faces and edges the sweep created.
        var topoSnapshot = CapturePreMutationTopology(targetDoc);

        var (profileName, pathName, sketchFailure) = ResolveSketchNames(targetDoc, spec);
        if (sketchFailure is not null)
            return sketchFailure;

        if (!SweptProfilePath.TrySelectProfile(topDoc, targetDoc, scope.Component, profileName))
        {
            // Clears a profile that may already be selected before returning, so no half-built
            // selection is left in the document.
            topDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Profile sketch '{profileName}' not found.{SketchTreeHelper.AvailableSketchHint(targetDoc)} " +
                "Call list_features() to confirm sketch names, then retry with profileSketchName.");
        }

        if (!SweptProfilePath.TrySelectPath(topDoc, targetDoc, scope.Component, pathName))
        {
            topDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Path '{pathName}' not found as a sketch or a reference curve.{SweptProfilePath.AvailablePathHint(targetDoc)} " +
                "Call list_features() to confirm the name, then retry with pathSketchName. A helix from create_helix is a valid path — pass its feature name (e.g. 'Helix/Spiral1').");
        }

        // Counts features before the call so a null return can be told apart from a feature that
        // was added without a handle.
        var count = new FeatureCountGuard(targetDoc);
        IFeature? feat;
        try
        {
            // Only thin-wall state, wall thickness and merge come from the spec; every other sweep
            // option is fixed. Thickness is in metres and passed as 0 when the sweep is solid.
            feat = targetFeatureMgr.InsertProtrusionSwept4(
                false, false,
                0, false, false,
                0, 0,
                spec.ThinFeature,
                spec.ThinFeature ? spec.WallThicknessMeters : 0.0,
                0.0,
                0, 0,
                spec.Merge,
                false,
                true,
                0.0,
                false, false,
                0.0,
                0);
        }
        catch (Exception ex)
        {
            // A COM exception can leave the profile and path selected, so the selection is cleared
            // here as well.
            topDoc.ClearSelection2(true);
            return OperationResult.Error(
                "InsertProtrusionSwept4 threw an exception: " + ex.Message);
        }

        topDoc.ClearSelection2(true);

        // SP-SILENT-FAILURE — the feature count is checked first, then the feature handle is
        // resolved by name when the call returned none.
        if (!count.FeatureWasAdded)
        {
            return OperationResult.SilentFailure(
                $"InsertProtrusionSwept4 returned no feature for profile '{profileName}' + path '{pathName}'. " +
                $"Common causes:\n{SweptProfilePath.SilentFailureCauses}" +
                $"Verify profileSketchName and pathSketchName with list_features(), then retry.");
        }

        // The API can add the feature yet return null; the feature is then looked up by the name
        // the count guard found.
        if (feat is null)
            feat = SweptProfilePath.AsFeature(count.FindNewFeatureName(), targetDoc);
        if (feat is null)
            return OperationResult.SilentFailure(
                "InsertProtrusionSwept4 added a feature but its handle could not be resolved. Call list_features() to inspect the current feature tree.");

        return BuildSuccess(feat, profileName, pathName, spec, targetDoc, topoSnapshot, count.Delta);
    }

    private static (string profileName, string pathName, IOperationResult? failure) ResolveSketchNames(
        IModelDoc2 targetDoc, SweepBossSpec spec)
        => SweptProfilePath.ResolveNames(targetDoc, "create_sweep", spec.ProfileSketchName, spec.PathSketchName,
            (profile, path, free) =>
            {
                // The null-forgiving operators hold because Assign sets both names whenever
                // Refusal is null.
                var roles = SweepSketchRoles.Assign(profile, path, free);
                return (roles.Profile!, roles.Path!, (IOperationResult?)roles.Refusal);
            });

    private static IOperationResult BuildSuccess(
        IFeature feat, string profileName, string pathName, SweepBossSpec spec,
        IModelDoc2 doc, BodyTopologySnapshot topoSnapshot, int featureCountDelta)
    {
        // Thickness is shown in millimetres to one decimal place, e.g. 0.0015 m reads "1.5 mm".
        string shell = spec.ThinFeature
            ? $", thin wall {UnitConvert.MetersToMm(spec.WallThicknessMeters):F1} mm"
            : "";
        string mergeNote = spec.Merge ? "" : ", not merged (separate body)";

        var result = new OperationResult
        {
            Success              = true,
            FeatureName          = feat.Name,
            FeatureCountDelta    = featureCountDelta,
            UserFacingMessage    = $"Swept boss **{feat.Name}** created — profile '{profileName}' swept along path '{pathName}'{shell}{mergeNote}.",
        };

        var topo = BodyTopologyHelper.Diff(doc, topoSnapshot);
        if (topo.HasAny)
            result = result.WithDetail("createdFaces", topo.CreatedFacesForResult)
                           .WithDetail("createdEdges", topo.CreatedEdgesForResult);

        return result;
    }

    public PreconditionResult CheckPreconditionsPublic(SweepBossSpec spec) => CheckPreconditions(null, spec);
    public IOperationResult? ValidateSpecPublic(SweepBossSpec spec) => ValidateSpec(spec);
}

/// <summary>
/// The two roles a sweep reads, or the refusal naming what is wrong with the pair.
/// </summary>
/// <remarks>
/// <c>InsertProtrusionSwept4</c> reads two sketches — one the cross-section, one it travels along —
/// and the order of the free sketches says nothing about which is which. A named role is taken as
/// given; an omitted role is filled only when at most one unclaimed free sketch remains, otherwise
/// the call is refused.
/// </remarks>
public sealed record SweepSketchRoles(string? Profile, string? Path, OperationResult? Refusal)
{
    /// <summary>
    /// Uses create_sweep in the refusal text; other tools call the overload that takes a tool name.
    /// </summary>
    public static SweepSketchRoles Assign(
        string? requestedProfile,
        string? requestedPath,
        IReadOnlyList<string> freeSketches)
        => Assign(requestedProfile, requestedPath, freeSketches, "create_sweep");

    /// <summary>
    /// Resolves one role per named sketch and fills an omitted one from the unclaimed free sketches;
    /// refuses when more than one unclaimed sketch could fill it.
    /// </summary>
    /// <param name="toolName">Interpolated into the refusal text so the caller sees the tool they really invoked.</param>
    public static SweepSketchRoles Assign(
        string? requestedProfile,
        string? requestedPath,
        IReadOnlyList<string> freeSketches,
        string toolName)
    {
        string? profile = requestedProfile;
        string? path = requestedPath;

        // Sketches already named by the caller are removed by case-insensitive name so they cannot
        // also fill the omitted role.
        var unclaimed = new List<string>(freeSketches.Count);
        foreach (string name in freeSketches)
        {
            if (!Same(name, profile) && !Same(name, path))
                unclaimed.Add(name);
        }

        // A role was omitted and more than one unclaimed sketch could fill it — the order of the
        // free sketches does not say which is the cross-section and which the trajectory.
        int missing = (profile is null ? 1 : 0) + (path is null ? 1 : 0);
        // Example: free [A, B, C], profile named A, path omitted leaves [B, C] unclaimed, which is
        // refused rather than guessed.
        if (missing > 0 && unclaimed.Count > 1)
            return new SweepSketchRoles(null, null, Ambiguous(profile, path, unclaimed));

        // Path is filled before profile, so with both omitted and one free sketch that sketch
        // becomes the path and the profile comes up short.
        path ??= TakeLast(unclaimed);
        profile ??= TakeLast(unclaimed);

        return profile is null || path is null
            ? new SweepSketchRoles(null, null, Shortfall(profile, path, freeSketches, toolName))
            : new SweepSketchRoles(profile, path, null);
    }

    private static OperationResult Ambiguous(string? profile, string? path, IReadOnlyList<string> unclaimed)
    {
        string omitted = profile is null
            ? path is null ? "profileSketchName and pathSketchName" : "profileSketchName"
            : "pathSketchName";

        return OperationResult.PreconditionFailed(
            $"Ambiguous sweep: {unclaimed.Count} free top-level sketches exist " +
            $"({string.Join(", ", unclaimed)}) and {omitted} was omitted. Which sketch is the " +
            "cross-section and which is the trajectory changes the solid completely, and " +
            "feature-tree order does not say which is which — a leftover sketch from an earlier " +
            "step sits in that list too.",
            $"Pass {omitted} explicitly — list_features() lists the candidates, and the " +
            "'(-)' status prefix is not part of the name.");
    }

    /// <summary>The last element, and it leaves the list — a sketch cannot fill both roles.</summary>
    private static string? TakeLast(List<string> names)
    {
        if (names.Count == 0)
            return null;

        var last = names[^1];
        names.RemoveAt(names.Count - 1);
        return last;
    }

    private static bool Same(string name, string? claimed)
        => claimed is not null
           && string.Equals(name, claimed, StringComparison.OrdinalIgnoreCase);

    private static OperationResult Shortfall(
        string? profile, string? path, IReadOnlyList<string> freeSketches, string toolName)
    {
        string missing = profile is null
            ? path is null ? "a profile (the cross-section) and a path (the trajectory)" : "a profile (the cross-section)"
            : "a path (the trajectory)";
        // Lists every free sketch, including the named ones, so the caller can see what the tree
        // holds.
        string available = freeSketches.Count == 0
            ? "no free top-level sketch"
            : "only [" + string.Join(", ", freeSketches) + "]";

        return OperationResult.Error(
            $"{toolName} is missing {missing}: the feature tree holds {available}. " +
            "A sketch already absorbed by another feature does not count as free. Create the missing sketch with create_sketch, exit it, then pass " +
            "profileSketchName and pathSketchName. The path can also be a reference curve — " +
            "pass a helix from create_helix by its feature name.");
    }
}
