using System.Collections.Generic;
using Vellafen.FeatureEngine;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// How <c>close_document</c>'s input reads the model's choice about UNSAVED edits. Held apart from the two consumers it used to span — the executor's denial-pass guard and the
/// type's description — so the re-forming prompt offers exactly the primitive name its gate admits.
/// </summary>
internal static class CloseDocumentInput
{
    internal const string SaveField = "save";

    internal const string DiscardField = "discardUnsavedChanges";

    internal static bool SavesFirst(IReadOnlyDictionary<string, object> input) => ToolInputReader.GetBool(input, SaveField, false);

    /// <summary>
    /// Absent fields read as false, so an input naming neither flag yields Keep.
    /// </summary>
    internal static UnsavedChangesOnClose ChangesOnClose(IReadOnlyDictionary<string, object> input)
    {
        var save = SavesFirst(input);
        var discard = ToolInputReader.GetBool(input, DiscardField, false);
        // Both flags set cannot be honoured together, so this is reported as Contradictory rather
        // than letting save win.
        if (save && discard)
        {
            return UnsavedChangesOnClose.Contradictory;
        }

        if (save)
        {
            return UnsavedChangesOnClose.Save;
        }

        return discard ? UnsavedChangesOnClose.Discard : UnsavedChangesOnClose.Keep;
    }
}
