using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// The committed dimensions in view and component scope, in table order: structured columns, an
/// optional as-drawn value, and one fenced column with the dimension's written text.
/// <see cref="QueryText"/> renders both the system-unit value and the optional as-drawn value.
/// </summary>
internal static class DimsTopic
{
	public static IEnumerable<QueryItem> Items(QueryScope scope) =>
		scope.Dimensions
			.Where(dimension => scope.InView(dimension.View) && scope.OnComponent(dimension.Attachments))
			.Select(dimension => Item(scope, dimension));

	private static QueryItem Item(QueryScope scope, DdmDimension dimension) =>
		scope.OnSheet(new QueryLine("dim", scope.Handles.Of(dimension)), dimension.Sheet)
			.With("view", QueryText.Name(dimension.View))
			.With("type", QueryText.Token(dimension.Type))
			.With("value", Value(dimension))
			.Optional("asDrawn", AsDrawn(scope.Ddm.Document, dimension))
			.With("at", QueryText.Point(dimension.PositionM))
			.With("component", QueryText.Components(dimension.Attachments))
			.With("text", QueryText.Fenced(Reference.Ddm.DdmDimensionText.Written(dimension)))
			.As(dimension.Type ?? "?");

	/// <summary>
	/// For angular dimensions the system value is in radians despite its name; the
	/// millimetre-to-metre factor of 1/1000 undoes the stored scaling before degree conversion.
	/// </summary>
	private static string Value(DdmDimension dimension) =>
		IsAngular(dimension) && dimension.SystemValueMm is { } radians
			? QueryText.Degrees(FeatureEngine.Base.UnitConvert.MmToMeters(radians))
			: QueryText.Millimetres(dimension.SystemValueMm);

	/// <summary>
	/// The dimension's drawn unit in the feature-engine <see cref="FeatureEngine.Base.LinearUnit"/>
	/// vocabulary: its own linear unit canonicalized through <see cref="LinearUnitVocabulary"/>,
	/// or the document's linear unit when the dimension has none.
	/// </summary>
	private static FeatureEngine.Base.LinearUnit? DrawnIn(DdmDocument document, DdmDimension dimension)
	{
		LinearUnitKind drawn = LinearUnitVocabulary.Canonical(dimension.Protocol?.LinearUnit);
		// A dimension with no recognised unit of its own inherits the document's unit.
		LinearUnitKind systemIn = drawn != LinearUnitKind.None
			? drawn : LinearUnitVocabulary.Canonical(document.LinearUnit);
		return LinearUnitVocabulary.Measured(systemIn);
	}

	/// <summary>
	/// As-drawn text appears only for linear dimensions drawn in a unit other than millimetres,
	/// since the value column already shows millimetres; for example a value drawn in inches gets
	/// an extra inch rendering.
	/// </summary>
	private static string? AsDrawn(DdmDocument document, DdmDimension dimension) =>
		!IsAngular(dimension) && dimension.SystemValueMm is { } millimetres
			&& DrawnIn(document, dimension) is { } unit and not FeatureEngine.Base.LinearUnit.Millimeters
				? QueryText.Drawn(millimetres, unit)
				: null;

	/// <summary>
	/// Whether the dimension is angular by its committed type token.
	/// </summary>
	private static bool IsAngular(DdmDimension dimension) => dimension.Type == "angular";
}
