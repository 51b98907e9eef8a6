using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning
{
    /// <summary>
    /// What a caller's request comes to once it has been measured against the views: the sheet the drawing is
    /// drawn on, the scale its views are drawn at, and — when one of those had to give — the warning that says
    /// which one gave and why.
    /// </summary>
    public readonly record struct RequestedFitOutcome(string SheetSize, double Scale, string Warning);

    /// <summary>
    /// Decides what a request for a sheet or a scale comes to once the views have been measured.
    ///
    /// The request is kept when it holds once every view's dimension lane has been reserved. When only the sheet
    /// was named, the largest scale that fits it is used. When only the scale was named, the smallest sheet on the
    /// ladder from the asked one that fits it is used. When both were named they are kept and the warning says the
    /// sheet will be crowded. A request that could not be measured at all, because no view or no bounding box was
    /// supplied, is returned unchanged, carrying the solver's own reason. When nothing fits, the solver's own sheet
    /// and scale are used and the warning says so.
    /// </summary>
    public static class RequestedFit
    {
        /// <summary>
        /// These three phrases complete sentences of the form "sheet X ... and is kept", so each
        /// must read after a sheet name.
        /// </summary>
        public const string BecauseAsked = "was asked for";
        public const string BecauseLearned = "is the size the reference drawings use";
        public const string BecauseBuiltInTemplate = "is the size the VELLAFEN template is drawn on";

        /// <summary>
        /// The answer for a request that should be kept and still drawn. <paramref name="solved"/> is what the
        /// estimator settled on; <paramref name="requestedSheetSize"/> and <paramref name="requestedScale"/> are
        /// the caller's own words, with nulls where the caller left it to the drawing to work out.
        ///
        /// The scales offered are bounded by <paramref name="scaleCeiling"/> when one is given. A scale at or above
        /// that ceiling that fits the sheet without a full dimension lane reserved is kept, with a warning that the
        /// lanes run tight.
        /// </summary>
        public static RequestedFitOutcome Honour(
            SheetFitEstimator.FitOutcome solved,
            string requestedSheetSize,
            double? requestedScale,
            IReadOnlyList<DrawingViewSpec> views,
            double[] boundingBoxMm,
            string draftingStandard = null,
            string heldBecause = BecauseAsked,
            double? scaleCeiling = null)
        {
            // A value the caller left null falls back to the solver's value, so every later check
            // measures a concrete sheet and scale.
            var sheetSize = requestedSheetSize ?? solved.SheetSize;
            var scale = requestedScale ?? solved.Scale;
            // A null or empty view list, a bounding box with fewer than two values, or a scale of
            // zero or less cannot be measured. The request is then returned as resolved, with the
            // solver's warning carried through.
            if (Unmeasurable(views, boundingBoxMm, scale))
            {
                return new RequestedFitOutcome(sheetSize, scale, solved.Warning);
            }

            // Sheet named, scale left open: draw at the largest scale the sheet holds when that is larger.
            if (requestedSheetSize != null && requestedScale == null)
            {
                var heldScale = LargestScaleThatHolds(views, boundingBoxMm, sheetSize, draftingStandard, scaleCeiling);
                // A smaller rung never replaces the solver's scale here; if the largest fitting
                // scale is not larger, the request falls through to the plain Holds check at the
                // solver's scale.
                if (heldScale is double scaleThatHolds && scaleThatHolds > scale)
                {
                    return new RequestedFitOutcome(
                        sheetSize,
                        scaleThatHolds,
                        $"sheet {sheetSize} {heldBecause} and is kept, drawn at " +
                        $"{PlanScaleResolver.ScaleDisplay(scaleThatHolds)}, the largest scale that fits it");
                }
            }

            // Reached when the sheet was not named, when a scale was named, or when no larger
            // scale fitted the named sheet.
            if (Holds(views, boundingBoxMm, scale, sheetSize))
            {
                return new RequestedFitOutcome(sheetSize, scale, solved.Warning);
            }

            // At or above the ceiling, a scale that fits without the full lanes reserved is kept.
            if (scaleCeiling is double ceiling
                && scale >= ceiling
                && SheetFitEstimator.FitsAnyArrangement(views, boundingBoxMm, scale, sheetSize, false))
            {
                return new RequestedFitOutcome(
                    sheetSize,
                    scale,
                    $"sheet {sheetSize} holds these views at {PlanScaleResolver.ScaleDisplay(scale)}, the scale the " +
                    "reference drawings are drawn at, though not with a full dimension lane reserved on every side — " +
                    "the scale the standard names is kept and the lanes run tight");
            }

            // Both were named: both are kept and the warning says the sheet will be crowded.
            if (requestedSheetSize != null && requestedScale != null)
            {
                // Both values came from the caller, so neither gives way even though the lanes do
                // not fit; the solver's warning is appended in brackets.
                return new RequestedFitOutcome(
                    sheetSize,
                    scale,
                    $"sheet {sheetSize} at {PlanScaleResolver.ScaleDisplay(scale)} {heldBecause} and both are kept, " +
                    "but these views do not fit it once every view's dimension lane is reserved — the sheet will be crowded. " +
                    "Name only the sheet, or only the scale, and the other will be chosen to fit" +
                    FitSuffix(solved));
            }

            if (requestedSheetSize != null)
            {
                // Reached only when the sheet was named and the solver's scale failed even with
                // relaxed lanes, so any rung found here is smaller than that scale rather than
                // larger.
                var largerScale = LargestScaleThatHolds(views, boundingBoxMm, sheetSize, draftingStandard, scaleCeiling);
                if (largerScale is double scaleThatHolds)
                {
                    return new RequestedFitOutcome(
                        sheetSize,
                        scaleThatHolds,
                        $"sheet {sheetSize} {heldBecause} and is kept, but it does not hold these views at " +
                        $"{PlanScaleResolver.ScaleDisplay(scale)} once every view's dimension lane is reserved — " +
                        $"drawn at {PlanScaleResolver.ScaleDisplay(scaleThatHolds)}, the largest scale that fits it");
                }
            }

            if (requestedScale != null)
            {
                // The ladder starts at the asked or solved sheet, so if that sheet already held,
                // Holds above would have returned first. A null result means no sheet on the
                // ladder holds the views at this scale.
                var largerSheet = SmallestSheetThatHolds(views, boundingBoxMm, scale, sheetSize);
                if (largerSheet != null)
                {
                    return new RequestedFitOutcome(
                        largerSheet,
                        scale,
                        $"{PlanScaleResolver.ScaleDisplay(scale)} was asked for and is kept, but sheet {sheetSize} " +
                        $"does not hold these views at it once every view's dimension lane is reserved — " +
                        $"drawn on sheet {largerSheet}, the smallest that fits them at that scale");
                }
            }

            // Nothing on either ladder fitted, so both requested values give way to the solver's
            // sheet and scale. When only a scale was asked, the message names that scale rather
            // than the sheet.
            return new RequestedFitOutcome(
                solved.SheetSize,
                solved.Scale,
                $"{Asked(requestedSheetSize, sheetSize, scale, heldBecause)} holds these views at nothing on the ladder once " +
                $"every view's dimension lane is reserved — drawn on sheet {solved.SheetSize} at " +
                $"{PlanScaleResolver.ScaleDisplay(solved.Scale)}, which does" + FitSuffix(solved));
        }

        private static bool Unmeasurable(IReadOnlyList<DrawingViewSpec> views, double[] boundingBoxMm, double scale)
        {
            return views is null || views.Count <= 0
                || boundingBoxMm is null || boundingBoxMm.Length < 2
                || scale <= 0d;
        }

        // The same lanes the estimator reserves, so "holds here" means exactly what the estimator means by it.
        private static bool Holds(IReadOnlyList<DrawingViewSpec> views, double[] boundingBoxMm, double scale, string sheetSize)
        {
            return SheetFitEstimator.FitsAnyArrangement(views, boundingBoxMm, scale, sheetSize, true);
        }

        /// <summary>
        /// The scale that holds the views on this sheet and is largest, inside the caller's ceiling when there is
        /// one. The standard's ladder is walked downwards from its largest scale.
        /// </summary>
        private static double? LargestScaleThatHolds(
            IReadOnlyList<DrawingViewSpec> views,
            double[] boundingBoxMm,
            string sheetSize,
            string draftingStandard,
            double? scaleCeiling)
        {
            // Candidates above the ceiling are dropped before ordering, so with a ceiling the
            // answer is never larger than it. Null means no rung on the ladder holds the views on
            // this sheet; the cast to double? is what lets FirstOrDefault say so, since a plain
            // double would default to zero.
            return StandardScaleLadder.ForStandard(draftingStandard)
                .Where(candidate => scaleCeiling is not double ceiling || candidate <= ceiling)
                .OrderByDescending(candidate => candidate)
                .Cast<double?>()
                .FirstOrDefault(candidate => Holds(views, boundingBoxMm, candidate!.Value, sheetSize));
        }

        /// <summary>
        /// The first sheet on the ladder from the asked one that holds these views at this scale.
        /// </summary>
        private static string SmallestSheetThatHolds(IReadOnlyList<DrawingViewSpec> views, double[] boundingBoxMm, double scale, string startSheetSize)
        {
            return SheetGeometry.LadderFor(startSheetSize)
                .FirstOrDefault(candidate => Holds(views, boundingBoxMm, scale, candidate));
        }

        private static string Asked(string requestedSheetSize, string sheetSize, double scale, string heldBecause)
        {
            return requestedSheetSize is null
                ? $"a scale of {PlanScaleResolver.ScaleDisplay(scale)}, which {RequestedFit.BecauseAsked},"
                : $"sheet {sheetSize}, which {heldBecause},";
        }

        private static string FitSuffix(SheetFitEstimator.FitOutcome solved)
        {
            // A null or empty solver warning adds nothing, so no empty brackets appear at the end
            // of the message.
            return string.IsNullOrEmpty(solved.Warning) ? "" : " (" + solved.Warning + ")";
        }
    }
}
