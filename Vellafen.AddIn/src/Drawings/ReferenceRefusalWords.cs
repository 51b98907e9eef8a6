using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The words for each refusal of the learning pipeline, by its code.
///
/// <see cref="CodeOf(string)"/> reads back from that same table the code of a reason an older
/// inventory recorded as a sentence only.
/// </summary>
internal static class ReferenceRefusalWords
{
    /// <summary>
    /// Why — the sentence for a refusal's code, so that the same refusal is the same string wherever it is shown.
    /// </summary>
    internal static string For(string code) =>
        ByCode.TryGetValue(code, out var sentence) ? sentence : throw new ArgumentOutOfRangeException(nameof(code), code, "a learn failure with no stated reason");

    /// <summary>
    /// A stored code wins. Only a failure without one falls back to matching its sentence.
    /// </summary>
    internal static string CodeOf(FailedReference failure) => failure.Code ?? CodeOf(failure.Reason);

    /// <summary>
    /// A sentence that is not in the table maps to "learn_failed" rather than throwing.
    /// </summary>
    internal static string CodeOf(string reason)
    {
        // The three reasons about SolidWorks' own state are told by their own texts.
        return reason is SolidWorksStoppedReading or SolidWorksStillReading or NotReadBehindAnEarlierDrawing
            ? SolidWorksStopCode()
            : ByCode.FirstOrDefault(known => known.Value == reason).Key ?? "learn_failed";
    }

    /// <summary>
    /// <see cref="SolidWorksStoppedReading"/>'s code. <see cref="SolidWorksComHealth.IsSuspect"/> is the whole opinion: deciding differently here would be a
    /// second opinion.
    /// </summary>
    private static string SolidWorksStopCode() => SolidWorksComHealth.IsSuspect
        ? SolidWorksComHealth.Hold == default ? "solidworks_unanswered" : "solidworks_busy"
        : "read_unfinished";

    /// <summary>
    /// The refusals with a sentence of their own — fixed texts, not derived from the code.
    /// They are "not read" rather than "could not": the file was perfectly good, the state around it was not.
    /// </summary>
    internal const string SolidWorksStoppedReading =
        "SolidWorks stopped answering while this drawing was read, so it was not learned.";

    internal const string SolidWorksStillReading =
        "SolidWorks was still reading this drawing when VELLAFEN stopped waiting for it, so it was not learned.";

    internal const string NotReadBehindAnEarlierDrawing =
        "It was not read, because SolidWorks had not finished reading an earlier drawing.";

    /// <summary>
    /// SolidWorks running out of the Windows graphics objects it may hold.
    /// </summary>
    internal const string SolidWorksOutOfGraphics =
        "SolidWorks was running out of the Windows graphics objects it may hold, so this drawing was not read and SolidWorks was not asked to draw more. "
            + "Save your work, restart SolidWorks and add it again.";

    /// <summary>
    /// A drawing of the same name already open in SolidWorks, which opens only one file of a name at a time.
    /// </summary>
    internal const string NamesakeOpen =
        "A file of the same name is already open in SolidWorks, "
            + "which opens only one file of a name at a time, so this drawing was not read. Close it, then add it again.";

    // One table, both directions: a code is what an older inventory says, and the sentence is what is shown for it.
    private static readonly IReadOnlyDictionary<string, string> ByCode = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["namesake_open"] = NamesakeOpen,
        ["solidworks_out_of_graphics"] = SolidWorksOutOfGraphics,
        ["file_missing"] = "The file is no longer at that path.",
        ["newer_solidworks"] = "It was saved by a newer SolidWorks than this one, so it cannot be read.",
        ["drawing_not_opened"] = "SolidWorks could not open it. The file may be damaged.",
        ["drawing_unsaved"] = "The drawing is currently open in SolidWorks. Close it, then add it again.",
        ["nothing_read"] = "SolidWorks opened it, but nothing on it could be read.",
        ["drawing_has_no_views"] = "It has no views of a part or assembly, so there is nothing to learn from it.",
        ["reference_unusable"] = "VELLAFEN read it but found no drawing style to learn from it.",
        ["made_by_vellafen"] = "VELLAFEN made this drawing, so it cannot teach your company's style.",
        ["assembly_sheets_unread"] = "SolidWorks did not say which of its sheets show the assembly exploded, so it was not learned.",
        ["empty_file"] = "The file is empty (0 bytes).",
        ["learn_failed"] = "It could not be learned. Retry it, or use another drawing.",
        ["learn_cut"] = "The connection closed before learning finished, often because of a VPN, firewall or proxy. Try another network, or ask your IT team to allow VELLAFEN.",
        ["learn_timed_out"] = "Learning took too long and was stopped. Retry it.",
        ["network"] = "There was no connection to VELLAFEN. Check your internet, then retry.",
        ["pdf_too_large"] = "The PDF is too large to read. Use the .SLDDRW, or a smaller PDF.",
        ["sheet_format_alone"] = "A sheet format (.SLDDRT) is not used on its own. Use a drawing that has it, or a drawing template (.DRWDOT).",
    };
}
