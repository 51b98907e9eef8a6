using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The document's length and angle display units, each an explicit absence rather than a mistake.
/// </summary>
public readonly record struct EquationValueUnits(LinearUnit? Length, bool? AnglesInRadians)
{
    /// <summary>
    /// One relation's value as a single row.
    ///
    /// <para>
    /// A linear dimension with a readable unit yields <c>valueMm</c>; an angular one with a readable
    /// setting yields <c>valueDeg</c>; everything else -- a global variable, a measure, or an unknown
    /// unit -- yields one row in the value's raw document units, so the value is never dropped.
    /// </para>
    /// </summary>
    public EquationRowValue Of(EquationRelation relation, DimensionKind lhsKind) =>
        lhsKind switch
        {
            DimensionKind.Linear when Length is { } unit => new EquationRowValue(
                EquationRowValue.MillimetresKey,
                UnitConvert.MetersToMm(LinearUnits.ToMeters(relation.Value, unit))),
            DimensionKind.Angular when AnglesInRadians is { } radians => new EquationRowValue(
                EquationRowValue.DegreesKey,
                radians ? UnitConvert.RadiansToDegrees(relation.Value) : relation.Value),
            _ => new EquationRowValue(EquationRowValue.DocumentUnitsKey, relation.Value)
        };
}

/// <summary>
/// One numeric row an equation appendix echoes, in one unit.
/// </summary>
/// <param name="Key">
/// <c>valueMm</c> or <c>valueDeg</c> for a dimension whose unit could be decided, otherwise
/// <c>value</c> in the document's units.
/// </param>
/// <param name="Value">The number, in the unit <paramref name="Key"/> names.</param>
public readonly record struct EquationRowValue(string Key, double Value)
{
    /// <summary>Millimetres.</summary>
    public const string MillimetresKey = "valueMm";

    /// <summary>Degrees.</summary>
    public const string DegreesKey = "valueDeg";

    /// <summary>The document's own length and angle units, when neither of the above applies.</summary>
    public const string DocumentUnitsKey = "value";
}

/// <summary>
/// Every equation's current value, each reported in the unit the equation is measured in.
///
/// <para>
/// SolidWorks expresses an equation's value in its own document units, and an angular dimension's value
/// is in radians only under the document option reported here, so the value is normalised once, up front,
/// rather than at every consumer.
/// </para>
/// </summary>
/// <param name="Units">The document's display units, both needed to convert.</param>
/// <param name="ByIndex">Every relation's echoed values, keyed by its index.</param>
public sealed record EquationRowValues(
    EquationValueUnits Units,
    IReadOnlyDictionary<int, EquationRowValue> ByIndex)
{
    /// <summary>
    /// Reads the document's display units and converts every relation's value.
    ///
    /// <para>
    /// One read of model content, so the caller decides when. The dimension kind is resolved by the
    /// relation's own LHS name.
    /// </para>
    /// </summary>
    public static EquationRowValues Read(IModelDoc2 doc, EquationGraph graph)
    {
        // Each unit is read once for the whole graph, and a null means the unit could not be read.
        var units = new EquationValueUnits(
            DocumentUnitSystem.ReadLengthUnit(doc),
            DocumentUnitSystem.ReadAnglesInRadians(doc));
        // ToDictionary throws if two relations share the same index.
        var byIndex = graph.Relations.ToDictionary(
            relation => relation.Index,
            relation => units.Of(relation, KindOf(doc, relation)));
        return new EquationRowValues(units, byIndex);
    }

    private static DimensionKind KindOf(IModelDoc2 doc, EquationRelation relation)
    {
        // Global variables and measure equations (empty LHS) are never looked up, and they fall
        // back to document units.
        if (relation.IsGlobal || relation.Lhs.Length == 0)
        {
            return DimensionKind.Unknown;
        }

        try
        {
            // A parameter that is not a dimension, or a COM failure, gives Unknown, so the value
            // is kept in raw document units.
            return doc.Parameter(relation.Lhs) is IDimension dimension
                ? DimensionKindReader.Classify(dimension)
                : DimensionKind.Unknown;
        }
        catch
        {
            return DimensionKind.Unknown;
        }
    }
}
