using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A dimension just inserted into a view, captured when it is created rather
/// than read back by name later.
/// </summary>
internal sealed class CreatedDimension
{
    /// <summary>The primary dimension every single-value annotation carries.</summary>
    private const int PrimaryDimension = 0;

    /// <summary>The configuration a dimension of this nature is read under.</summary>
    private const string AnyConfiguration = "";

    private readonly IDisplayDimension? _display;
    private readonly IDimension? _dimension;

    private CreatedDimension(IDisplayDimension? display, IDimension? dimension, string? id)
    {
        _display = display;
        _dimension = dimension;
        Id = id;
    }

    /// <summary>
    /// The name the dimension's annotation answers to, when it could be read.
    /// </summary>
    public string? Id { get; }

    /// <summary>
    /// Captures what one inserted dimension reported, every fact narrowed. Any
    /// of them may be unread, and a label that then misses its optional
    /// identity is recorded against that one intent rather than aborting its
    /// sheet.
    /// </summary>
    /// <param name="display">The inserted dimension's display interface.</param>
    public static CreatedDimension Of(IDisplayDimension display)
    {
        // Each read is attempted on its own, so one fault leaves only that field null.
        var dimension = ComRead.Attempt("IDisplayDimension.GetDimension2", () => display.GetDimension2(PrimaryDimension)).Value;
        var annotation = ComRead.Attempt("IDisplayDimension.GetAnnotation",
            () => display.GetAnnotation() as IAnnotation).Value;
        // The name is read only when an annotation was obtained, and stays null otherwise.
        var id = annotation is null ? null : ComRead.Attempt("IAnnotation.GetName", () => Supplied.Text(annotation.GetName())).Value;
        return new CreatedDimension(display, dimension, id);
    }

    /// <summary>The dimension's measured value in metres, when it has one.</summary>
    public ComRead<double> ValueM() => _dimension is null
        ? ComRead<double>.Unread("IDimension.GetSystemValue2", "the display dimension exposes no dimension")
        : ComRead.Attempt("IDimension.GetSystemValue2", () => _dimension.GetSystemValue2(AnyConfiguration));

    /// <summary>The dimension's displayed text.</summary>
    public ComRead<string> Text() => ComRead.Attempt("IDisplayDimension.GetText", () => _display!.GetText(PrimaryDimension) ?? "");

    /// <summary>The dimension's value-based control kind.</summary>
    public ComRead<int> Type() => ComRead.Attempt("IDisplayDimension.Type2", () => _display!.Type2);

    /// <summary>
    /// Applies the requested text, tolerance, precision and units to the
    /// inserted dimension. One rejected adjustment is recorded as its own
    /// warning and the others are still offered.
    /// </summary>
    public IReadOnlyList<string> ApplyStyle(IModelDoc2 doc, string tool, DrawingEditRequest request)
    {
        // Fault messages fall back to the tool name when the annotation's name was not read.
        var name = Id ?? tool;
        var faults = new List<string>();
        if (request.Prefix is not null || request.Suffix is not null)
            Note(faults, DrawingDimensionEditOps.SetText(doc, _display!, name, request.Prefix, request.Suffix, null, null, null));
        // Precision travels with the tolerance. It is set on its own only when no tolerance kind
        // is requested, so it is never applied twice.
        if (request.ToleranceKind is not null)
            Note(faults, DrawingDimensionEditOps.SetTolerance(doc, _display!, name, request.ToleranceKind,
                request.ToleranceMinMm, request.ToleranceMaxMm, request.Precision));
        else if (request.Precision.HasValue)
            Note(faults, DrawingDimensionEditOps.SetPrecision(doc, _display!, name, request.Precision, null));
        if (request.DimensionUnit is not null || request.FractionDenominator is not null)
            Note(faults, DrawingDimensionEditOps.SetUnits(tool, _display!, name, request.DimensionUnit,
                request.FractionDenominator));
        return faults;
    }

    /// <summary>Records a style adjustment SolidWorks refused, when it did.</summary>
    private static void Note(List<string> faults, DrawingEditResult result)
    {
        // A refusal without a message still leaves one entry, so every failed adjustment is
        // counted.
        if (!result.Success) faults.Add(result.Message ?? "the style change reported no reason");
    }
}
