using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>A drawing's model, or why there is none, and the drawing it reads.</summary>
/// <remarks><see cref="Failure"/> is non-null exactly when <see cref="Model"/> is <c>null</c>, and says why:
/// read sends it back, and a plan marks the drawing unreadable with it.</remarks>
internal sealed record DrawingRead(DrawingDocumentModel? Model, string? Failure)
{
    /// <summary>
    /// Of and Failed are the two ways to build one, each setting exactly one of the two fields.
    /// </summary>
    public static DrawingRead Of(DrawingDocumentModel model) => new(model, null);
    public static DrawingRead Failed(string failure) => new(null, failure);
}
