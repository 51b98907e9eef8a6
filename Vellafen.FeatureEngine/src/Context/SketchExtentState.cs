/*
 * Three states of a sketch extent: Empty, Partial and Measured.
 */
namespace Vellafen.FeatureEngine.Context;

public enum SketchExtentState { Empty, Partial, Measured }
