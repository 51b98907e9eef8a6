using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// A printed dimension, the view it is shown on, and the role it plays there.
/// </summary>
public sealed record RoledDimension(DdmDimension Dimension, DdmView View, ReferenceDimensionRole Role);
