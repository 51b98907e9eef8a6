using System.Globalization;
using System.IO;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>
/// The tier of last resort: generate a plain cylinder-stack screw sized to the hole.
///
/// The generator needs nothing beyond a part the host can create.
///
/// <b>Part-number reuse is the reason this tier writes a file.</b> The BOM counts distinct part numbers, so one
/// file is written per nominal-and-length, beside the assembly, and every later insert references the file the
/// first one built.
/// </summary>
public sealed class ParametricScrewSource : IFastenerSource
{
    /// <summary>
    /// Subfolder of the session transient folder, used only when no scratch directory is given.
    /// </summary>
    private const string FastenersFolder = "Fasteners";

    public FastenerSourceKind Kind => FastenerSourceKind.Parametric;

    /// <summary>
    /// Priority 2 among the fastener sources.
    /// </summary>
    public int Priority => 2;

    public FastenerSourceOutcome TryProvide(FastenerSourceContext context)
    {
        // Size and length are computed before the file check, so the reuse path and the build path
        // name the same file.
        ScrewSize size = StandardScrewSizes.NearestByHoleDiameter(context.HoleDiameterMm);
        double shankLengthMm = StandardScrewSizes.RecommendShankLengthMm(context.HoleDepthMm, size.NominalMm);
        // The path depends only on the directory, label and rounded length, so two inserts that
        // round to the same length share one file.
        string outputPath = BuildOutputPath(context, size, shankLengthMm);

        // A screw already on disk is returned as-is, so a second insert at the same size rides the part number
        // that is there.
        if (File.Exists(outputPath))
            return FastenerSourceOutcome.Supplied(new FastenerProvision(
                FastenerSourceKind.Parametric, outputPath, size, shankLengthMm,
                $"Reused the generated {size.Label} screw already beside this assembly "
                + $"('{Path.GetFileName(outputPath)}'), so repeat inserts share ONE part number in the BOM."));

        var swApp = context.SwApp;
        // The reuse check comes first, so an existing file is supplied even without an application
        // handle.
        if (swApp == null)
            return FastenerSourceOutcome.Declined("no SolidWorks application handle is available to generate a screw");

        ScrewPartBuildResult built = ParametricScrewPartBuilder.Build(swApp, size, shankLengthMm, outputPath);
        // A null FilePath means failure; its Reason is then passed up as the decline text.
        if (built.FilePath == null)
            return FastenerSourceOutcome.Declined(built.Reason);

        return FastenerSourceOutcome.Supplied(new FastenerProvision(
            FastenerSourceKind.Parametric, built.FilePath, size, shankLengthMm, built.Reason));
    }

    /// <summary>
    /// Name the shared screw <c>Vellafen_M5x16.sldprt</c> — nominal plus rounded shank length.
    /// </summary>
    /// <remarks>
    /// The directory is <paramref name="context"/>'s <see cref="FastenerSourceContext.ScratchDirectory"/> when
    /// present, and otherwise the session transient folder.
    /// </remarks>
    internal static string BuildOutputPath(FastenerSourceContext context, ScrewSize size, double shankMm)
    {
        string directory = !string.IsNullOrWhiteSpace(context.ScratchDirectory)
            ? context.ScratchDirectory!
            : VellafenFolders.Current.Transient(FastenersFolder);

        // The file name is the reuse key, so changing FileNameFor breaks reuse of files already
        // written.
        return Path.Combine(directory, FileNameFor(size, shankMm));
    }

    internal static string FileNameFor(ScrewSize size, double shankMm)
    {
        // Invariant culture and F0: 16.4 becomes "16" and 16.5 becomes "16" or "17" by .NET
        // rounding, never "16,4" under another locale.
        string length = shankMm.ToString("F0", CultureInfo.InvariantCulture);
        return $"Vellafen_{size.Label}x{length}.sldprt";
    }
}
