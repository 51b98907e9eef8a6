using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Drafting;
using Vellafen.FeatureEngine.Base;
using Dimension = SolidWorks.Interop.sldworks.IDisplayDimension;
using Annotation = SolidWorks.Interop.sldworks.IAnnotation;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Applies the learned overall-size tolerances to the generated overall-size dimensions of a view.
/// </summary>
public sealed class OverallSizeTolerancing
{
    private readonly IReadOnlyList<OverallSizeTolerance>? _learned;

    /// <summary>Takes the learned overall-size tolerances, with their values.</summary>
    public OverallSizeTolerancing(IReadOnlyList<OverallSizeTolerance>? learned)
    {
        _learned = learned;
    }

    /// <summary>
    /// Whether any size was left to the title block instead of being toleranced here.
    /// </summary>
    public bool LeftSomeToTheTitleBlock { get; private set; }

    /// <summary>
    /// Writes the learned tolerance on each created overall-size dimension it covers.
    /// </summary>
    /// <param name="doc">The drawing document the dimensions live in.</param>
    /// <param name="viewId">The view the dimensions size, for the note.</param>
    /// <param name="viewKind">The kind of that view, for its role.</param>
    /// <param name="created">The appended results of the wave call, in the order it produced them.</param>
    /// <param name="warnings">The run's findings; nothing silent.</param>
    public void Apply(
        IModelDoc2 doc,
        string viewId,
        string? viewKind,
        IEnumerable<Annotation> created,
        List<string> warnings)
    {
        // A null or empty list returns before any read and also skips the clearing of the
        // selection at the end.
        if (_learned is not {Count: > 0})
        {
            return;
        }

        foreach (var annotation in created)
        {
            // A failed read leaves Value null, so an annotation that cannot be read is skipped
            // like one that is no dimension.
            var swCreatedDimension = ComRead.Attempt(
                "IAnnotation.GetSpecificAnnotation",
                () => annotation.GetSpecificAnnotation() as Dimension).Value;
            if (swCreatedDimension is null)
            {
                continue;
            }

            // The value is read in metres and kept in millimetres; 0.125 m becomes 125.
            var sizeMm = CreatedDimension.Of(swCreatedDimension).ValueM() is { IsMeasured: true, Value: var measuredM }
                    ? UnitConvert.MetersToMm(measuredM) as double?
                    // A dimension whose measurement cannot be read has no size.
                    : null;

            var (verdict, tolerance) = OverallSizeToleranceRule.For(_learned, viewKind, sizeMm);
            // Write is the only verdict that falls through to the writing below.
            switch (verdict)
            {
                case OverallSizeToleranceVerdict.Untoleranced:
                    continue;

                case OverallSizeToleranceVerdict.LeftToTheTitleBlock:
                    LeftSomeToTheTitleBlock = true;
                    continue;
            }
            // A tolerance of no kind cannot be written; the size is left to the title block.
            if (tolerance?.Kind is not { } kind)
            {
                // This guard repeats the rule's own check on Kind; it gives kind its non-null
                // type.
                LeftSomeToTheTitleBlock = true;
                continue;
            }

            // Only sizes with a value reach this line. "0.##" drops trailing zeros, so view "V1"
            // at 40.0 mm gives "V1 40" and at 125.5 mm gives "V1 125.5".
            var handleName = viewId + " " + sizeMm?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var outcome = DrawingDimensionEditOps.SetTolerance(doc, swCreatedDimension, handleName,
                kind, tolerance.MinMm, tolerance.MaxMm);
            if (!outcome.Success)
            {
                // Said, not swallowed: the size is left to the title block.
                LeftSomeToTheTitleBlock = true;
                warnings.Add(
                    $"{viewId}: the reference's {kind} tolerance was not written on {handleName} mm — {outcome.Message}");
            }
        }

        // The selection is cleared once, after every dimension, so that no later step finds it
        // still populated.
        doc.ClearSelection2(true);
    }
}
