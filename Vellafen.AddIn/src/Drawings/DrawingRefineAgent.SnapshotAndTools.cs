using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;
using Logger = Vellafen.AddIn.Utils.Logger;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The agent that refines a sheet: it is handed the layout QA work list, looks at the layout
/// snapshot, and moves the sheet's existing annotations apart when they run into each other.
/// </summary>
public sealed partial class DrawingRefineAgent
{
    /// <summary>
    /// The shape the agent reads the QA work list in: every item with its category, action,
    /// location, severity and the distinct messages of its markers, followed by the scope rules.
    /// </summary>
    private static void AppendWorkList(StringBuilder sb, ReadabilityWorkList workList)
    {
        sb.AppendLine("=== QA WORK LIST (your whole task: make the sheet readable) ===");
        foreach (var item in workList.Items)
        {
            // Where is left out when it is empty, and repeated marker messages are shown once, so
            // three markers saying "overlaps note" print a single "overlaps note".
            sb.AppendLine(
                $"- [{item.Category}] {item.Action}"
                    + (item.Where.Count == 0 ? "" : $" at {string.Join(", ", item.Where)}")
                    + $" ({item.Severity}): "
                    + string.Join(" | ", item.Markers.Select(marker => marker.Message).Distinct())
            );
        }
        sb.AppendLine();
        sb.AppendLine("Scope rules:");
        // These rules follow the items so the agent reads its scope right after the list it
        // applies to.
        sb.AppendLine(
            "- Only these items. Other detected issues in the snapshot are not yours: never touch them."
        );
        sb.AppendLine(
            "- Move or space the annotations already on the sheet. Never add, delete or rewrite a view, "
                + "dimension, callout, note or title-block value; delete a dimension only for the id a listed "
                + "dimension_duplicate_value names."
        );
        sb.AppendLine(
            "- Keep every annotation beside the feature it describes, with its leader on that feature; "
                + "never park it in a corner or another view to clear an overlap. When no clear "
                + "spot exists nearby, leave it and say so."
        );
        sb.AppendLine(
            "- The company standard's conventions stand: its view arrangement, its text style and its notes zone stay as drawn."
        );
        sb.AppendLine(
            "- An item your tools cannot fix stays as it is; name it in the finish_refine summary."
        );
        sb.AppendLine();
    }

    private static string Coord(double[]? arr, int idx)
    {
        // A null array or one shorter than two gives "?"; an index of 2 or more on a two-element
        // array still throws.
        if (arr == null || arr.Length < 2)
            return "?";
        // Two decimals at most, with trailing zeros dropped: 0.1250 prints as "0.13" and 2.0 as
        // "2".
        return arr[idx].ToString("0.##");
    }

    /// <summary>
    /// With no previous snapshot the delta covers the whole sheet, so this overload always yields
    /// the full first-round view.
    /// </summary>
    internal static string BuildSnapshotJson(DrawingLayoutSnapshot snapshot) { return BuildSnapshotJson(snapshot, DrawingLayoutDelta.Between(null, snapshot)); }

