using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>
/// Provides a fastener from a company-supplied part — either loaded directly by absolute path
/// (<see cref="FastenerInsertSpec.CompanyPartPath"/>) or picked from a folder. Requires no
/// fastener-registered SolidWorks add-in (Toolbox, GearTeeth, …).
///
/// In a folder, the screw is matched to the hole by the nominal size parsed from its file name.
/// A single file is used as given; its nominal comes from its name, or from the catalogue size
/// nearest the hole when the name carries none.
/// </summary>
public sealed class CompanyPartSource : IFastenerSource
{
    private const string PartExtension = ".sldprt";

    /// <summary>
    /// Nominals are doubles in millimetres, so matching a file's nominal against the chosen one
    /// uses a small tolerance rather than exact equality.
    /// </summary>
    private const double NominalMatchToleranceMm = 1e-6;

    public FastenerSourceKind Kind => FastenerSourceKind.Company;

    /// <summary>
    /// 0 is the lowest value, matching Company being tried first in auto ordering.
    /// </summary>
    public int Priority => 0;

    public FastenerSourceOutcome TryProvide(FastenerSourceContext context)
    {
        var path = context.CompanyPartPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return FastenerSourceOutcome.Declined("no companyPartPath was given");
        }

        // A file path is checked before a folder path; a path that is neither is declined below.
        if (File.Exists(path))
        {
            if (!IsPartFile(path))
            {
                return FastenerSourceOutcome.Declined(
                    $"companyPartPath '{Path.GetFileName(path)}' is not a {PartExtension} part");
            }

            // A direct file is used as given. A name the screw catalogue cannot place at all falls
            // back to the nearest nominal for the hole diameter.
            return Supply(context, path, StandardScrewSizes.TryParseNominalFromFileName(Path.GetFileName(path))
                                         ?? StandardScrewSizes.NearestByHoleDiameter(context.HoleDiameterMm).NominalMm);
        }

        // Declining instead of throwing lets auto selection move on to Toolbox and then
        // Parametric.
        if (!Directory.Exists(path))
        {
            // A friendly refusal rather than an exception — a stale path from the host is a normal,
            // recoverable state and the chain falls through to Toolbox / Parametric.
            return FastenerSourceOutcome.Declined($"companyPartPath '{path}' is neither a part file nor a folder");
        }

        // Folder scan ⇒ pick the screw whose nominal fits the hole. Picking by file order alone
        // would happily hand an M16 to an M5 bore.
        var screws = EnumeratePartFiles(path);
        if (screws.Count == 0)
        {
            return FastenerSourceOutcome.Declined($"no {PartExtension} part sits in companyPartPath '{path}'");
        }

        // Files whose names carry no nominal drop out here and are never matched by size.
        var sized = SizedFiles(screws);

        // A folder no screw in it identifies (a stray bolt, a sample part) falls back to the
        // first file — there is nothing to match on, and declining would strand the part
        // with nothing rather than with a part that at least loads.
        if (sized.Count == 0)
        {
            return Supply(context, screws[0], StandardScrewSizes.NearestByHoleDiameter(context.HoleDiameterMm).NominalMm);
        }

        // Distinct stops duplicate nominals from skewing the choice; the pick is limited to sizes
        // actually in the folder.
        var nominal = StandardScrewSizes.NearestAvailableNominal(
            context.HoleDiameterMm,
            sized.Select(t => t.NominalMm).Distinct().ToList());

        // Declined when no nominal in the folder suits the hole, even though parts are present.
        if (nominal is null)
        {
            return FastenerSourceOutcome.Declined(
                $"none of the {sized.Count} screws in '{path}' fits a Ø{context.HoleDiameterMm:F1} mm hole");
        }

        // The file enumeration is sorted by name, so FileWithNominal picks the alphabetically
        // first file at that nominal.
        return Supply(context, FileWithNominal(sized, nominal.Value), nominal.Value);
    }

    private FastenerSourceOutcome Supply(FastenerSourceContext context, string file, double nominalMm)
    {
        // A nominal that sits between catalogue sizes is reported as the nearest catalogue entry,
        // while the shank is still worked out from the parsed nominal.
        var size = ClosestCatalog(nominalMm);
        var shank = StandardScrewSizes.RecommendShankLengthMm(context.HoleDepthMm, nominalMm);
        return FastenerSourceOutcome.Supplied(new FastenerProvision(
            Kind,
            file,
            size,
            shank,
            $"Company part '{Path.GetFileName(file)}' ({size.Label}) selected for Ø{context.HoleDiameterMm:F1} mm hole."));
    }

    /// <summary>
    /// The screw at <paramref name="nominalMm"/>. Two files that share a nominal — a headed bolt and a
    /// set screw at M5 — would otherwise be left to filesystem enumeration order.
    /// </summary>
    internal static string FileWithNominal(IReadOnlyList<(string File, double NominalMm)> sized, double nominalMm) =>
        sized.First(t => Math.Abs(t.NominalMm - nominalMm) < NominalMatchToleranceMm).File;

    /// <summary>The part files among <paramref name="files"/>, each with its nominal parsed from its name.</summary>
    internal static List<(string File, double NominalMm)> SizedFiles(IEnumerable<string> files) =>
        files.Select(f => (File: f, Nominal: StandardScrewSizes.TryParseNominalFromFileName(Path.GetFileName(f))))
            .Where(t => t.Nominal.HasValue)
            .Select(t => (File: t.File, NominalMm: t.Nominal!.Value))
            .ToList();

    private static List<string> EnumeratePartFiles(string directory)
    {
        // Sorted case-insensitively so both the fallback to screws[0] and ties at one nominal are
        // independent of file-system order.
        return Directory.EnumerateFiles(directory)
            .Where(IsPartFile)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsPartFile(string path) =>
        string.Equals(Path.GetExtension(path), PartExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a nominal (mm) to the nearest fully-populated catalogue entry, so the caller always
    /// gets a non-null <see cref="ScrewSize"/> for tolerance / shank bookkeeping.
    /// </summary>
    internal static ScrewSize ClosestCatalog(double nominalMm)
    {
        // Starts from Catalog[0], so this assumes the catalogue is never empty. Ties keep the
        // earlier entry because only a strictly smaller delta replaces it; for example 5.0 between
        // 4 and 6 keeps 4 if 4 comes first.
        var best = StandardScrewSizes.Catalog[0];
        var bestDelta = Math.Abs(best.NominalMm - nominalMm);
        foreach (var entry in StandardScrewSizes.Catalog)
        {
            var delta = Math.Abs(entry.NominalMm - nominalMm);
            if (delta < bestDelta)
            {
                best = entry;
                bestDelta = delta;
            }
        }

        return best;
    }
}
