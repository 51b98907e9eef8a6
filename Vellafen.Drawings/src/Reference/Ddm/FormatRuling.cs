using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>The format's own ruling: the frame border, the field inside it and the blocks kept out of it.</summary>
/// <remarks>
/// The frame is found from what the rules enclose, not from an assumed margin.
/// <see cref="KeepOuts"/> gives every area content may not take.
/// </remarks>
public sealed partial record FormatRuling(
    double[] Border,
    double[] Field,
    IReadOnlyList<double[]> Blocks,
    double Width,
    double Height)
{
    /// <summary>How far apart two positions may lie and still count as the same.</summary>
    public const double ToleranceMetres = 0.00025;

    /// <summary>The most passes spent running the border out past the field.</summary>
    private const int MostExtensionPasses = 4;
}
