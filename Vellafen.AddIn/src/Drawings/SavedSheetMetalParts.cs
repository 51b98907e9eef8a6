using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Which saved sheet-metal parts are open, and whether any of them now shows a modify that was not
/// there when the request began. SolidWorks can mark a sheet-metal part modified when its flat
/// pattern is updated for a drawing; the designer is told so, and that the change is theirs to keep
/// or discard.
/// </summary>
internal static class SavedSheetMetalParts
{
    /// <summary>
    /// Parts that already carry unsaved work are left out here, so a later modify can be laid to
    /// the request.
    /// </summary>
    public static IReadOnlyList<SavedSheetMetalPart> OpenIn(ISldWorks swApp) => OpenDocument.All(swApp)
        .Select(SavedWithAFlatPattern)
        .OfType<SavedSheetMetalPart>()
        .ToList();

    /// <summary>
    /// Which of <paramref name="saved"/> are still open and now carry work not on disk.
    /// </summary>
    public static IReadOnlyList<SavedSheetMetalPart> NowModified(
        ISldWorks swApp,
        IEnumerable<SavedSheetMetalPart> saved)
        => saved
            .Where((part) =>
            {
                // A part closed since the request began is not reported, because there is no open
                // document to judge.
                var doc = OpenDocument.At(swApp, part.Path);

                return doc is not null && WorkNotOnDisk.In(doc);
            })
            .ToList();

    /// <summary>
    /// What the designer is told about a part left modified: its file name and the flat-pattern
    /// configuration it was showing.
    /// </summary>
    public static LocalizedText LeftModified(SavedSheetMetalPart part)
    {
        var name = Path.GetFileName(part.Path);

        // The English text is the fallback; the file name and configuration also travel in the
        // payload for other wordings.
        var en =
            $"{name} was saved before this request and now shows as modified. VELLAFEN did not change or save " +
            $"it: SolidWorks marks a sheet-metal part modified when it updates the flat pattern ({part.FlatPattern}) " +
            "for a drawing. If you did not edit it yourself, close it without saving to keep the file as it was."
            ;

        return new LocalizedText(
            "drawings.partLeftModified",
            en,
            new JObject { ["fileName"] = name, ["configuration"] = part.FlatPattern });
    }

    private static SavedSheetMetalPart? SavedWithAFlatPattern(IModelDoc2 doc)
    {
        // Only parts are tracked; assemblies and drawings are skipped before any other check.
        if (doc.GetType() != (int)swDocumentTypes_e.swDocPART)
            return null;

        // Hidden documents are skipped, so only parts the designer can see are tracked.
        if (!doc.Visible)
            return null;

        if (WorkNotOnDisk.In(doc))
            return null;

        var path = doc.GetPathName();

        // A part never saved has no path, so there is no disk copy to compare against.
        if (path is not { Length: > 0 })
            return null;

        // A part with no flat configuration to name is not one this tracks.
        var flatPattern = FlatConfigurations.HeldBy(doc);

        return flatPattern is null ? null : new SavedSheetMetalPart(path, flatPattern);
    }
}

/// <summary>
/// A saved part that was open with no edit outstanding, and the flat-pattern configuration it holds.
/// </summary>
internal sealed record SavedSheetMetalPart(string Path, string FlatPattern);
