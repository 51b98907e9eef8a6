using System.Linq;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>One value in the document model — the literal thing Vellafen set (a title block text, a
/// sheet scale, a view position), the live thing now on the sheet, or the expected thing the spec
/// asked for. Two values are the same when they do not differ where a reader would look.</summary>
internal abstract record DdmValue
{
    // Precision everywhere a document model value is printed: a floating residue is rounded away so
    // the printed value reads as the drawn one.
    private const string LengthFormat = "0.###";
    private const string NumberFormat = "0.####";
    private const string Yes = "yes", No = "no";
    private const int PointCoordinates = 2;
    private const int BoxCoordinates = 4;
    private const int Width = 0;
    private const int Height = 1;
    private const string Elided = "...";

    /// <summary>True when <paramref name="other" /> is this value as a reader would read it.</summary>
    internal abstract bool Same(DdmValue other);

    /// <summary>The value as the model prints it.</summary>
    internal abstract string Show();

    // --- The statement's against side. A bare statement shows its own value; these two let one value
    // set its state against another value's reference, in whatever value kind, without any call site
    // knowing the kind. Text trims the shared front to keep the difference visible. A point, a number,
    // a count and a flag have no truncation to perform — the left and right readings are themselves.

    internal virtual string ShowBeside(DdmValue other) => Show();

    /// <summary>True when this value is the same text as <paramref name="other" /> apart from the
    /// clock. Text only; every other value kind answers no.</summary>
    internal virtual bool DriftsOnTheClockTo(DdmValue other) => false;

    // --- The kind-specific bits a bare Statement reads. Each kind that carries none answers
    // null / false.

    /// <summary>Text's words (normalized), null for every other kind.</summary>
    internal virtual string? AsText() => null;

    /// <summary>Count's number, null for every other kind.</summary>
    internal virtual int? AsCount() => null;

    /// <summary>Point's metres (X,Y), Box's metres (left,bottom,right,top), null for every other kind.</summary>
    internal virtual double[]? AsCoordinates() => null;

    /// <summary>True when this value is a reduction of <paramref name="other" /> — only a box can be
    /// smaller than another box. False on every other kind.</summary>
    internal virtual bool SmallerThan(DdmValue other) => false;
    internal bool Mentions(DdmValue other)
    {
        // Only text has words. Any other kind on either side gives no, and so does text that is
        // absent.
        string? own = AsText(), reference = other.AsText();
        return own is not null && reference is not null
            && own.Contains(reference, System.StringComparison.OrdinalIgnoreCase);
    }

    // --- The values. One per unit the document model reports.

    internal static DdmValue Text(string? text) =>
        new TextValue(string.IsNullOrWhiteSpace(text) ? null : DrawingText.Normalized(text!));

    /// <summary>A 2D sheet point in metres (X, Y) — a view's position, SolidWorks' own convention.</summary>
    internal static DdmValue Point(double[]? metres) =>
        new PointValue(metres is not null && metres.Length >= 2 ? metres.Take(2).ToArray() : null);

    /// <summary>An axis-aligned box in metres, (left, bottom, right, top) — a view's measured occupied
    /// extent on the sheet.</summary>
    internal static DdmValue Box(double[]? metres) =>
        new BoxValue(metres is not null && metres.Length >= 4 ? metres.Take(4).ToArray() : null);

    /// <summary>A sheet scale as a bare ratio (0.5 = 1:2).</summary>
    internal static DdmValue Scale(double? ratio) => new ScaleValue(ratio);

    /// <summary>A length, already converted to millimetres.</summary>
    internal static DdmValue Length(double? millimetres) => new LengthValue(millimetres);
    internal static DdmValue Number(double? value) => new NumberValue(value);
    internal static DdmValue Count(int? count) => new CountValue(count);
    internal static DdmValue Flag(bool? flag) => new FlagValue(flag);

    private static string Absent => "(none)";

    /// <summary>
    /// Two absent values are the same, while one absent and one present value differ. The
    /// comparison only runs when both are present.
    /// </summary>
    private static bool BothAbsentOr(double[]? left, double[]? right, System.Func<double[], double[], bool> same) =>
        left is not null && right is not null ? same(left, right) : left is null && right is null;

    private static bool BothAbsentOr(double? left, double? right, System.Func<double, double, bool> same) =>
        left is { } a && right is { } b ? same(a, b) : left is null && right is null;

    /// <summary>Millimetres between two sheet points at a coordinate offset (0: first corner, 2: second corner).</summary>
    private static double MillimetresBetween(double[] left, double[] right, int at)
    {
        // Reads the coordinate at the offset and the one after it as an X,Y pair. Callers pass 0
        // or 2, so every array here needs at least four entries for offset 2.
        double dx = left[at] - right[at], dy = left[at + 1] - right[at + 1];
        return Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(System.Math.Sqrt(dx * dx + dy * dy));
    }

    /// <summary>A two-coordinate sheet point (X,Y) from the offset, rounded for the reader.</summary>
    private static string SheetPoint(double[] metres, int at) =>
        $"({Vellafen.FeatureEngine.Base.UnitConvert.MillimetreText(metres[at])}, {Vellafen.FeatureEngine.Base.UnitConvert.MillimetreText(metres[at + 1])})";

    // The value kinds the model prints — one per unit the document is read in. Each compares the
    // way a reader would read it: text exactly, a point and a box to a tenth of a millimetre, a scale
    // and a length within a small tolerance, a number, a count and a flag exactly.
    private sealed record TextValue(string? Content) : DdmValue
    {
        /// <summary>
        /// Text must match exactly after normalization, ordinal and case-sensitive. Mentions, by
        /// contrast, ignores case.
        /// </summary>
        internal override bool Same(DdmValue other) => other is TextValue t
            && string.Equals(Content, t.Content, System.StringComparison.Ordinal);
        internal override string Show() => DocumentModelDiff.Show(Content);

        internal override string ShowBeside(DdmValue other)
        {
            if (Content is null || other.AsText() is not { } reference) return Show();
            // Counts the leading characters both texts share, stopping at the first mismatch or at
            // the end of the shorter text. With "Part number ABC-100" against "Part number
            // ABC-200", 16 characters match.
            int sharedFront = Content.Zip(reference).TakeWhile(pair => pair.First == pair.Second).Count();
            // A shared front under 37 characters is printed whole. Past that, the front is
            // replaced by the ellipsis so the part that differs stays in view.
            return sharedFront < 37
                ? Show()
                : DocumentModelDiff.Show(DdmValue.Elided + Content[sharedFront..]);
        }

        /// <summary>
        /// Gives no when compared against a value of a different kind.
        /// </summary>
        internal override bool DriftsOnTheClockTo(DdmValue other) =>
            other is TextValue t && ClockDrift.Drifted(Content, t.Content);

        internal override string? AsText() => Content;
    }

    private sealed record PointValue(double[]? Metres) : DdmValue
    {
        /// <summary>
        /// Compares the straight-line distance in millimetres, not each axis on its own. Offsets of
        /// 0.07 mm in X and in Y give 0.099 mm, so the points count as the same.
        /// </summary>
        internal override bool Same(DdmValue other) =>
            other is PointValue p && BothAbsentOr(Metres, p.Metres,
                (left, right) => MillimetresBetween(left, right, Width) <= 0.1);

        internal override double[]? AsCoordinates() => Metres;
        internal override string Show() => Metres is null ? Absent : SheetPoint(Metres, Width) + " mm";
    }

    private sealed record BoxValue(double[]? Metres) : DdmValue
    {
        /// <summary>
        /// Two boxes are the same when each pair of corners lies within a tenth of a millimetre.
        /// Both boxes are read in corner order, so swapped corners count as different.
        /// </summary>
        internal override bool Same(DdmValue other) =>
            other is BoxValue b && BothAbsentOr(Metres, b.Metres,
                (left, right) => MillimetresBetween(left, right, Width) <= 0.1
                              && MillimetresBetween(left, right, PointCoordinates) <= 0.1);

        internal override double[]? AsCoordinates() => Metres;

        /// <summary>
        /// A box is smaller only when it fits within the other box on both axes, to a tenth of a
        /// millimetre, and is shorter by more than that tolerance on at least one axis. A box of
        /// equal size is not smaller. Neither is a box that is wider but less tall.
        /// </summary>
        internal override bool SmallerThan(DdmValue other)
        {
            // Gives no when this box is absent or the other value has fewer than four coordinates,
            // so a point never counts as an allowed box.
            if (Metres is not { } own || other.AsCoordinates() is not { Length: >= BoxCoordinates } allowed)
                return false;
            const double quarterDisplacementTolerance = 0.1;
            // Measures the span along one axis from a corner coordinate to its opposite one, two
            // places later. Abs keeps the span positive when the corners come reversed. A box (0,
            // 0, 0.05, 0.02) spans 50 mm wide and 20 mm high.
            static double Span(double[] box, int axis) =>
                Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(System.Math.Abs(box[axis + BoxCoordinates / 2]
                                                                                  - box[axis]));
            return Span(own, Width) <= Span(allowed, Width) + quarterDisplacementTolerance
                && Span(own, Height) <= Span(allowed, Height) + quarterDisplacementTolerance
                && (Span(own, Width) < Span(allowed, Width) - quarterDisplacementTolerance
                    || Span(own, Height) < Span(allowed, Height) - quarterDisplacementTolerance);
        }
        internal override string Show() =>
            Metres is null ? Absent : SheetPoint(Metres, Width) + "-" + SheetPoint(Metres, BoxCoordinates / 2) + " mm";
    }

    private sealed record ScaleValue(double? Ratio) : DdmValue
    {
        internal override bool Same(DdmValue other) =>
            other is ScaleValue s && BothAbsentOr(Ratio, s.Ratio, (left, right) => System.Math.Abs(left - right) <= 1e-6);
        /// <summary>
        /// A zero or negative ratio prints as absent. Same still compares such ratios as numbers.
        /// </summary>
        internal override string Show() => Ratio is double r && r > 0 ? Drafting.ScaleSheetSolver.Ratio(r) : Absent;
    }

    private sealed record LengthValue(double? Millimetres) : DdmValue
    {
        /// <summary>
        /// Lengths within 0.05 mm are the same. Printed to three decimals, two lengths that read
        /// differently can still compare as the same.
        /// </summary>
        internal override bool Same(DdmValue other) =>
            other is LengthValue l && BothAbsentOr(Millimetres, l.Millimetres,
                (left, right) => System.Math.Abs(left - right) <= 0.05);
        internal override string Show() => Millimetres is { } mm
            ? mm.ToString(DdmValue.LengthFormat, System.Globalization.CultureInfo.InvariantCulture) + " mm"
            : Absent;
    }

    private sealed record NumberValue(double? Value) : DdmValue
    {
        /// <summary>
        /// Numbers must be exactly equal, with no tolerance. A floating residue such as
        /// 0.30000000000000004 therefore differs from 0.3, even though both print as 0.3.
        /// </summary>
        internal override bool Same(DdmValue other) =>
            other is NumberValue n && System.Nullable.Equals(Value, n.Value);
        internal override string Show() => Value is { } v
            ? v.ToString(DdmValue.NumberFormat, System.Globalization.CultureInfo.InvariantCulture)
            : Absent;
    }

    private sealed record CountValue(int? Value) : DdmValue
    {
        internal override bool Same(DdmValue other) => other is CountValue c && Value == c.Value;
        internal override int? AsCount() => Value;
        internal override string Show() => Value is { } v
            ? v.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : Absent;
    }

    private sealed record FlagValue(bool? Value) : DdmValue
    {
        internal override bool Same(DdmValue other) =>
            other is FlagValue f && Value == f.Value;
        /// <summary>
        /// A missing flag prints differently from no and never equals false.
        /// </summary>
        internal override string Show() => Value is null ? Absent : (Value == true ? Yes : No);
    }
}
