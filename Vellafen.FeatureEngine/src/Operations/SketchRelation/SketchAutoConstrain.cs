using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>Runs the solver's automatic-definition pass — the COM call behind <c>fully_define_sketch</c> — and says what became of it.</summary>
internal static class SketchAutoConstrain
{
    /// <summary>Selection mark the origin is selected with, as datum for the dimension pass.</summary>
    internal const int DimensionDatumMark = 6;

    // The profile's origin: the feature type that holds it, and the selection type it is selected by.
    private const string OriginFeatureTypeName = "OriginProfileFeature";
    private const string OriginPointSelectType = "EXTSKETCHPOINT";

    /// <summary>The relation types the automatic-definition pass may add.</summary>
    internal const int RelationTypesThatDoNotFightFilletRadii = 1022;

    /// <summary>
    /// Asks the solver to close the 2D profile with the relations its own rules deduce, and — when asked — to add dimensions.
    /// A pass that faults or leaves the sketch not fully defined is taken back.
    /// </summary>
    public static SketchAutoConstrainOutcome Apply(ISketchManager sketchMgr, bool addRelations, bool addDimensions)
    {
        // Any of the three can be null. A failed pass could then not be taken back, so it is not attempted.
        IModelDoc2? doc = sketchMgr.Document;
        // Only a document with an active sketch gets a snapshot; without the snapshot there is
        // nothing to restore to, so the pass is refused rather than risked.
        ISketch? sketch = doc is null ? null : sketchMgr.ActiveSketch;
        var before = sketch is null ? null : SketchDefinitionSnapshot.Take(sketch);
        if (before is null) return SketchAutoConstrainOutcome.NotAttempted;

        // Declared outside the try so the fault path can still report whether the datum was in
        // place when the call threw.
        var originWasSelected = false;
        int raw, verticalSpans;
        try
        {
            // The origin is pre-selected as the datum for the dimension pass.
            originWasSelected = addDimensions && SelectOrigin(doc!, append: false, mark: DimensionDatumMark);
            // The origin must already carry DimensionDatumMark when this call runs, so the
            // selection step has to come first.
            raw = sketchMgr.FullyDefineSketch(
                true, addRelations, RelationTypesThatDoNotFightFilletRadii,
                addDimensions, 1, null,
                1, null, 1,
                1);

            // Cleared before the extent count so the datum selection does not linger into the next
            // operation.
            doc!.ClearSelection2(true);
            // Counted only when dimensions were requested; otherwise zero, so a relations-only
            // pass never touches the extent reader.
            verticalSpans = addDimensions ? SketchExtentSpans.State(SwApplicationContext.Current, doc!, sketchMgr) : 0;
        }
        catch (Exception error) when (error is ExternalException or InvalidComObjectException)
        {
            // A pass that faults part-way may already have added items; they are taken back.
            return new SketchAutoConstrainOutcome(AutomaticDefinition.Faulted, SketchSolveStatus.Read(sketch!),
                originWasSelected, 0, 0, before.RestoreOnto(doc!, sketch!), error.Message);
        }

        // The return value of FullyDefineSketch is not trusted as the verdict; the solver status
        // read afterwards decides whether the pass is kept.
        var status = SketchSolveStatus.Read(sketch!);
        // Anything short of fully defined, including under- or over-defined, is rolled back to the
        // snapshot, so a partial pass never stays.
        if (!SketchSolveStatus.IsFullyDefined(status))
            return new SketchAutoConstrainOutcome(AutomaticDefinition.LeftUnresolved, status,
                originWasSelected, raw, verticalSpans, before.RestoreOnto(doc!, sketch!), null);
        return new SketchAutoConstrainOutcome(AutomaticDefinition.FullyDefined, status,
            originWasSelected, raw, verticalSpans, null, null);
    }

