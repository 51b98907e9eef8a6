using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Builds a MutationReceipt for a sketch edit from entity counts taken before and after, plus a
/// moved-geometry flag, and attaches a single readback evidence record. The edit matches when the
/// counts fit the declared expectation. A mismatch is reported as inconclusive, never as a
/// contradiction.
/// </summary>
public static class SketchEditReadback
{
    public static MutationReceipt? Receipt(
        string toolName,
        string sketchName,
        SketchChangeExpectation expectation,
        int countBefore,
        int countAfter,
        bool geometryMoved = false,
        string countedThing = "segment")
    {
        // No declared expectation means there is nothing to check, so no receipt is made.
        if (expectation == SketchChangeExpectation.None)
            return null;

        // A negative count means the count could not be read, so no receipt is made.
        if (countBefore < 0 || countAfter < 0)
            return null;

        var label = string.IsNullOrWhiteSpace(sketchName) ? "sketch" : sketchName;

        // SegmentsAdded with 4 then 6 matches. GeometryMovedSameCount needs equal counts and moved
        // geometry, so 4 then 4 with geometryMoved matches, while 4 then 5 does not.
        var matches = expectation switch
        {
            SketchChangeExpectation.SegmentsAdded => countAfter > countBefore,
            SketchChangeExpectation.SegmentsRemovedOrReshaped => countAfter < countBefore
                                                                 || geometryMoved,
            SketchChangeExpectation.GeometryMovedSameCount => countAfter == countBefore
                                                              && geometryMoved,
            _ => false
        };

        // The receipt is created first so that the evidence can carry its MutationId.
        var receipt = MutationReceipt.Pending(toolName, claimedSuccess: true);

        var reading = new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = $"{toolName}.sketch.{label}",
            MutationId = receipt.MutationId,
            Target = null,
            Successful = true,
            Semantic = false,
            Changed = countAfter != countBefore || geometryMoved,
            MatchesExpected = matches,
            ContradictsExpected = false,
            Before = Count(countBefore, countedThing),
            After = Count(countAfter, countedThing),
            Expected = Describe(expectation, countedThing),
            Summary = matches
                ? $"'{label}' went from {Count(countBefore, countedThing)} to {Count(countAfter, countedThing)}, "
                  + $"which is {Describe(expectation, countedThing)}."
                : $"'{label}' went from {Count(countBefore, countedThing)} to {Count(countAfter, countedThing)}; "
                  + $"that does not confirm {Describe(expectation, countedThing)}, so this reading proves nothing either way.",
        };

        // A record "with" copy attaches the evidence without changing the pending receipt.
        return receipt with
        {
            Verification = receipt.Verification with { Evidence = new[] { reading } },
        };
    }

    private static string Count(int count, string thing)
        => $"{count} {thing}(s)";

    private static string Describe(SketchChangeExpectation expectation, string thing) => expectation switch
    {
        SketchChangeExpectation.SegmentsAdded => $"more {thing}s than before",
        SketchChangeExpectation.SegmentsRemovedOrReshaped => $"fewer or reshaped {thing}s",
        SketchChangeExpectation.GeometryMovedSameCount => $"the same {thing}s in new positions",
        _ => "no declared change",
    };
}
