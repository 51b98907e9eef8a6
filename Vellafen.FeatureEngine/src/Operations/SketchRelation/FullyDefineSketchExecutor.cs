/*
 * Drives one existing sketch toward fully defined using SolidWorks' automatic dimensions and
 * relations. The precondition check refuses a missing document or one that is neither a part nor
 * an assembly, and spec validation refuses a request with both additions switched off. ExecuteCore
 * opens the sketch for edit and backs out of a 3D sketch before changing anything. Otherwise it
 * reads the solver status, runs the auto-constrain pass, reads the status again, then saves and
 * exits the edit, all inside one capture scope. It hands both statuses and the pass outcome to
 * FullyDefineSketchReport, and an exception aborts the edit instead of saving it.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// <c>fully_define_sketch</c> — SolidWorks' own automatic definition applied to one named
/// sketch.
/// </summary>
/// <remarks>
/// The sketch is opened for edit, a 3D sketch is refused because automatic definition needs a
/// sketch plane, and the edit is saved and closed before the result is reported.
/// </remarks>
public sealed class FullyDefineSketchExecutor
    : FeatureOperatorBase<FullyDefineSketchSpec>
{
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2? doc,
        FullyDefineSketchSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or " +
                "open_document for a file the user named, then retry.");
        }

        // Any document that is neither a part nor an assembly, such as a drawing, fails here.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                "fully_define_sketch requires a Part or Assembly document.",
                "Open a .sldprt or .sldasm document.");
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(FullyDefineSketchSpec spec)
    {
        // Both flags default to true, so only an explicit false for both reaches this refusal.
        if (!spec.AddRelations && !spec.AddDimensions)
        {
            return OperationResult.ValidationFailed(
                "fully_define_sketch needs addRelations and/or addDimensions to be true — " +
                "with both false there is nothing to add.");
        }

        // A null result means the spec is accepted.
        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, FullyDefineSketchSpec spec)
    {
        ISketchManager? sketchManager = doc.SketchManager;
        if (sketchManager is null)
        {
            return OperationResult.Error(
                "SketchManager is unavailable on the active document.", 0);
        }

        // A null SketchName is passed as an empty string, and SketchPid is passed alongside it.
        // When the helper reports a failure, that result is returned unchanged.
        var (sketch, failure) = SketchEditHelper.TryEnterSketchEdit(
            doc, spec.SketchName ?? "", spec.SketchPid);
        if (failure is not null)
        {
            return failure;
        }

        // The sketch is already in edit mode at this point, so the edit is saved and exited before
        // the refusal is returned. Nothing has been added yet.
        if (IsThreeDimensional(sketch))
        {
            SketchEditHelper.ExitSketchSave(doc);
            return OperationResult.PreconditionFailed(
                "fully_define_sketch cannot define a 3D sketch. SolidWorks' automatic " +
                "definition works on a sketch plane: it has no horizontal or vertical datum " +
                "to dimension '" + NameOf(sketch, spec) + "' against, so it adds nothing and " +
                "the sketch stays under-defined. Nothing was changed.",
                "Pin a 3D sketch yourself: add_sketch_relation (coincident, parallel, " +
                "perpendicular, along_x/along_y/along_z, fix) for direction and attachment, and " +
                "sketch_add_dimension for length. Fixing the endpoints of each segment is the " +
                "shortest route to fully defined.");
        }

        try
        {
            // Disposal of this scope runs on every exit: after the report is built on the normal
            // path, or before the catch block runs when something throws.
            using (SketchDbCapture.ThroughTheSolverWithoutSnapping(
                SwApplicationContext.Current, sketchManager))
            {
                // An unreadable status before the pass becomes 0. The status after the pass stays
                // nullable so the report can tell a missing reading from a real one.
                int statusBefore = SketchSolveStatus.Read(sketch).GetValueOrDefault();

                SketchAutoConstrainOutcome outcome = SketchAutoConstrain.Apply(
                    sketchManager, spec.AddRelations, spec.AddDimensions);

                int? statusAfter = SketchSolveStatus.Read(sketch);

                // Exit happens only after the second status read, so that read is taken while the
                // sketch is still in edit mode.
                SketchEditHelper.ExitSketchSave(doc);

                // The feature name is preferred here, with a fallback to the spec name and then to
                // "sketch". Unlike NameOf, this does not check for a blank name.
                string sketchName = sketch is IFeature feature ? feature.Name : spec.SketchName ?? "sketch";

                return FullyDefineSketchReport.Build(sketchName, statusBefore, statusAfter, spec, outcome);
            }
        }
        catch (Exception ex)
        {
            // On any exception the edit is aborted rather than saved, and the message is returned
            // with code 0.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error(
                "Unexpected COM exception: " + ex.Message, 0);
        }
    }

    /// <summary>True when the sketch was created in 3D space. Automatic definition requires a
    /// sketch plane, so it is checked before it is called.</summary>
    internal static bool IsThreeDimensional(ISketch? sketch)
    {
        // If the Is3D call throws, the sketch is treated as not 3D, so the pass is still attempted
        // and its result reported.
        try
        {
            return sketch is not null && sketch.Is3D();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null or whitespace-only feature name falls back to the spec name. For example, a feature
    /// name of "  " with SketchName null gives "the sketch".
    /// </summary>
    private static string NameOf(ISketch? sketch, FullyDefineSketchSpec spec)
        => (sketch as IFeature)?.Name is { } name && !string.IsNullOrWhiteSpace(name)
            ? name
            : (spec.SketchName ?? "the sketch");
}
