namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Which kind of graphics handle a graphics call's per-object indexing belongs to: a
/// GDI handle or a user-graphics handle. The two are unrelated identifiers.
/// </summary>
public enum GraphicsObjectKind { Gdi, User }
