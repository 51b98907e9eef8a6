/*
 * Changes the radius of a named fillet in a live SolidWorks document. ExecuteCore resolves an
 * optional assembly component and walks the feature tree for the name, collecting fillet names for
 * a 'did you mean' hint. Inside one definition lease it then reads the current radii, resolves
 * absolute or relative targets, registers a restore point, writes and commits. After the lease
 * closes it reads the committed radii back and reports success only when they match the targets.
 * Every exit passes through the local Finish helper, so each start diagnostic gets a matching end
 * entry.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Created fresh for each call by FilletEditFeatureTool and has no fields, so all per-edit state
/// lives in ExecuteCore's locals and the lease.
/// </summary>
public sealed class FilletEditExecutor : FeatureOperatorBase<FilletEditSpec>
{
    /// <summary>
    /// The success path reports FeatureCountDelta 0 because the edit changes an existing feature's
    /// geometry rather than adding one.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    /// <summary>
    /// With a null document (the CheckPreconditionsPublic path) only the radius rule runs. With a
    /// document, anything other than a part or assembly fails first, then the component-path
    /// requirement is checked. Radius 0 passes when Relative is specified, because the normalizer
    /// leaves Radius at its default for relative requests. An absolute Radius of -0.003, 0, NaN or
    /// infinity fails.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, FilletEditSpec spec)
    {
        if (doc is not null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("edit_fillet"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
            }

            // When targeting a component, require an assembly and a resolvable name.
            var componentCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, "edit_fillet", spec.ComponentPath, "the fillet edit");
            if (!componentCheck.IsMet) return componentCheck;
        }

        // A relative change has no meaningful sign/finiteness until the executor resolves
        // it against the fillet's current radius.
        if (!spec.Relative.IsSpecified &&
            (spec.Radius <= 0 || !double.IsFinite(spec.Radius)))
        {
            // The spec already holds metres at this point, which is why this message uses a metre
            // example although the tool's input takes millimetres.
            return PreconditionResult.Fail(
                "Radius must be greater than zero (a positive, finite number).",
                "Provide a positive radius in metres (e.g. 0.003 for 3 mm).");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>Expose spec validation for testing without booting the executor.</summary>
    public IOperationResult ValidateSpecPublic(FilletEditSpec spec) => ValidateSpec(spec);

    /// <summary>
    /// Makes one pass over the chain from FirstFeature through GetNextFeature. The first
    /// case-insensitive name match is kept and later duplicates are ignored. Every feature whose
    /// type name contains 'Fillet' in any case is listed, whether or not it matched. Because found
    /// lives outside the try, a match made before a COM exception survives, and only the fillet
    /// list is cut short.
    /// </summary>
    private static (IFeature? Found, List<string> FilletNames) WalkFeatureTree(
        IModelDoc2 doc, string name)
    {
        var filletNames = new List<string>();
        IFeature? found = null;
        try
        {
            IFeature? f = doc.FirstFeature() as IFeature;
            while (f is not null)
            {
                var featureName = f.Name ?? "";
                if (found is null && string.Equals(featureName, name, StringComparison.OrdinalIgnoreCase))
                    found = f;
                try
                {
                    var typeName = f.GetTypeName2() ?? "";
                    if (typeName.IndexOf("Fillet", StringComparison.OrdinalIgnoreCase) >= 0)
                        filletNames.Add(featureName);
                }
                catch { /* type lookup is advisory for the "did you mean" list */ }
                f = f.GetNextFeature() as IFeature;
            }
        }
        catch { /* a broken tree walk just yields no suggestions */ }
        return (found, filletNames);
    }

    /// <summary>
    /// Runs CheckPreconditions with a null document, so only the spec-level radius rule applies;
    /// this gives tests access to the protected check.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(FilletEditSpec spec)
        => CheckPreconditions(null, spec);

    /// <summary>
    /// Returning null is the 'no error' signal. A blank FeatureName fails first. The
    /// absolute-radius rule is the same as in CheckPreconditions, so a relative-only spec with
    /// Radius 0 passes.
    /// </summary>
    protected override IOperationResult? ValidateSpec(FilletEditSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("featureName"));

        // A relative change is validated against the CURRENT radius inside the execution
        // lease. Only the absolute path has a literal value to sanity-check at this stage.
        if (!spec.Relative.IsSpecified &&
            (spec.Radius <= 0 || !double.IsFinite(spec.Radius)))
            return OperationResult.ValidationFailed(
                "radius must be greater than zero (a positive, finite number).");

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, FilletEditSpec spec)
    {
        // Times the whole edit for the end log written by Finish; the error results built below
        // still carry durationMs 0.
        var sw = Stopwatch.StartNew();
        // radiusMm is logged as null for a relative request, because its Radius stays at 0.
        BuildDiagnostics.Log("fillet_edit.start", new JsonObject
        {
            ["featureName"] = spec.FeatureName,
            ["componentPath"] = spec.ComponentPath,
            ["radiusMm"] = spec.Radius > 0 ? UnitConvert.MetersToMm(spec.Radius) : null,
        });
        // Captures sw and spec, logs the outcome and message, and returns the result unchanged, so
        // each return below wraps its result in Finish.
        IOperationResult Finish(IOperationResult result)
        {
            BuildDiagnostics.Log("fillet_edit.end", new JsonObject
            {
                ["featureName"] = spec.FeatureName,
                ["success"] = result.Success,
                ["durationMs"] = sw.ElapsedMilliseconds,
                ["errorType"] = result.ErrorType,
                ["message"] = result.UserFacingMessage,
            });
            return result;
        }

        // swDoc is the document whose tree is searched, and it switches to the component's
        // document when one resolves. The lease, restore point and read-back still receive doc
        // together with component.
        var swDoc = doc;
        IComponent2? component = null;
        // Resolution only happens for an assembly with a non-blank path. Otherwise the active
        // document's own tree is searched, and component stays null, which drops the 'in
        // component' wording from the messages.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            var (comp, rootDoc, componentFailure) =
                AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (componentFailure is not null) return Finish(componentFailure);
            component = comp;
            swDoc = rootDoc;
        }

        var (feat, filletNames) = WalkFeatureTree(swDoc, spec.FeatureName);

        // The not-found message offers the nearest fillet names from the same walk and, for a
        // component, names the component searched. It ends by pointing the caller to
        // list_features.
        if (feat is null)
        {
            var suggestion = FilletNameMatcher.BuildSuggestionSentence(
                FilletNameMatcher.NearestFilletNames(spec.FeatureName, filletNames, 3),
                filletNames);
            var componentHint = component is not null ? $" in component '{spec.ComponentPath}'" : "";
            return Finish(OperationResult.Error(
                $"Feature '{spec.FeatureName}' not found{componentHint}. {suggestion} " +
                $"Call list_features(typeFilter=\"fillet\") to confirm.",
                durationMs: 0));
        }

        object? definition = feat.GetDefinition();
        // A feature that matched by name but whose definition FilletRadii does not treat as a
        // fillet stops here, before any lease is taken or anything is written.
        if (!FilletRadii.IsFilletDefinition(definition))
        {
            return Finish(OperationResult.Error(
                $"'{spec.FeatureName}' exposes no fillet definition object, so its radius cannot be " +
                $"edited here.",
                durationMs: 0));
        }
        // ShapeOf yields a nullable value, and GetValueOrDefault hands Resolve the type's default
        // when it is null.
        var filletShape = FilletRadii.ShapeOf(definition).GetValueOrDefault();

        // Read, resolve and write inside one lease, so they share one version check.
        if (!FeatureDefinitionLease.TryAcquire(
                feat,
                FilletDefinitionAccessor.For(definition!),
                doc,
                component,
                spec.FeatureName,
                out var lease,
                out var leaseFailure))
            return Finish(leaseFailure!);

        // Declared outside the using so the read-back and the success message can still use the
        // pre-edit radii and the resolved targets after the lease is disposed.
        IReadOnlyList<double> liveMeters;
        FilletRadiusTargets targets;
        using (lease)
        {
            // Holds every radius the definition carries, in metres; more than one entry is what
            // can make CollapsedDistinctRadii true later.
            liveMeters = FilletRadii.Read(lease);

            // Resolved magnitudes that cannot be applied are refused, not silently flattened.
            targets = FilletRadiusTargets.Resolve(
                filletShape,
                liveMeters,
                spec.Radius,
                spec.Relative,
                default(SizeBounds),
                false);
            // A refusal leaves the model untouched, because nothing has been written and no
            // restore point has been registered yet. The resolution text steers the caller to an
            // absolute radiusMm.
            if (targets.Refused)
            {
                return Finish(OperationResult.PreconditionFailed(
                    $"'{spec.FeatureName}' was not changed: {targets.Refusal}",
                    $"Send an absolute radius instead: edit_fillet(featureName=\"{spec.FeatureName}\", radiusMm=3)"));
            }

            // The restore point is registered BEFORE the write it compensates and writes
            // the pre-edit value back.
            IReadOnlyList<double> restoreTo = liveMeters;
            // The closure captures feat, doc, component and the pre-edit list, so it can write the
            // old radii back without the lease.
            RegisterRestorePoint(
                $"fillet '{feat.Name}' radius back to {FormatMm(restoreTo)}",
                () => FilletDefinitionIo.RestoreMeters(feat, doc, component, restoreTo));

            FilletRadii.Write(lease, targets.TargetsMeters);
            // A false Commit is reported with the ModifyDefinition wording that the contract lists
            // under ERROR.
            if (!lease.Commit(feat))
            {
                return Finish(OperationResult.Error(
                    $"ModifyDefinition returned false for '{spec.FeatureName}'. The fillet could not be updated.",
                    durationMs: 0));
            }
        }

        // Post-commit read-back: SolidWorks can accept an impossible radius with a clean
        // return value and keep what it could build. A mismatch REFUSES rather than
        // reporting success on a model the agent cannot trust.
        var verified = FilletDefinitionIo.ReadCommittedMeters(feat, doc, component);
        // The read-back runs outside the lease with the same doc and component. A null result
        // means the committed value could not be read, and it is reported as ERROR rather than
        // success.
        if (verified is null)
        {
            return Finish(new OperationResult
            {
                Success = false,
                ErrorType = "ERROR",
                FeatureName = spec.FeatureName,
                UserFacingMessage =
                    $"edit_fillet could not read back '{spec.FeatureName}' after the edit — "
                    + $"the committed radius is unverified.",
                Resolution = "Call get_feature_dimensions to inspect the fillet, then retry.",
            });
        }
        // Compares the read-back radii with the targets through FilletRadiusTolerance. For
        // example, a 5 mm target read back as 3 mm returns SILENT_FAILURE quoting both values.
        if (!FilletRadiusTolerance.AllMatch(verified, targets.TargetsMeters))
        {
            return Finish(new OperationResult
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                FeatureName = spec.FeatureName,
                UserFacingMessage =
                    $"SolidWorks did not accept the new radius for '{spec.FeatureName}': "
                    + $"requested {FormatMm(targets.TargetsMeters)} but the model holds "
                    + $"{FormatMm(verified)} (the geometry cannot rebuild at the requested size).",
                Resolution =
                    "Retry with a radius the adjacent faces can absorb (smaller than the thinnest "
                    + "neighboring face).",
            });
        }

        // When Resolve reports collapsed radii, the note counts liveMeters. For example, live
        // radii of 2 mm and 3 mm set to 4 mm add "It carried 2 different radii".
        string targetSuffix = component is not null ? $" in {spec.ComponentPath}" : "";
        // The receipt says when several distinct radii were set to one value.
        string collapseNote = targets.CollapsedDistinctRadii
            ? $" It carried {liveMeters.Count} different radii; all of them were set to the same value."
            : "";
        // FeatureCountDelta is 0 because no feature was created; the message shows the pre-edit
        // and committed radii as 'before → after'.
        return Finish(new OperationResult
        {
            Success = true,
            FeatureName = spec.FeatureName,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Fillet **{spec.FeatureName}**{targetSuffix} radius changed: " +
                $"{FormatMm(liveMeters)} → {FormatMm(targets.TargetsMeters)}.{collapseNote}",
        });
    }

    /// <summary>
    /// Prints each value with at most three decimals: 1.5 mm prints as "1.5 mm", 2 mm as "2 mm" and
    /// 1.23456 mm as "1.235 mm". Several values are joined by commas, and an empty list prints
    /// "unreadable".
    /// </summary>
    private static string FormatMm(IReadOnlyList<double> metres) =>
        metres.Count == 0
            ? "unreadable"
            : string.Join(", ", metres.Select(m => $"{UnitConvert.MetersToMm(m):0.###} mm"));
}