    /// <summary>
    /// The snapshot the agent sees this round: the whole sheet on the first round, then only what
    /// its own edits changed. An annotation it did not touch is exactly as it was on the round
    /// before, so repeating it says nothing the agent has not already been told.
    /// </summary>
    internal static string BuildSnapshotJson(
        DrawingLayoutSnapshot snapshot,
        DrawingLayoutDelta delta
    )
    {
        // On the whole-sheet round every section is sent; on later rounds the sheet, units,
        // standard and title block are null and views, notes and dimensions are filtered to the
        // ones the delta names.
        bool whole = delta.IsWholeSheet;
        // Notes and dimensions without an id of their own are keyed by their position in the list.
        int noteIndex = 0;
        int dimensionIndex = 0;
        // Symbols, tables, the balloon count, issues and diagnostics are sent on every round,
        // whole or not, because they are not filtered by the delta.
        return JsonSerializer.Serialize(
            new
            {
                sheet = whole || delta.SheetChanged ? SheetForModel(snapshot.Sheet) : null,
                units = whole ? snapshot.Units : null,
                draftingStandard = whole ? snapshot.DraftingStandard : null,
                views = snapshot
                    .Views.Where(v => whole || delta.ChangedViews.Contains(v.Name)),
                // A sheet-format note's text is cut to FormatNoteTextChars; any other note keeps
                // up to 120 characters.
                notes = snapshot
                    .Notes.Select(n =>
                        (
                            note: n,
                            noteId: n.NoteId ?? $"note#{noteIndex++}"
                        )
                    )
                    .Where(entry => whole || delta.ChangedNotes.Contains(entry.noteId))
                    .Select(entry => entry.note)
                    .Select(n => new
                    {
                        id = n.NoteId,
                        firstText = n.Text is { } text ? TextTruncation.Ellipsize(text, n.IsSheetFormatNote == false ? SheetNoteTextChars : FormatNoteTextChars) : null,
                        position = SheetCoordinates(n.Position),
                        extent = SheetCoordinates(n.Extent),
                        ownerView = n.OwnerView,
                        isSheetFormatNote = n.IsSheetFormatNote,
                        isBalloon = n.IsBalloon ? (bool?)true : null,
                    }),
                dimensions = snapshot
                    .Dimensions.Select(d =>
                        (
                            dimension: d,
                            dimensionId: d.DimensionId ?? $"{d.OwnerView}#{dimensionIndex++}"
                        )
                    )
                    .Where(entry =>
                        whole || delta.ChangedDimensions.Contains(entry.dimensionId)
                    )
                    .Select(entry => entry.dimension)
                    .Select(d => new
                    {
                        id = d.DimensionId,
                        name = d.FullName,
                        type = d.Type,
                        value = d.Value,
                        valueMM = d.ValueMm,
                        position = SheetCoordinates(d.Position),
                        ownerView = d.OwnerView,
                        text = d.Text,
                        owningFeature = d.OwningFeature,
                        textBox = SheetCoordinates(d.TextBox),
                        textBoxSource = d.TextBoxSource,
                        textAngleDegrees = d.TextAngleDegrees,
                        toleranceType = d.ToleranceType,
                        toleranceLowerMm = d.ToleranceLowerMm,
                        toleranceUpperMm = d.ToleranceUpperMm,
                        precision = d.Precision,
                        // The flags are sent only when set.
                        isHoleCallout = d.IsHoleCallout == true ? (bool?)true : null,
                        isReference = d.IsReference == true ? (bool?)true : null,
                        showsParenthesis = d.ShowsParenthesis == true ? (bool?)true : null,
                        isDriven = d.IsDriven == true ? (bool?)true : null,
                        isDangling = d.IsDangling == true ? (bool?)true : null,
                        textOverridesValue = d.TextOverridesValue == true ? (bool?)true : null,
                    }),
                // Centre marks and centre lines are left out of the symbol list.
                symbols = snapshot
                    .Symbols.Where(s => !s.IsKind("centre_mark") && !s.IsKind("centre_line"))
                    .Select(s => new
                    {
                        kind = s.Kind,
                        label = s.Label,
                        view = s.View,
                    }),
                titleBlock = whole || delta.TitleBlockChanged ? snapshot.TitleBlock : null,
                tables = snapshot.Tables.Select(t => new
                {
                    type = t.Type,
                    rowCount = t.RowCount,
                    position = SheetCoordinates(t.Position),
                    extent = SheetCoordinates(t.Extent),
                }),
                balloonCount = snapshot.BalloonCount,
                issues = snapshot.Issues,
                diagnostics = snapshot.Diagnostics,
            },
            JsonOpts
        );
    }

