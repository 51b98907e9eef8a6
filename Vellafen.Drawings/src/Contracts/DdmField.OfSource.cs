using System;
using Vellafen.Drawings.Execution.Toolbox.Verification;

namespace Vellafen.Drawings.Contracts;

/// <summary>One property of a native-document element and how its value is shaped. The reader is a delegate over an SDK COM element —
/// the boundary-located dispatch; nothing reflects. Not every property earns a row: only those carrying value the
/// pipeline keys on, measures (a pinned scratch probe: a view's 96-odd raw members reduce to ~14, an annotation's 63 to ~13). The table
/// is the contract; the reader is a row's implementation detail. G-Line: a field is the pin's unit; the table of them is its contract;
/// what the table drives is another arc.</summary>
public sealed class DdmField<TSource> : DdmField
{
    /// <summary>
    /// Invoked once per Read; the field holds no value of its own, so each read reflects the
    /// element's state at that call.
    /// </summary>
    private readonly Func<TSource, DdmValue> _read;
    /// <summary>
    /// Null means the census member's owner is the subject; only ReadAt supplies a non-null one.
    /// </summary>
    private readonly Func<TSource, string> _subject;

    /// <summary>
    /// Private so every field comes from a named factory, which fixes the shape and placement
    /// together and cannot pair them inconsistently.
    /// </summary>
    private DdmField(DdmElementKind kind, string name, DdmValueShape shape, bool placement,
        Func<TSource, DdmValue> read, Func<TSource, string> subject = null)
        : base(kind, name, shape, placement)
        => (_read, _subject) = (read, subject);

    /// <summary>
    /// Exceptions from the SDK reader propagate to the caller unchanged; nothing here catches them.
    /// </summary>
    internal DdmValue Read(TSource source) => _read(source);

    /// <summary>The owner a field is about, per row for the rows whose subject is the reader's own parameter rather than the census
    /// member's owner. Null where the census member's owner is the subject.</summary>
    internal string SubjectOf(TSource source) => _subject?.Invoke(source);

    /// <summary>This field about an explicit subject.</summary>
    internal DdmField<TSource> ReadAt(Func<TSource, string> subject) => new(Kind, Name, Shape, Placement, _read, subject);

    /// <summary>
    /// Text is never a placement, so it sits outside the paper's reference frame.
    /// </summary>
    internal static DdmField<TSource> Text(DdmElementKind kind, string name, Func<TSource, string> read)
        => new(kind, name, DdmValueShape.Text, false, source => DdmValue.Text(read(source)));

    /// <summary>
    /// Shares the Point shape with Extent; only the placement flag true tells a location from a
    /// width/height pair.
    /// </summary>
    internal static DdmField<TSource> Placed(DdmElementKind kind, string name, Func<TSource, double[]> read)
        => new(kind, name, DdmValueShape.Point, true, source => DdmValue.Point(read(source)));

    /// <summary>A 2-D extent from the SDK: a point-shaped width/height pair with placement false, since it is neither in the
    /// paper's reference frame nor a location.</summary>
    internal static DdmField<TSource> Extent(DdmElementKind kind, string name, Func<TSource, double[]> read)
        => new(kind, name, DdmValueShape.Point, false, source => DdmValue.Point(read(source)));

    /// <summary>
    /// A box is placed, like Placed, because its corners lie in the paper's frame.
    /// </summary>
    internal static DdmField<TSource> Outline(DdmElementKind kind, string name, Func<TSource, double[]> read)
        => new(kind, name, DdmValueShape.Box, true, source => DdmValue.Box(read(source)));

    /// <summary>
    /// Scale, Length and Number all wrap a nullable double; the shape alone records which meaning
    /// the value carries.
    /// </summary>
    internal static DdmField<TSource> Scale(DdmElementKind kind, string name, Func<TSource, double?> read)
        => new(kind, name, DdmValueShape.Scale, false, source => DdmValue.Scale(read(source)));

    internal static DdmField<TSource> Length(DdmElementKind kind, string name, Func<TSource, double?> read)
        => new(kind, name, DdmValueShape.Length, false, source => DdmValue.Length(read(source)));

    internal static DdmField<TSource> Number(DdmElementKind kind, string name, Func<TSource, double?> read)
        => new(kind, name, DdmValueShape.Number, false, source => DdmValue.Number(read(source)));

    /// <summary>
    /// A null reader result is passed through, so a missing count stays distinct from zero.
    /// </summary>
    internal static DdmField<TSource> Count(DdmElementKind kind, string name, Func<TSource, int?> read)
        => new(kind, name, DdmValueShape.Count, false, source => DdmValue.Count(read(source)));

    internal static DdmField<TSource> Flag(DdmElementKind kind, string name, Func<TSource, bool?> read)
        => new(kind, name, DdmValueShape.Flag, false, source => DdmValue.Flag(read(source)));
}
