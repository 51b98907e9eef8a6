using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What is said when an edit starts.</summary>
internal abstract record DrawingEditOpening
{
    /// <summary>The sheet is open for editing, where the agent asked to make the change.</summary>
    public sealed record InPlace(string Drawing) : DrawingEditOpening;

    /// <summary>A copy has been made, and what the agent is told is this sheet from then.</summary>
    public sealed record OnACopy(string Copy, LocalizedText Notice, string Remarks) : DrawingEditOpening
    {
        /// <summary>What the agent is told, the notices and the remarks about them.</summary>
        public string Said => Notice.Transcript + Remarks;
    }

    /// <summary>Nothing done, because the sheet could not be opened for change or copied.</summary>
    public sealed record Refused(LocalizedText Notice, string Code, string? MovedTo) : DrawingEditOpening;

    /// <summary>What a start means for the agent, or what it refuses to do.</summary>
    public static DrawingEditOpening Of(DrawingEditStart start) => start switch
    {
        DrawingEditStart.InPlace inPlace => new DrawingEditOpening.InPlace(inPlace.Path),
        DrawingEditStart.Copied copied => Copying(copied),
        DrawingEditStart.NotCopied notCopied => new DrawingEditOpening.Refused(DrawingSteps.CopyNotStarted(notCopied), "RC-NO-COPY", null),
        DrawingEditStart.CopyNotReady notReady => new DrawingEditOpening.Refused(DrawingSteps.CopyNotReady(notReady), "RC-NO-COPY", notReady.Copy),
        DrawingEditStart.NotStarted notStarted => new DrawingEditOpening.Refused(DrawingSteps.EditNotStarted(notStarted), "RC-NO-DRAWING", null),
        var neither => throw new ArgumentOutOfRangeException(nameof(start), neither, "an edit start with no opening"),
    };

    /// <summary>
    /// Builds the opening for an edit on a copy. The copy's path takes the place of the original
    /// drawing for everything the agent is told afterwards. The writer's notices are turned into
    /// sentences here and kept as Remarks. Said joins the notice transcript and these remarks with
    /// nothing between them, so any spacing or line break between the two must already be in the
    /// texts.
    /// </summary>
    private static OnACopy Copying(DrawingEditStart.Copied copied) =>
        new(copied.Copy, DrawingSteps.EditingACopy(copied), WriterNotices.AsSentences(copied.Notices));
}

/// <summary>What the agent is offered about the write tools, at startup and again once a sheet is being changed.</summary>
internal static class DrawingEditToolLoading
{
    /// <summary>The document-setup steps.</summary>
    private static readonly string[] SheetSetup = ["set_document_units", "replay_document_style", "set_projection", "attach_sheet_format", "fill_sheet_format_company"];

    /// <summary>The tools offered for one kind of model only, keyed on the tool, with the model's kind as it is written.</summary>
    private static readonly IReadOnlyDictionary<string, string> OneModelKindOnly = new Dictionary<string, string>(StringComparer.Ordinal) { ["add_weld_symbol"] = "weldment", ["add_weldment_cut_list_table"] = "weldment", ["add_flat_pattern_view"] = "sheet_metal", };

    /// <summary>The tools that are rarely asked for.</summary>
    private static readonly string[] RarelyAskedFor = ["add_general_table", "crop_view", "add_broken_out_section", "add_ordinate_set", "mark_reference"];

    /// <summary>Whether this tool is left off the offering for this part.</summary>
    /// <param name="partType">How the part is named. Null when unknown, which holds back every tool offered on request.</param>
    public static bool HoldsBack(string tool, string? partType) =>
        OnRequest.Contains(tool)
        && (partType is null
         || !OneModelKindOnly.TryGetValue(tool, out var model)
         || model != Vellafen.Drawings.Contracts.DrawingPartTypes.Normalize(partType));

    /// <summary>The write tools left off every drawing workspace surface and offered when a sheet is being changed, whether in place or on a copy of it.</summary>
    public static readonly IReadOnlySet<string> OnRequest = SheetSetup.Concat(OneModelKindOnly.Keys).Concat(RarelyAskedFor).ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
}
