using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using Isldworks = SolidWorks.Interop.sldworks.ISldWorks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a part's flat pattern is, as one read of it.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="FlatBlank"/> already says what a blank is where one can be read; this holds it
/// together with why there is none. A part that mirrors another document holds no
/// flat-pattern feature of its own, and saying only that it has none misnames it.
/// </para>
/// </remarks>
internal sealed record PartFlatPattern(bool? Holds, string? MirrorOf, FlatBlank? Blank)
{
    /// <summary>
    /// One that was never asked of, where there is no part whose flat pattern could
    /// be asked for.
    /// </summary>
    private static readonly PartFlatPattern Unread = new(null, null, null);

    /// <summary>Reads the document the session opened under <paramref name="modelPath"/>.</summary>
    public static PartFlatPattern Of(Isldworks swApp, string modelPath) =>
        Of(swApp, ComRead
            .Attempt("ISldWorks.GetOpenDocumentByName",
                () => swApp.GetOpenDocumentByName(modelPath) as IModelDoc2)
            .Value);

    /// <summary>Reads a document the caller already has.</summary>
    public static PartFlatPattern Of(Isldworks swApp, IModelDoc2? part)
    {
        // With no part there is nothing to scan, so the shared Unread comes back with Holds,
        // MirrorOf and Blank all null.
        return part is null
            ? Unread
            : Of(PartTypeDetector.Scan(swApp, part), part);
    }

    private static PartFlatPattern Of(ModelTypeScan scan, IModelDoc2 part)
    {
        // Only the file name of the mirror source is kept; a null or empty source leaves MirrorOf
        // null.
        var mirrors = scan.Features.MirrorSource;
        // The blank is read only when the scan says true. A false or null answer leaves Blank null
        // without calling the reader.
        return new PartFlatPattern(
            scan.HoldsAFlatPattern,
            mirrors is { Length: > 0 } ? Path.GetFileName(mirrors) : null,
            scan.HoldsAFlatPattern == true ? FlatBlankReader.Read(part) : null);
    }

    /// <summary>Why there is no blank, in the words a ledger line is made of.</summary>
    public string NoBlank => MirrorOf is { } mirrors
        ? $"the part mirrors '{mirrors}' and holds no sheet-metal or flat-pattern feature, so it has no blank to unfold"
        : "the part holds no sheet-metal or flat-pattern feature, so it has no blank to unfold";
}
