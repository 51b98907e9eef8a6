using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Whether the drawing that was agreed to be drawn is here to be found before anything is written.
/// </summary>
/// <remarks>
/// A drawing of the part can already be open while its model is not: the open-model read reports the part missing
/// rather than unproven, and the approval offers to <see cref="DrawingWriteTarget.Generated.ReplaceOwn">replace</see>
/// the one open, which cannot be written over and is closed to be. Whether the part was saved since that drawing was
/// last put to disk is read while the drawing is in view — the thing a second drawing's activation would close.
/// </remarks>
internal static class GeneratedSlotRead
{
    /// <summary>A drawing in the model's own folder that nobody has open is the common case; the user is not kept waiting for more.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(30);

    internal static GeneratedSlot For(
        ISolidWorksThreadDispatcher solidWorksThread,
        ISldWorks swApp,
        DrawingWriter writer,
        string modelPath,
        WhenVellafensDrawingExists policy,
        ReplaceConsent consent,
        IReadOnlyCollection<string> learnedFingerprints,
        Vellafen.Drawings.Contracts.DrawnConfiguration? configuration = null)
    {
        // A drawing held open, under the model's name or with unsaved work, is answered before the
        // writer reads the disk, because the file on disk may not be what would be written over.
        var held = HeldOpen(solidWorksThread, swApp, modelPath);
        // Only when nothing is held open does the slot come from the writer, which weighs policy,
        // consent and learned fingerprints.
        if (held is null) return writer.SlotFor(modelPath, policy, consent, learnedFingerprints, configuration);
        return new GeneratedSlot.Held(held);
    }

    private static DrawingHeldOpen? HeldOpen(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        // Runs on the SolidWorks thread within the thirty-second budget, because the open-document
        // list is only read there.
        return DrawingHostCall.RunWithin(
            solidWorksThread, "reading whether '" + Path.GetFileName(modelPath) + "' or a drawing of it is held open", Budget,
            () =>
            {
                // A document holding the model's name is checked first; the unsaved-drafts scan
                // runs only when there is none.
                DrawingHeldOpen? held = OpenNamesake.HoldingTheNameOf(swApp, modelPath);
                return held ?? OpenDrafts.HeldWithUnsavedChanges(swApp, modelPath);
            });
    }
}
