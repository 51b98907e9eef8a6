namespace Vellafen.AddIn.Core.Drawings;

using Vellafen.Drawings.Reference;

/// <summary>Why SolidWorks would not hand back a drawing the add-in had just closed: the error and warning codes the failed load left, or a
/// <see cref="Fault" /> that stands in for them.</summary>
internal sealed record DrawingReopenFailure(int Errors, int Warnings, string? Fault)
{
    /// <summary>
    /// A fault, when present, is reported in place of the load codes, which are then not described.
    /// </summary>
    public string Describe() => Fault ?? DocumentLoadReport.Of(Errors, Warnings);
}
