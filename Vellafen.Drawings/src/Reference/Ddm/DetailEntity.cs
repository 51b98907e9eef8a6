using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// An entity attachment, with the transform from its component's coordinates to the model's
/// where it has one.
/// </summary>
public sealed record DetailEntity(DdmAttachment Entity, double[]? ComponentToModel);
