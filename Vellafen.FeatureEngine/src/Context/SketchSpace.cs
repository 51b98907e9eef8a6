/*
 * Whether a sketch is planar or spatial, the two sketch spaces.
 */
namespace Vellafen.FeatureEngine.Context;

public enum SketchSpace { Planar, Spatial }
