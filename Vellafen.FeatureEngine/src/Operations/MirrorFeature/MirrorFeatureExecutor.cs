/*
 * Carries out create_mirror_feature inside an assembly edit scope. It checks the plane and seed
 * names, then selects each seed feature or body under one mark and the plane under another. It
 * then calls the mirror insertion and uses a feature-count guard to confirm that a feature really
 * appeared. Every exit after selection begins clears the selection in the top document and, when
 * different, in the edited part. On success it registers a restore point that deletes the new
 * mirror by name and reports success only if the feature is then gone.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.MirrorFeature;

/// <summary>
/// Creates a Mirror feature through InsertMirrorFeature2: the seed features (or bodies) with mark 1,
/// the plane with mark 2, the selection cleared on every exit. A created feature registers a
/// restore point that deletes it again.
/// </summary>
public sealed class MirrorFeatureExecutor : FeatureOperatorBase<MirrorFeatureSpec>
{
    private const int SeedMark = 1, PlaneMark = 2;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.ReplicatesTopology;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, MirrorFeatureSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.MirrorPlaneName) || spec.FeatureNames.Count == 0)
            return PreconditionResult.Fail(
                "mirrorPlaneName and at least one name in featureNames are required.",
                "Read the names from list_features and retry.");
        return DocumentContext.RequireComponentPathInAssembly(doc, "create_mirror_feature", spec.ComponentPath, "the mirror");
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, MirrorFeatureSpec spec)
    {
        // The scope yields the top document, the document actually edited and the component, if
        // any, and it is disposed on every return path.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success) return scope.FailureResult!;
        var topDoc = scope.TopDoc!;
        var targetDoc = scope.TargetDoc!;
        var component = scope.Component;

        // Selection lives on the top document; the edited part is also cleared when it is a
        // separate document, and a failure there is ignored so cleanup cannot replace the real
        // result.
        void ClearSelections()
        {
            topDoc.ClearSelection2(true);
            if (!ReferenceEquals(topDoc, targetDoc))
            {
                try { targetDoc.ClearSelection2(true); }
                catch { /* best-effort */ }
            }
        }

        ClearSelections();
        var missing = new List<string>();
        // Every name is tried before failing, so the error lists all the missing names at once
        // instead of stopping at the first.
        foreach (var name in spec.FeatureNames)
        {
            bool selected = spec.MirrorBodies
                ? SelectBody(topDoc, component, name)
                : PatternDirectionSelector.TrySelectSeedFeature(topDoc, targetDoc, component, name, SeedMark, true);
            if (!selected) missing.Add(name);
        }
        if (missing.Count > 0)
        {
            ClearSelections();
            return OperationResult.Error(
                $"{(spec.MirrorBodies ? "Body" : "Feature")}(s) not found: {string.Join(", ", missing.Select(n => $"'{n}'"))}. " +
                (spec.MirrorBodies
                    ? "Use list_bodies to confirm the exact body names."
                    : "Use list_features to confirm the exact names; if they are bodies from list_bodies, retry with mirrorBodies=true."));
        }

        // The plane is appended under its own mark, so the seed selections made above stay in
        // place.
        if (!PatternDirectionSelector.TrySelectLinearDirection(topDoc, targetDoc, component, spec.MirrorPlaneName, PlaneMark, true))
        {
            ClearSelections();
            return OperationResult.Error(
                $"Mirror plane '{spec.MirrorPlaneName}' could not be selected. Pass 'Right Plane', 'Top Plane', " +
                "'Front Plane' or a reference-plane name from list_features.");
        }

        // The guard counts features in the edited part before insertion, so a call that returns an
        // object without adding a feature still counts as a failure.
        var guard = new FeatureCountGuard(targetDoc);
        IFeature? mirror;
        try
        {
            // Bodies mirror as new independent bodies; features merge into the body they sit on.
            mirror = topDoc.FeatureManager.InsertMirrorFeature2(
                spec.MirrorBodies, spec.GeometryPattern, !spec.MirrorBodies, false, 0) as IFeature;
        }
        catch (Exception ex)
        {
            ClearSelections();
            return OperationResult.Error($"InsertMirrorFeature2 threw: {ex.Message}", 0L);
        }
        ClearSelections();

        // A null result or an unchanged feature count is reported as a silent failure, which is
        // distinct from the exception path above.
        if (mirror == null || !guard.FeatureWasAdded)
        {
            return OperationResult.SilentFailure(
                $"InsertMirrorFeature2 returned no feature for {string.Join(", ", spec.FeatureNames)} about '{spec.MirrorPlaneName}'. " +
                "The plane may cut through the seed geometry, or the seed's sketch plane may coincide with the mirror plane.");
        }

        // The restore action keeps only the name and looks the feature up again in the edited
        // part, counting the restore as done only when that lookup finds nothing.
        var mirrorName = mirror.Name;
        RegisterRestorePoint(
            $"removal of the mirror '{mirrorName}' this call created",
            () =>
            {
                FeatureErrorScanner.TryDeleteFeatureByName(targetDoc, mirrorName, AbsorbedSubFeatures.Keep);
                return SketchEditHelper.FindFeatureByName(targetDoc, mirrorName) == null;
            });

        return new OperationResult
        {
            Success = true,
            FeatureName = mirrorName,
            FeatureCountDelta = guard.Delta,
            UserFacingMessage =
                $"Mirrored {string.Join(", ", spec.FeatureNames.Select(n => $"'{n}'"))} about '{spec.MirrorPlaneName}' as **{mirrorName}**" +
                (string.IsNullOrEmpty(spec.ComponentPath) ? "." : $" (component: {spec.ComponentPath})."),
        };
    }

    private static bool SelectBody(IModelDoc2 topDoc, IComponent2? component, string bodyName)
    {
        // In an assembly the body is named through its component instance.
        var qualified = ComponentFeatureName.Qualify(bodyName, component) ?? bodyName;
        try
        {
            // Appends under the seed mark, so each body adds to the selection built for the
            // earlier names.
            return topDoc.Extension.SelectByID2(qualified, "SOLIDBODY", 0, 0, 0, true, SeedMark, null, 0);
        }
        catch
        {
            return false;
        }
    }
}
