/*
 * Turns each drawing pipeline step into a LocalizedText made of a translation key, an English
 * sentence built from the step's fields, and a JSON parameter object holding those same fields. Of
 * picks the wording by switching on the step's concrete type. Saying wraps a LocalizedText
 * callback so the pipeline can report its steps straight into it. Small helpers build the
 * parameter objects that several steps share, and a step type with no case here throws.
 */
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What the drawing pipeline is doing now, in the wording the progress line reads:
/// the translation's drawings.* keys, with the English spelled here too, so a missing
/// key still reads in English.
/// </summary>
/// <remarks>
/// Each message carries a <see cref="LocalizedText"/>: its key, its English wording and its parameters, taken from the pipeline step's own fields.
/// </remarks>
internal static class PipelineStepText
{
    /// <summary>
    /// Handed to DrawingViewKinds.Words only when a placing step has no kind; it never goes into
    /// the parameters.
    /// </summary>
    private const string NextView = "next";

    /// <returns>A sink that says each step in this wording; null when there is nowhere to say it.</returns>
    public static Action<PipelineStep>? Saying(Action<LocalizedText>? say)
    {
        // Each step is worded only when it is reported. A null callback gives a null sink, not a
        // sink that does nothing.
        return say is null ? null : step => say(Of(step));
    }

    /// <summary>
    /// A new PipelineStep subtype needs its own case here, or reporting that step throws
    /// ArgumentOutOfRangeException from the default branch.
    /// </summary>
    public static LocalizedText Of(PipelineStep step)
    {
        switch (step)
        {
            case PipelineStep.OpeningModel modelStep:
                return new LocalizedText("drawings.openingModel", "Opening " + modelStep.File + " in SolidWorks", LocalizedPayload.FileName(modelStep.File));
            case PipelineStep.ExplodingAssembly:
                return new LocalizedText("drawings.explodingAssembly", "Exploding the assembly for the pictorial view");
            case PipelineStep.CreatingSheet sheet:
                // The sheet is named by its size class from SheetGeometry, not by its raw size,
                // and that class is also the "size" parameter.
                return CreatingSheet(SheetGeometry.SizeClassOf(sheet.Size));
            case PipelineStep.PlacingView placing:
                return PlacingView(placing);
            case PipelineStep.SolvingLayout:
                return new LocalizedText("drawings.solvingLayout", "Solving the sheet layout over the placed views");
            case PipelineStep.CuttingSection cut:
                // The English text gives the label on both sides of the hyphen, so label "A" reads
                // "Cutting section A-A". The parameter holds the label once.
                return new LocalizedText("drawings.cuttingSection", "Cutting section " + cut.Label + "-" + cut.Label, Label(cut.Label));
            case PipelineStep.FittingExplodedView:
                return new LocalizedText("drawings.fittingExplodedView", "Sizing the exploded pictorial to the sheet and centring it");
            case PipelineStep.DimensioningProgram:
                return new LocalizedText("drawings.dimensioningProgram", "Dimensioning the features the drafting program chose");
            case PipelineStep.DimensioningView dimensioning:
                // Index and total go into the parameters as numbers, so the second of five views
                // named "Front" reads "Dimensioning Front (2 of 5)".
                return new LocalizedText("drawings.dimensioningView", $"Dimensioning {dimensioning.View} ({dimensioning.Index} of {dimensioning.Total})", new JObject { ["view"] = dimensioning.View, ["index"] = dimensioning.Index, ["total"] = dimensioning.Total });
            case PipelineStep.ReducingDimensions trim:
                // The imported count goes under "count" and the kept count under "total", so
                // trimming 40 down to 12 gives count 40 and total 12.
                return new LocalizedText("drawings.reducingDimensions", $"Reducing the imported dimensions on {trim.View} from {trim.Imported} to {trim.Kept}", new JObject { ["view"] = trim.View, ["count"] = trim.Imported, ["total"] = trim.Kept });
            case PipelineStep.ArrangingDimensions arranging:
                return new LocalizedText("drawings.arrangingDimensions", "Arranging dimensions on " + arranging.View, View(arranging.View));
            case PipelineStep.WritingAnnotations:
                return new LocalizedText("drawings.writingAnnotations", "Writing notes, the title block and the drawing tables");
            case PipelineStep.CheckingOverlaps:
                return new LocalizedText("drawings.checkingOverlaps", "Checking the finished sheet for overlaps");
            case PipelineStep.Saving saving:
                return new LocalizedText("drawings.savingFile", "Saving " + saving.File, LocalizedPayload.FileName(saving.File));
            case PipelineStep.InsertingBom:
                return new LocalizedText("drawings.insertingBom", "Inserting the bill of materials");
            case PipelineStep.BallooningViews:
                return new LocalizedText("drawings.ballooningViews", "Ballooning the assembly views");
            case PipelineStep.FindingBalloonAttachments findingAttachments:
                {
                    var kept = findingAttachments.Items;
                    // With an item count, only exactly 1 takes the singular, and 0 reads "0 BOM
                    // items". Without a count, the same key is sent with no parameters and a
                    // general sentence.
                    return kept is { } items
                        ? new LocalizedText("drawings.findingBalloonAttachments", $"Finding balloon attachments for {items} BOM {(items == 1 ? "item" : "items")}", LocalizedPayload.Count(items))
                        : new LocalizedText("drawings.findingBalloonAttachments", "Finding balloon attachments on the assembly views");
                }
            case PipelineStep.ScanningBalloonAttachments scanning:
                return new LocalizedText("drawings.scanningBalloonAttachments", "Scanning balloon attachments on " + scanning.View, View(scanning.View));
            case PipelineStep.PlacingBalloons balloons:
                // As with BOM items, only a count of 1 is singular, so 3 balloons on "Top" reads
                // "Placing 3 balloons on Top".
                return new LocalizedText("drawings.placingBalloons", $"Placing {balloons.Count} {(balloons.Count == 1 ? "balloon" : "balloons")} on {balloons.View}", new JObject { ["view"] = balloons.View, ["count"] = balloons.Count });
            default:
                throw new ArgumentOutOfRangeException(nameof(step), step.GetType().Name, "no wording for this drawing step");
        }
    }

    /// <summary>The sheet being created, named by its size class.</summary>
    private static LocalizedText CreatingSheet(string size) =>
        new("drawings.creatingSheet", "Creating the " + size + " sheet from the drawing template", new JObject { ["size"] = size });

    // Only the kind and the label that are given go into the parameters.
    private static LocalizedText PlacingView(PipelineStep.PlacingView placing)
    {
        var parameters = new JObject();
        // A null or empty kind or label is left out of the parameters rather than sent as an empty
        // string.
        if (placing.Kind is { Length: > 0 } kind)
            parameters["kind"] = kind;
        var label = "";
        if (placing.Label is { Length: > 0 } named)
        {
            parameters["label"] = named;
            // The leading space means a view with no label has no trailing space, while label "B"
            // reads "... view B".
            label = " " + named;
        }
        // A view without a kind is worded as the next view.
        return new LocalizedText("drawings.placingView", "Placing the " + DrawingViewKinds.Words(placing.Kind ?? NextView) + " view" + label, parameters);
    }

    /// <summary>
    /// Used by the steps whose only parameter is a view name or a section label.
    /// </summary>
    private static JObject View(string view) => new() { ["view"] = view };

    private static JObject Label(string label) => new() { ["label"] = label };
}