    /// <summary>Describes a pass that was not run or was taken back; null when there is nothing to report.</summary>
    internal static string? DescribeFailure(SketchAutoConstrainOutcome outcome, int? statusNow)
    {
        if (outcome.Result == AutomaticDefinition.NotAttempted)
            return "The sketch's relations or dimensions could not be read, so a failed automatic definition could not have been taken back; it was not run and nothing was added.";

        var restore = outcome.Restore;
        // Only FullyDefined outcomes carry no restore record, so null here means the pass
        // succeeded and there is nothing to describe.
        if (restore is null) return null;

        var what = outcome.Result == AutomaticDefinition.Faulted
            ? "Automatic definition failed (" + outcome.Fault + ")"
            : "Automatic definition left the sketch " + SketchSolveStatus.Describe(outcome.StatusReached);
        // A partial restore reports the current status, not the one reached, because the sketch
        // now differs from both.
        if (!restore.Complete)
            return $"{what}, and taking back what it added did not finish ({string.Join("; ", restore.NotRestored)}), "
                + $"so the sketch is not as it was: it is {SketchSolveStatus.Describe(statusNow)}.";
        return $"{what}, so {WhatWasTakenBack(restore)} were taken back and the sketch is as it was, {SketchSolveStatus.Describe(statusNow)}.";
    }

    /// <summary>The next step to offer for the sketch's state after the pass.</summary>
    internal static string RemedyAfter(SketchAutoConstrainOutcome outcome, int? statusNow, string sketchName, bool bothPassesRan)
    {
        // Over-defined or broken wins over every pass result, since that state needs removal
        // rather than more definition.
        if (SketchSolveStatus.IsOverDefined(statusNow) || SketchSolveStatus.IsBroken(statusNow))
            return SketchDefinitionRemedy.ForOverDefined(sketchName);

        // LeftUnresolved counts as a failed automatic definition only when both relations and
        // dimensions were tried; with one pass off, adding the other may still finish the sketch.
        var automaticDefinitionFailed = outcome.Result == AutomaticDefinition.NotAttempted
            || (bothPassesRan && outcome.Result == AutomaticDefinition.LeftUnresolved);
        return automaticDefinitionFailed
            ? SketchDefinitionRemedy.AfterAutomaticDefinitionFailed(sketchName)
            : SketchDefinitionRemedy.ForUnderDefined(sketchName);
    }

    private static string WhatWasTakenBack(SketchRestore restore) =>
        $"the {restore.DimensionsRemoved} dimension(s) and {restore.RelationsRemoved} relation(s) it added"
        + (restore.RelationsPutBack > 0 ? $" (with the {restore.RelationsPutBack} relation(s) it replaced put back)" : "");

    /// <summary>
    /// Selects the document's origin point: first by its selection type, and failing that by walking the points of the
    /// origin feature's sketch.
    /// </summary>
    internal static bool SelectOrigin(IModelDoc2 doc, bool append, int mark)
    {
        // When replacing the selection, a failed clear is ignored; the select below still runs,
        // passing the same append flag.
        if (!append)
        {
            try { doc.ClearSelection2(true); } catch { }
        }

        try
        {
            var extension = doc.Extension;
            // The selection-type lookup is tried first; any COM fault or false result falls
            // through to walking the origin feature.
            if (extension is not null
                && extension.SelectByID2(string.Empty, OriginPointSelectType, 0, 0, 0, append, mark, null, 0))
                return true;
        }
        catch { }

        try
        {
            var origin = FindOriginPoint(doc);
            return origin is not null && origin.SelectByMark(append, mark);
        }
        catch
        {
            return false;
        }
    }

    private static ISketchPoint? FindOriginPoint(IModelDoc2 doc)
    {
        for (var feature = doc.FirstFeature() as IFeature; feature is not null; feature = feature.GetNextFeature() as IFeature)
        {
            // Ordinal match: the feature type name is an API identifier, not display text.
            if (!string.Equals(feature.GetTypeName2(), OriginFeatureTypeName, StringComparison.Ordinal)) continue;
            if (feature.GetSpecificFeature2() is not ISketch sketch || sketch.GetSketchPoints2() is not object[] points) continue;
            // The first sketch point of the origin feature is taken as the origin; non-point
            // entries are skipped.
            foreach (var entry in points)
                if (entry is ISketchPoint point) return point;
        }
        return null;
    }
}