    /// <summary>
    /// The sheet's definition: its size, its scale as a decimal and as displayed, the format
    /// template it is drawn on, its projection and the other sheets of the drawing.
    /// </summary>
    private static object SheetForModel(SheetLayoutInfo sheet)
    {
        return new
        {
            name = sheet.Name,
            widthMetres = sheet.WidthMetres,
            heightMetres = sheet.HeightMetres,
            scaleDecimal = sheet.ScaleDecimal,
            scaleDisplay = sheet.ScaleDisplay,
            formatTemplateName = sheet.FormatTemplateName,
            templateTier = sheet.TemplateTier,
            formatCopiedFromReference = sheet.FormatCopiedFromReference,
            projection = sheet.Projection,
            sheetNames = sheet.SheetNames,
            otherSheets = sheet.OtherSheets,
        };
    }

    // Coordinates are rounded to 5 decimals to keep the prompt short.
    private static double[]? SheetCoordinates(double[]? coordinates)
    {
        // A missing position or extent stays null, which the serializer options may leave out of
        // the JSON.
        if (coordinates == null)
            return null;
        var rounded = new double[coordinates.Length];
        // The array keeps its length, so a two-value point stays a point and a four-value box
        // stays a box; 0.1234567 becomes 0.12346.
        for (int i = 0; i < coordinates.Length; i++)
            rounded[i] = Math.Round(coordinates[i], SheetCoordinateDecimals);
        return rounded;
    }

    private static ModelToolSpec FinishTool =>
        Tool(
            FinishToolName,
            "End the refine pass with a factual summary of what you did.",
            FinishArguments,
            FinishArguments.Select(argument => argument.Name).ToArray()
        );

    /// <summary>
    /// The model-facing tools for a refine run, and the edit tools the agent may load later.
    /// The mode decides which edit tools are offered.
    /// </summary>
    /// <param name="mode">The refine mode, which trims the edit tools with the model's hops.</param>
    /// <param name="permissionTier">
    /// The data-safety tier. On a tier that requires approval no edit tools are offered.
    /// </param>
    /// <param name="heldBackLoaded">
    /// <c>True</c> when the agent has already loaded the held-back tools this pass: they are
    /// offered again.
    /// </param>
    /// <param name="withheld">
    /// Edit tools withheld for this run outright; they are neither offered nor held back.
    /// </param>
    /// <param name="partType">
    /// The SolidWorks Part Document Type of the model, which decides which tools are held back.
    /// </param>
    internal static RefineTools BuildToolConfig(
        string mode,
        string permissionTier,
        bool heldBackLoaded,
        IReadOnlySet<string>? withheld = null,
        string? partType = null
    )
    {
        // Withheld tools are not offered at all: they are in neither list, so a load cannot
        // bring one back into the round it was loaded for.
        var offered = EditToolsOffered(mode, permissionTier)
            .Where(spec => withheld?.Contains(spec.Name) != true)
            .ToList();
        // Held-back tools are taken from the offered list, after the withheld filter, so a
        // withheld tool can never be held back or loaded.
        var heldBack = offered
            .Where(spec => DrawingEditToolLoading.HoldsBack(spec.Name, partType))
            .ToList();
        // Except compares the specs themselves, so held-back entries are removed because they are
        // the same objects taken from offered.
        var tools = offered.Except(heldBack).Select(spec => Tool(spec)).ToList();
        tools.Add(
            Tool(
                LookUpToolName,
                "Look up a drafting standard, a symbol, a SolidWorks behaviour or a convention you are not "
                    + "certain of, before acting on it. Cite what you found in the reason of the edit it justifies. "
                    + "Use it rarely — the sheet, the model facts and the company standard answer almost everything.",
                LookUpArguments,
                LookUpArguments.Select(argument => argument.Name).ToArray()
            )
        );
        // The look-up and finish tools are always present, even on an approval tier where no edit
        // tool is offered, so a pass can still end.
        tools.Add(FinishTool);
        // The load tool is only offered while something is held back.
        if (heldBack.Count > 0)
            tools.Add(LoadTool(heldBack));
        // After a load the held-back tools are added to the end of the list while the load tool
        // stays offered, so a repeated load finds nothing new.
        if (heldBackLoaded)
            tools.AddRange(heldBack.Select(spec => Tool(spec)));
        // The held-back names are returned so a later load call can report which tools it brought
        // in.
        return new RefineTools(tools, heldBack.Select(spec => spec.Name).ToList());
    }

