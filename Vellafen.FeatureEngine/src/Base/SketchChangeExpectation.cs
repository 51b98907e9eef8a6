/*
 * Expected sketch change: none, segments added, segments removed or reshaped, or moved with
 * unchanged count.
 */
namespace Vellafen.FeatureEngine.Base;

public enum SketchChangeExpectation
{
    None,
    SegmentsAdded,
    SegmentsRemovedOrReshaped,
    GeometryMovedSameCount,
}
