using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// A circular region drawn on a drawing view: its centre and radius in view-space metres, and the
/// anchor it was placed on.
/// </summary>
internal sealed record ViewRegion(
	IView View,
	string? ViewName,
	double CentreViewX,
	double CentreViewY,
	double RadiusViewM,
	string Anchor) {

	/// <summary>A readable description of the circle, its radius in millimetres.</summary>
	public string Describe() =>
		$"a {UnitConvert.MillimetreText(RadiusViewM)} mm circle on {Anchor} in '{ViewName}'";
}

/// <summary>A position on the sheet, in metres.</summary>
internal readonly record struct SheetPoint(double X, double Y);

/// <summary>The resolved region, or the refusal text when none could be resolved.</summary>
internal sealed record ViewRegionResolution(ViewRegion? Region, string? Refusal);

/// <summary>A sketch circle drawn for a region, or the failure text when drawing it failed.</summary>
internal sealed record SketchedRegion(ISketchSegment? Circle, string? Failure);
