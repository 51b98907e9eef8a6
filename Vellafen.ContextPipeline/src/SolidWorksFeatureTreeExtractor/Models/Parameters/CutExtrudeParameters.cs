/*
 * Holds one cut extrude's settings in init-only properties: separate depth, end condition and
 * draft values for the forward and reverse directions, plus a SketchReference for the profile.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

public sealed class CutExtrudeParameters
{
    public double ForwardDepthMeters { get; init; }
    public double ReverseDepthMeters { get; init; }
    public int ForwardEndCondition { get; init; }
    public string ForwardEndConditionName { get; init; } = "";
    public int ReverseEndCondition { get; init; }
    public string ReverseEndConditionName { get; init; } = "";
    public double ForwardDraftAngleRadians { get; init; }
    public double ReverseDraftAngleRadians { get; init; }
    public bool FlipSideToCut { get; init; }
    public SketchReference? Sketch { get; init; }
}
