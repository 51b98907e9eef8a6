/*
 * Sealed records describe the printed elements of a drawing pack. Each one passes its id, printed
 * text, optional source id and a view id to PackElement, and overrides Kind with its own PackKind.
 * Title fields, features and components pass null as the view id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Qa.Review
{
    /// <summary>A title-block field and the custom property it is linked to.</summary>
    public sealed record PackTitleField(string Id, string Printed, string? SourceId, string Field, string LinkedProperty)
        : PackElement(Id, Printed, SourceId, null)
    { public override PackKind Kind => PackKind.TitleField; }

    /// <summary>A table with its printed cell strings.</summary>
    public sealed record PackTable(string Id, string Printed, string? SourceId, string? ViewId, string Type, IReadOnlyList<IReadOnlyList<string>> Rows, bool LinkTemplate)
        : PackElement(Id, Printed, SourceId, ViewId)
    {
        public override PackKind Kind => PackKind.Table;

        /// <summary>Table type plus the printed cells in row-major order — order matters, a swapped row is a mismatch.</summary>
        public string Signature => Type + "|" + string.Join("|", Rows.Select(row => string.Join("\u001F", row)));
    }

    /// <summary>
    /// The view id here is non-nullable, unlike the base record's.
    /// </summary>
    public sealed record PackBalloon(string Id, string Printed, string? SourceId, string ViewId) : PackElement(Id, Printed, SourceId, ViewId)
    { public override PackKind Kind => PackKind.Balloon; }

    /// <summary>
    /// This record also requires a view id.
    /// </summary>
    public sealed record PackSymbol(string Id, string Printed, string? SourceId, string ViewId, string Family, string FamilyKey)
        : PackElement(Id, Printed, SourceId, ViewId)
    { public override PackKind Kind => PackKind.Symbol; }

    /// <summary>
    /// The view id is fixed to null, and Quantities may be absent.
    /// </summary>
    public sealed record PackFeature(string Id, string Printed, string? SourceId, string Class, Coverage Coverage, PartQuantities? Quantities)
        : PackElement(Id, Printed, SourceId, null)
    { public override PackKind Kind => PackKind.Feature; }

    /// <summary>
    /// Mass and diameter are nullable, and the envelope list has no fixed length.
    /// </summary>
    public sealed record PartQuantities(double? MassKg, int MassDecimals, IReadOnlyList<double> EnvelopeMm, double? DiameterMm);

    /// <summary>
    /// The view id is fixed to null.
    /// </summary>
    public sealed record PackComponent(string Id, string Printed, string? SourceId, string Item, bool Ballooned)
        : PackElement(Id, Printed, SourceId, null)
    { public override PackKind Kind => PackKind.Component; }
}
