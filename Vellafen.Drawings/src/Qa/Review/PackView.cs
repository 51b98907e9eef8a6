/*
 * Immutable record for one drawing view; the base PackElement takes Name as printed text and the
 * view's own Id as ViewId.
 */
using System;
#nullable enable
namespace Vellafen.Drawings.Qa.Review;

public sealed record class PackView(
	string Id, string Name, string SourceId, string Type,
	bool Pictorial, double? WidthMm, double? HeightMm, double[] ModelExtentMm,
	double? ScaleDecimal, string Display, bool Edges, int CentreLines,
	bool FlatPattern, string Label
) : PackElement(Id, Name, SourceId, Id)
{
	public override PackKind Kind => PackKind.View;
}