    /// <summary>
    /// The edit tools the agent is offered for <paramref name="mode"/>: the mode's hops, with the
    /// geometric-tolerance tools taken out unless the geometric-tolerance policy enables them.
    /// </summary>
    internal static IReadOnlyList<ToolSpec> ToolsOffered(string mode) =>
        DrawingToolRegistry
            .Default.Exposed(HopOf(mode), ProbedWrappers)
            .Where(exposure => exposure.Exposed)
            .Select(exposure => exposure.Tool.Spec)
            .Where(spec =>
                GeometricTolerancePolicy.IsEnabled()
                || !GeometricTolerancePolicy.IsGeometricToleranceTool(spec.Name)
            )
            .ToList();

    /// <summary>
    /// The edit tools the agent is actually offered, or none where the data-safety tier requires
    /// approval. On that tier a proposed edit is only the proposal: nothing runs until approval.
    /// </summary>
    private static IReadOnlyList<ToolSpec> EditToolsOffered(
        string mode,
        string permissionTier
    )
    {
        // On an approval tier the list is empty, so heldBack is empty too and no load tool is
        // offered.
        if (TurnExecutionPolicy.Drawings.RequiresApproval(permissionTier))
            return Array.Empty<ToolSpec>();
        return ToolsOffered(mode);
    }

    /// <summary>
    /// The tool that adds the held-back tools to the round after this one.
    /// </summary>
    private static ModelToolSpec LoadTool(IReadOnlyList<ToolSpec> heldBack) =>
        Tool(
            LoadToolsToolName,
            "Load the edit tools held back until a request needs one: "
                + string.Join(", ", heldBack.Select(spec => spec.Name))
                + ". Every one of them is in your tool list from the next round; call them then. "
                + "Changes nothing on the sheet.",
            Array.Empty<ToolArgument>(),
            Array.Empty<string>()
        );

    /// <summary>
    /// An empty list means every held-back tool was already loaded; the note tells the agent so and
    /// does not send it to load again.
    /// </summary>
    private static string LoadedJson(IReadOnlyList<string> loaded) =>
        JsonSerializer.Serialize(
            new
            {
                loaded,
                note =
                    loaded.Count > 0
                        ? "these are in your tool list from the next round — call them then"
                        : "nothing new was loaded: every held-back tool is already in your tool list",
            },
            JsonOpts
        );

    /// <summary>
    /// The tools' hops for <paramref name="mode"/>. A user-requested edit is offered the user QA
    /// hop's tools, the optional ones too; an automated pass keeps the automatic QA hop's task tools only.
    /// </summary>
    private static ToolHops HopOf(string mode) =>
        IsUserRequested(mode) ? ToolHops.QaUser : ToolHops.QaAuto;

    private static ModelToolSpec Tool(ToolSpec spec) =>
        Tool(spec.Name, spec.Description, spec.ArgumentSchema, DrawingEditToolArguments.SchemaRequired(spec.Name));

    private static ModelToolSpec Tool(
        string name,
        string description,
        IReadOnlyList<ToolArgument> arguments,
        IReadOnlyList<string> required
    )
    {
        // A tool with an exactly-one-of request shape says so in its description: the schema can
        // list the fields, but only the words say which of them must accompany the others.
        var requestSentence = DrawingEditToolArguments.OneOfSentence(name);
        // The one-of sentence is appended after a space, so the tool's own description is kept
        // unchanged at the front.
        return new ModelToolSpec
        {
            Name = name,
            Description = requestSentence == null ? description : description + " " + requestSentence,
            Schema = ToolArgumentJson.Object(arguments, required),
        };
    }

