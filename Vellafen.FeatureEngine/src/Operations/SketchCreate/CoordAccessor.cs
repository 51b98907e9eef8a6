namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>Reads the first of the given coordinate aliases from a sketch entity's input.</summary>
public delegate double CoordAccessor(params string[] aliases);
