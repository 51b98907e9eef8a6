namespace Vellafen.Drawings.Qa
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Vellafen.Drawings.Contracts;
    using Vellafen.Drawings.Execution;
    using Vellafen.Drawings.Families;
    using Vellafen.Drawings.Planning;

    /// <summary>
    /// The quality checks that measure a delivered sheet against what the request — and the
    /// company standard the request was judged against — asked it to be. Measured from the
    /// snapshot the delivery run read off the host and the document's own unit.
    /// A scale, sheet size, unit, or projection the sheet could not be read at is
    /// <see cref="QualityOutcome.Unmeasured"/>: the code makes no defect claim about a document it
    /// could not look at, and says so.
    /// </summary>
    public static class DrawingConformance
    {
        /// <summary>The category these checks report under.</summary>
        public const string Category = "Conformance";

        /// <summary>
        /// How far, relative to the expected ratio, a delivered scale may sit from the one asked
        /// for before the sheet is contradicting it.
        /// </summary>
        public const double ScaleTolerance = 1e-6;

        /// <summary>The slack allowed on each sheet edge. A delivered sheet's readback is metres with rounding; 2 mm is clear of readback noise and far inside the gap between any two ISO sizes.</summary>
        public const double SheetSizeToleranceMetres = 0.002;

        /// <summary>The source a check names when the request asked for the figure ("the requested 1:2").</summary>
        public const string RequestedSource = "the requested";

        /// <summary>The source a check names when the company standard's learned figure answers ("the references' 1:5").</summary>
        public const string LearnedSource = "the references'";

        /// <summary>
        /// The checks the request and the company standard owe the delivered sheet. A request's
        /// scale, sheet size, and unit win; beneath each, the company standard's learned figure is
        /// checked where it binds. The projection and the view kinds are checked only where the
        /// request names them.
        /// </summary>
        public static IReadOnlyList<QualityCheck> Checks(DrawingQualityInput input)
        {
            RequestedOutcome requested = input.Requested;
            CompanyDrawingStandard standard = input.Standard;
            List<QualityCheck> checks = new List<QualityCheck>();
            // Every check below reads this one snapshot, so all of them judge the same sheet.
            SheetLayoutInfo sheet = input.Snapshot.Sheet;

            // A request's figure wins; without one, the company standard's learned figure is
            // checked where the standard holds one.
            if (requested.Scale is double scale)
            {
                // The source phrase travels into every message, so a reader can tell a requested
                // figure from a learned one.
                checks.Add(Scale(sheet, scale, RequestedSource));
            }
            else if (LearnedScale(standard, input.PartType) is double learned)
            {
                checks.Add(Scale(sheet, learned, LearnedSource));
            }

            if (requested.SheetSize is string asked)
            {
                // A requested size may match either orientation; a learned size must match as it
                // stands.
                checks.Add(SheetSize(sheet, asked, RequestedSource, eitherOrientation: true));
            }
            else if (LearnedSheetSize(standard, input.PartType) is string sizeToken)
            {
                checks.Add(SheetSize(sheet, sizeToken, LearnedSource, eitherOrientation: false));
            }

            if (requested.Units is string units)
            {
                checks.Add(Units(input.DocumentUnit, units, RequestedSource));
            }
            else if (LearnedUnits(standard) is string learnedUnits)
            {
                checks.Add(Units(input.DocumentUnit, learnedUnits, LearnedSource));
            }

            // Projection and view kinds have no learned fallback: without a request they are not
            // checked at all.
            if (requested.Projection is string projection)
            {
                checks.Add(Projection(sheet, projection));
            }

            // An empty list of view kinds counts as no request, so it adds no check.
            if (requested.ViewKinds is IReadOnlyList<string> { Count: > 0 } kinds)
            {
                checks.Add(Views(input.Snapshot.Views, kinds));
            }

            return checks;
        }

        /// <summary>The learned scale the company standard fixes where its scale policy binds — asked after the request, never instead of it.</summary>
        private static double? LearnedScale(CompanyDrawingStandard? standard, string partType)
        {
            // A learned scale is offered only where the standard's scale policy binds; a loose
            // policy adds no check.
            if (standard == null || !LearnedVariability.Binds(standard.Common.ScalePolicy?.Variability))
            {
                return null;
            }

            // The learned scale is used only to tell whether the standard holds one; the figure
            // checked is the resolved scale.
            return PlanScaleResolver.LearnedScale(standard, partType) is null
                ? null
                : PlanScaleResolver.ResolveScale(standard, partType);
        }

        /// <summary>The sheet size the company standard prescribes for the part type.</summary>
        private static string LearnedSheetSize(Vellafen.Drawings.Contracts.CompanyDrawingStandard? standard, string partType)
            => LearnedSheetPolicy.PrescribedSheetSize(standard, partType);

        /// <summary>The unit the document is held to: the code in the standard's metadata, and nothing at all where the standard names no known unit.</summary>
        private static string? LearnedUnits(CompanyDrawingStandard? standard)
        {
            string? text = standard?.Common.Metadata?.LinearUnit;
            // The raw metadata text is returned, not the canonical kind. The Units check
            // canonicalises it again.
            return LinearUnitVocabulary.Canonical(text) != LinearUnitKind.Unknown ? text : null;
        }

        private static QualityCheck Scale(SheetLayoutInfo sheet, double expected, string source)
        {
            string display = PlanScaleResolver.ScaleDisplay(expected);
            string requirement = $"the sheet is delivered at {source} {display}";
            // A delivered sheet reports its scale as one ratio: the decimal the host reads, where
            // there is one, or the ratio printed on the sheet.
            double? actual = sheet.ScaleDecimal is double decimalScale
                ? decimalScale
                : WrittenScales.Of(sheet.ScaleDisplay);
            // A missing scale, zero, a negative value or NaN all fail this test, so the result is
            // unmeasured rather than a false mismatch.
            if (actual is not { } value || !(value > 0))
            {
                return Unmeasured(
                    "conformance.scale",
                    requirement,
                    $"{source} {display} could not be checked — the delivered sheet reports no readable scale");
            }

            // Outside the measuring band the sheet is contradicting the standard or the request
            // that fixed its scale.
            if (!(Math.Abs(value - expected) <= expected * ScaleTolerance))
            {
                return Fail(
                    "conformance.scale",
                    requirement,
                    $"{source} scale is {display}; the sheet holds {PlanScaleResolver.ScaleDisplay(value)}. Every "
                    + "dimension on this drawing was produced at a scale this drawing was not meant to carry");
            }

            return Pass("conformance.scale", requirement, $"delivered at {source} {display}");
        }

        private static QualityCheck SheetSize(SheetLayoutInfo sheet, string expected, string source, bool eitherOrientation)
        {
            string requirement = $"the sheet is delivered at {source} size {expected}";
            // A zero or negative edge means the host gave no size. Reporting that as a mismatch
            // would make a defect claim about a sheet the code could not read.
            if (sheet.WidthMetres <= 0 || sheet.HeightMetres <= 0)
            {
                return Unmeasured(
                    "conformance.sheet_size",
                    requirement,
                    $"{source} size {expected} could not be checked — the delivered sheet reports no readable size");
            }

            bool WithinTolerance(FamilyPaperSize size) =>
                Close(sheet.WidthMetres, size.WidthMetres) && Close(sheet.HeightMetres, size.HeightMetres);

            // A request names a size, not an orientation, so it is turned like the sheet as
            // delivered; a learned size is compared as it stands.
            FamilyPaperSize expectedSize = SheetGeometry.Resolve(eitherOrientation
                ? SheetGeometry.TurnedLike(expected, SheetGeometry.TokenForMeasured(sheet.WidthMetres, sheet.HeightMetres))
                : expected);
            // Each edge is judged on its own within 2 mm, so an A3 sheet read as 0.4195 x 0.297
            // still passes against 420 x 297 mm.
            if (!WithinTolerance(expectedSize))
            {
                return Fail(
                    "conformance.sheet_size",
                    requirement,
                    $"{source} size is {expected} ({Mm(expectedSize.WidthMetres)} x {Mm(expectedSize.HeightMetres)} mm); the "
                    + $"sheet measures {Mm(sheet.WidthMetres)} x {Mm(sheet.HeightMetres)} mm");
            }

            return Pass(
                "conformance.sheet_size",
                requirement,
                $"delivered at {source} {expected} ({Mm(expectedSize.WidthMetres)} x {Mm(expectedSize.HeightMetres)} mm)");
        }

        private static QualityCheck Units(LinearUnitKind delivered, string expected, string source)
        {
            string requirement = $"the drawing is dimensioned in {source} {expected}";
            LinearUnitKind asked = LinearUnitVocabulary.Canonical(expected);
            // An expected unit the vocabulary does not know is reported as unmeasured, not failed:
            // there is nothing to compare against.
            if (asked == LinearUnitKind.Unknown)
            {
                return Unmeasured("conformance.units", requirement, $"'{expected}' names no unit this product knows");
            }

            if (delivered == LinearUnitKind.Unknown)
            {
                return Unmeasured(
                    "conformance.units",
                    requirement,
                    $"{source} {asked} could not be checked — the delivered document's linear unit could not be read");
            }

            // Units are compared as canonical kinds, so two spellings of the same unit match.
            if (delivered != asked)
            {
                return Fail(
                    "conformance.units",
                    requirement,
                    $"{source} unit is {asked}; the drawing is dimensioned in {delivered}. Every value on this "
                    + "sheet reads in a unit this drawing was not meant to carry");
            }

            return Pass("conformance.units", requirement, $"dimensioned in {source} {delivered}");
        }

        private static QualityCheck Projection(SheetLayoutInfo sheet, string requested)
        {
            string requirement = "the sheet uses the requested " + requested + " projection";
            string? asked = DrawingProjections.Canonical(requested);
            if (asked == null)
            {
                return Unmeasured("conformance.projection", requirement, $"'{requested}' names no projection this product knows");
            }

            // A sheet that reports no projection is unmeasured, not a failure.
            if (string.IsNullOrWhiteSpace(sheet.Projection))
            {
                return Unmeasured(
                    "conformance.projection",
                    requirement,
                    $"{asked} projection was requested and the delivered sheet reports none");
            }

            string? delivered = DrawingProjections.Canonical(sheet.Projection);
            if (delivered == null)
            {
                return Unmeasured(
                    "conformance.projection",
                    requirement,
                    $"{asked} projection was requested and the sheet reports '{sheet.Projection}', which names no "
                    + "projection this product knows");
            }

            // Both sides are canonical by now; ignoring case keeps the comparison from depending
            // on the canonical spelling.
            if (!string.Equals(delivered, asked, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(
                    "conformance.projection",
                    requirement,
                    $"{asked} was requested; the sheet is set to {delivered}. Every projected view on this drawing "
                    + $"sits on the opposite side from the one the request asked for");
            }

            return Pass("conformance.projection", requirement, $"requested and delivered {asked}");
        }

        private static QualityCheck Views(IReadOnlyList<ViewLayoutInfo> delivered, IReadOnlyList<string> requested)
        {
            string requirement = "every requested view kind is on the sheet";
            // Only views that name at least one kind can show a kind present. If none can, the
            // whole check is unmeasured, not a list of every kind as missing.
            List<ViewLayoutInfo> describable = delivered.Where(view => SheetViewKinds.Delivered(view).Count > 0).ToList();
            if (describable.Count == 0)
            {
                return Unmeasured(
                    "conformance.views",
                    requirement,
                    $"{requested.Count} view kind(s) were requested and no delivered view names an orientation or type");
            }

            // Duplicates in the request are kept, so a kind asked twice and absent is listed
            // twice.
            List<string> missing = requested
                .Where(kind => !describable.Exists(view => Names(view, kind)))
                .ToList();
            if (missing.Count > 0)
            {
                return Fail(
                    "conformance.views",
                    requirement,
                    $"requested {string.Join(", ", requested)}; the sheet is missing {string.Join(", ", missing)}");
            }

            return Pass("conformance.views", requirement, $"all {requested.Count} requested view kind(s) present");
        }

        private static bool Names(ViewLayoutInfo view, string kind)
        {
            foreach (string token in SheetViewKinds.Delivered(view))
            {
                // This is a substring match without regard to case, so a requested kind matches
                // any delivered token that contains it.
                if (token.Contains(kind, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Close(double a, double b) => Math.Abs(a - b) <= SheetSizeToleranceMetres;

        /// <summary>
        /// Metres to millimetres as written, rounded to at most one decimal place, so the numbers
        /// compare by eye.
        /// </summary>
        private static string Mm(double metres) =>
            (metres * 1000.0).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Every outcome carries blocker severity, so an unmeasured check weighs the same as a
        /// failure wherever severity decides.
        /// </summary>
        private static QualityCheck Pass(string id, string requirement, string evidence)
            => new QualityCheck(id, Category, requirement, QualityOutcome.Pass, evidence, QualitySeverity.Blocker);

        private static QualityCheck Fail(string id, string requirement, string evidence)
            => new QualityCheck(id, Category, requirement, QualityOutcome.Fail, evidence, QualitySeverity.Blocker);

        private static QualityCheck Unmeasured(string id, string requirement, string evidence)
            => new QualityCheck(id, Category, requirement, QualityOutcome.Unmeasured, evidence, QualitySeverity.Blocker);
    }
}