    private static ModelPart ToolResult(string toolUseId, string json) =>
        new()
        {
            ToolResult = new ModelToolResult
            {
                ToolCallId = toolUseId,
                Parts = [new ModelPart { Text = json }],
            },
        };

    /// <summary>
    /// Every field but the message is copied across; a blank or whitespace hint leaves the message
    /// as it was, and otherwise it is added in parentheses.
    /// </summary>
    private static DrawingEditResult WithArgumentHint(DrawingEditResult result, string? hint) =>
        new()
        {
            Success = result.Success,
            Rejected = result.Rejected,
            Changed = result.Changed,
            Message = string.IsNullOrWhiteSpace(hint) ? result.Message : result.Message + " (" + hint + ")",
            View = result.View,
            Note = result.Note,
            Dimension = result.Dimension,
            TableFootprint = result.TableFootprint,
            Warnings = result.Warnings,
        };

    /// <summary>
    /// Read an edit request the agent sent, counting and logging any field the reader could not make
    /// of. The reads themselves live in <see cref="DrawingEditRequestReader"/>.
    /// </summary>
    private DrawingEditRequestRead ParseEditRequest(
        ModelToolCall tu,
        string mode,
        RefineOutcome outcome
    )
    {
        // A null here means the input could not be serialized; the reader then reports it as not
        // parsed.
        string? inputJson = ToolInputJson(tu);
        var read = DrawingEditRequestReader.Read(inputJson, tu.Name, mode);
        // Unreadable input and unreadable fields are each recorded both in the outcome's
        // diagnostics and in the log, where the input is cut to 300 characters on one line.
        if (!read.Parsed)
        {
            outcome.Diagnostics.Add($"tool input unreadable for '{tu.Name}'");
            Logger.Warn($"[DrawingRefine] tool input unreadable for '{tu.Name}': {TextTruncation.EllipsizeSingleLine(inputJson, 300)}");
        }
        else if (read.UnreadableFields.Count > 0)
        {
            outcome.Diagnostics.Add($"'{tu.Name}' sent unreadable {string.Join(", ", read.UnreadableFields)}");
            Logger.Warn($"[DrawingRefine] '{tu.Name}' unreadable field(s) {string.Join(", ", read.UnreadableFields)}: {TextTruncation.EllipsizeSingleLine(inputJson, 300)}");
        }
        return read;
    }

    private static string? ToolInputJson(ModelToolCall tu)
    {
        try
        {
            // A call with no input is read as an empty object, so tools without arguments parse
            // cleanly.
            return tu.Input == null ? "{}" : tu.ArgumentsJson;
        }
        catch (Exception exception)
        {
            // A failure here is logged rather than swallowed so a malformed model input is visible.
            Logger.Warn($"[DrawingRefine] tool input could not be serialized for '{tu.Name}': {exception.Message}");
            // Returning null lets the caller treat the input as unreadable, so the round is not
            // ended by a throw.
            return null;
        }
    }

    /// <summary>
    /// A summary that cannot be read comes back as whatever the reader returns for a missing
    /// argument; the finish call itself is not rejected here.
    /// </summary>
    private static string? ReadFinishSummary(ModelToolCall tu) =>
        DrawingEditRequestReader.ReadTextArgument(ToolInputJson(tu), FinishSummaryArgument);

    /// <summary>
    /// A repeated call is worth making when the tool is listed as repeatable or does not change the
    /// sheet, so a repeat of a read is never treated as a wasted edit.
    /// </summary>
    internal static bool RepeatIsMeaningful(DrawingEditRequest r) =>
        RepeatableTools.Contains(r.Tool) || !DrawingToolRegistry.Default.Mutates(r.Tool);

    /// <summary>
    /// True when a call is neither one of the agent's control tools nor a read of the drawing.
    /// </summary>
    private static bool TriesAnEdit(ModelToolCall call) =>
        !AgentControlToolNames.Contains(call.Name) && !ReadsTheDrawing(call);
}
