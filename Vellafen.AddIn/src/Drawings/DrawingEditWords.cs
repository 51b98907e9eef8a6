/*
 * Turns a drawing edit request, with its result when there is one, into a short English sentence
 * and a structured JSON line, both packed into one LocalizedText. A case-insensitive table keyed
 * by tool name gives each tool a command verb, a past-tense verb and a function that words the
 * edited object from an Edit record. That record bundles the request, the optional result and the
 * optional sheet snapshot. Applied uses the past verb and appends where the item moved or sits,
 * NotApplied uses "could not" with the command verb, and ReplaceAsk turns an existing export file
 * into a question. EditLineArgs builds the JSON from the same Edit, so the prose and the
 * structured line describe the same request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// Words about a drawing edit.
    /// </summary>
    internal static class DrawingEditWords
    {
        /// <summary>
        /// The inputs for one sentence. Result is null for NotApplied and ReplaceAsk, so every
        /// property reads request fields first and only falls back to the result. Sheet may be null
        /// when no layout snapshot was taken.
        /// </summary>
        private sealed record Edit(DrawingEditRequest Request, DrawingEditResult? Result, DrawingLayoutSnapshot? Sheet)
        {
            /// <summary>
            /// The view named in the request wins over the view reported in the result, so an edit
            /// that fails still names the view that was asked for.
            /// </summary>
            public string View => SheetWords.View(Request.ViewName ?? Result?.View?.Name);

            /// <summary>
            /// A note is found by its id against the sheet snapshot. The requested text prefix is
            /// preferred over the text the result reports, which is only a fallback.
            /// </summary>
            public string Note => SheetWords.NoteOf(Request.NoteId, Sheet, Request.NoteTextPrefix ?? Result?.Note?.Text);

            /// <summary>
            /// The dimension id is preferred over its full name, and both are resolved against the
            /// sheet snapshot when one is given.
            /// </summary>
            public string Dimension => SheetWords.Dimension(Request.DimensionId ?? Request.DimensionFullName, Sheet);

            public string Table => TableWords(Request.TableType);

            /// <summary>
            /// Only a positive scale is formatted. A null, zero or negative scale reads as "a new
            /// scale", so set_sheet_scale with Scale 0 words as "the sheet scale to a new scale".
            /// </summary>
            public string Scale => Request.Scale is > 0 ? ViewFitRepair.FormatScale(Request.Scale.Value) : "a new scale";

            /// <summary>
            /// Used by the add_* rows that place something inside a view, such as "a weld symbol
            /// in" followed by the view.
            /// </summary>
            public string In => "in " + View;
        }

        // One edit, worded: Do is for a command ("move 'Front View'"), Did is the same for an answer
        // ("moved 'Front View'"). Two words, because the two sentences are not the same sentence.
        private sealed record Wording(string Do, string Did, Func<Edit, string> Object);

        /// <summary>
        /// Shorthand so each row of the table below fits on one line.
        /// </summary>
        private static Wording W(string @do, string did, Func<Edit, string> what) => new(@do, did, what);

        /// <summary>
        /// One row for each edit the add-in words. A tool without a row is worded as a change.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Wording> ByTool =
            new Dictionary<string, Wording>(StringComparer.OrdinalIgnoreCase)
            {
                ["move_drawing_view"] = W("move", "moved", e => e.View),
                ["set_drawing_view_scale"] = W("set", "set", e => $"the scale of {e.View} to {e.Scale}"),
                ["set_sheet_scale"] = W("set", "set", e => $"the sheet scale to {e.Scale}"),
                ["move_drawing_note"] = W("move", "moved", e => e.Note),
                ["edit_drawing_note_text"] = W("change", "changed", e => $"{e.Note} to {Quoted(e.Request.NewText)}"),
                ["delete_drawing_annotation"] = W("delete", "deleted", e => e.Note),
                ["move_drawing_dimension"] = W("move", "moved", e => e.Dimension),
                ["delete_drawing_dimension"] = W("delete", "deleted", e => e.Dimension),
                ["recreate_section_view"] = W("recreate", "recreated", e => e.View),
                ["arrange_view_annotations"] = W("respace", "respaced", e => $"the dimensions around {e.View}"),
                ["undo_drawing_edit"] = W("undo", "undid", _ => "the last change"),
                // An add's line is the view that was added, because the edits that follow it say where they landed.
                ["delete_drawing_view"] = W("delete", "deleted", e => e.View),
                ["add_drawing_view"] = W("add", "added", e => e.Result?.View?.Name is { Length: > 0 } name ? name : "a view"),
                ["rename_drawing_view"] = W("rename", "renamed", e => $"{e.View} to {Named(e.Request.NewName)}"),
                ["add_drawing_dimension"] = W("add", "added", e => $"the model's dimensions to {e.View}"),
                ["update_title_block_field"] = W("set", "set", e => $"the title-block {Named(e.Request.FieldName)} to {Quoted(e.Request.NewText)}"),
                ["update_drawing_revision"] = W("add", "added", e =>
                    (e.Request.Revision is { Length: > 0 } revision ? $"revision {revision.Trim()} to the revision table" : "a revision to the revision table")
                    + Dated(e.Result?.RevisionDate)),
                ["add_revision_table"] = W("add", "added", _ => "a revision table"),
                ["add_drawing_note"] = W("add", "added", e => SheetWords.Note(e.Request.Text)),
                ["add_hole_callout"] = W("add", "added", e => $"a hole callout {e.In}"),
                ["add_geometric_tolerance"] = W("add", "added", e => $"a feature control frame {e.In}"),
                ["add_datum_tag"] = W("add", "added", e => e.Request.Label is { Length: > 0 } label ? $"datum {label.Trim()} {e.In}" : $"a datum {e.In}"),
                ["add_surface_finish"] = W("add", "added", e => $"a surface finish symbol {e.In}"),
                ["add_center_geometry"] = W("add", "added", e => $"{(e.Request.CenterMarks != false ? "centre marks" : "centrelines")} {e.In}"),
                ["set_dimension_tolerance"] = W("set", "set", e => $"the tolerance on {e.Dimension}"),
                ["set_dimension_text"] = W("change", "changed", e => $"the text on {e.Dimension}"),
                ["set_dimension_precision"] = W("set", "set", e => e.Request.Precision is { } places
                    ? $"{e.Dimension} to {Counted.Of(places, "decimal place")}"
                    : $"the decimal places on {e.Dimension}"),
                ["set_view_display_mode"] = W("change", "changed", e => $"how {e.View} is displayed"),
                ["add_bom_table"] = W("add", "added", _ => "a bill of materials"),
                ["activate_drawing_sheet"] = W("switch to", "switched to", e => SheetWords.Sheet(e.Request.SheetName)),
                ["add_drawing_sheet"] = W("add", "added", e => e.Request.SheetName is { Length: > 0 } name ? $"sheet {name.Trim()}" : "a sheet"),
                ["rename_drawing_sheet"] = W("rename", "renamed", e => $"{SheetWords.Sheet(e.Request.SheetName)} to {Named(e.Request.NewName)}"),
                ["flip_section_direction"] = W("flip", "flipped", e => $"the viewing direction of {e.View}"),
                ["move_drawing_table"] = W("move", "moved", e => e.Table),
                ["delete_drawing_table"] = W("delete", "deleted", e => e.Table),
                ["export_drawing"] = W("export", "exported", e => $"the drawing as {ExportFormat(e.Request.Format)}"),
                // A read answers "what is on the view", and says so whether or not it found anything.
                ["list_entities"] = W("read", "read", e => $"the edges of {e.View}"),

                ["add_leader_note"] = W("add", "added", e => e.Request.Text is { Length: > 0 } text
                    ? $"the leader note {Quoted(text)} {e.In}"
                    : $"a leader note {e.In}"),
                ["add_weld_symbol"] = W("add", "added", e => $"a weld symbol {e.In}"),

                ["add_item_balloon"] = W("add", "added", e => $"a balloon {e.In}"),

                ["add_general_table"] = W("add", "added", _ => "a table"),
                ["add_weldment_cut_list_table"] = W("add", "added", _ => "a weldment cut list"),

                ["add_detail_view"] = W("add", "added", e => $"a detail view of {e.View}"),
                ["crop_view"] = W("crop", "cropped", e => e.View),
                ["add_broken_out_section"] = W("add", "added", e => $"a broken-out section {e.In}"),

                ["align_view"] = W("align", "aligned", e => e.Request.TargetViewName is { Length: > 0 } target
                    ? $"{e.View} with {target.Trim()}"
                    : e.View),
                ["rotate_view"] = W("rotate", "rotated", e => e.Request.AngleDegrees is { } degrees
                    ? $"{e.View} by {degrees.ToString("0.#", CultureInfo.InvariantCulture)}°"
                    : e.View),

                ["add_linear_dimension"] = W("add", "added", e => $"a dimension {e.In}"),
                ["add_radial_dimension"] = W("add", "added", e => $"a radius dimension {e.In}"),
                ["add_diameter_dimension"] = W("add", "added", e => $"a diameter dimension {e.In}"),
                ["add_ordinate_set"] = W("add", "added", e => $"ordinate dimensions {e.In}"),

                ["mark_reference"] = W("mark", "marked", e => $"{e.Dimension} as a reference dimension"),
                ["new_drawing"] = W("start", "started", _ => "a new drawing"),
                ["attach_sheet_format"] = W("attach", "attached", _ => "a sheet format"),
                ["set_projection"] = W("set", "set", e => $"the sheet to {ProjectionWords(e.Request.Projection)}"),
                ["add_flat_pattern_view"] = W("add", "added", _ => "the flat pattern view"),
                ["set_document_units"] = W("set", "set", _ => "the drawing's units"),
                ["replay_document_style"] = W("apply", "applied", _ => "the drawing standard's text and dimension style"),
                ["fill_sheet_format_company"] = W("fill in", "filled in", _ => "the company name in the title block"),
            };

        /// <summary>
        /// Uses the table's OrdinalIgnoreCase comparer, so "MOVE_DRAWING_VIEW" is known too. A tool
        /// that is not known still gets the generic wording from WordingOf rather than an error.
        /// </summary>
        internal static bool Knows(string tool) => ByTool.ContainsKey(tool);

        /// <summary>
        /// Builds the past-tense sentence for an edit that went through. For add_bom_table with no
        /// placement, the wording is "added" plus "a bill of materials", Where adds nothing, and
        /// Sentence gives "Added a bill of materials.".
        /// </summary>
        public static LocalizedText Applied(DrawingEditRequest request, DrawingEditResult result, DrawingLayoutSnapshot? sheet)
        {
            var edit = new Edit(request, result, sheet);
            var wording = WordingOf(request.Tool);
            // Where is appended before Sentence runs, so the full stop lands after the location
            // text and not before it.
            return Said(Sentence($"{wording.Did} {wording.Object(edit)}{Where(result.Placement)}"), EditLineArgs.Of(edit, true));
        }

        /// <summary>
        /// Builds the failure sentence with the command verb, and the JSON line gets done = false.
        /// </summary>
        public static LocalizedText NotApplied(DrawingEditRequest request, DrawingLayoutSnapshot? sheet)
        {
            // With no result, rows that read the result fall back to their generic object.
            // add_drawing_view becomes "Could not add a view.", and update_drawing_revision drops
            // its date phrase.
            var edit = new Edit(request, null, sheet);
            var wording = WordingOf(request.Tool);
            return Said(Sentence($"could not {wording.Do} {wording.Object(edit)}"), EditLineArgs.Of(edit, false));
        }

        /// <summary>
        /// Not wrapped in Sentence, because the text is already a complete question.
        /// </summary>
        public static LocalizedText ReplaceAsk(DrawingEditRequest request, DrawingLayoutSnapshot? sheet)
        {
            // The line carries done = false, and asksToReplace = true marks it as a question
            // rather than a failure. A format that has no canonical name is worded as "a file".
            var line = EditLineArgs.Of(new Edit(request, null, sheet), false);
            line["asksToReplace"] = true;
            return Said($"A {ExportFormat(request.Format)} of this drawing is already there, so nothing was written. Replace it?", line);
        }

        /// <summary>
        /// Whether the export came back because a file is already where this one is going, rather than
        /// because it failed. The drawing came out fine, and what stopped it is an answer the person
        /// asks for, not a fault, so it goes out as a question rather than as an error.
        /// </summary>
        internal static bool AsksToReplace(DrawingEditResult? result)
            => result?.Message?.StartsWith("RC-EXPORT-EXISTS", StringComparison.Ordinal) == true;

        /// <summary>
        /// Words a layout finding under its own key, "drawings.layoutFinding". The sentence comes
        /// from LayoutIssueWords and the structured part sits under "finding" rather than "line".
        /// </summary>
        internal static LocalizedText Finding(LayoutFinding finding)
        {
            var line = new JObject { ["code"] = finding.Code };
            if (finding.View is not null) line["view"] = finding.View;

            // A note is included when it has text or is a balloon, since a balloon can have no
            // text and still be the subject.
            if (finding.Note.Text is not null || finding.Note.IsBalloon) line["note"] = EditLineArgs.Note(finding.Note);
            // A dimension is only included when it is named, which keeps the key out for unnamed
            // dimensions.
            if (finding.Dimension.IsNamed) line["dimension"] = EditLineArgs.Dimension(finding.Dimension);

            return new LocalizedText(
                "drawings.layoutFinding",
                LayoutIssueWords.Said(finding),
                new JObject { ["finding"] = line });
        }

        /// <summary>
        /// Every edit sentence goes out under the "drawings.editLine" key, with its structured line
        /// nested under "line".
        /// </summary>
        private static LocalizedText Said(string sentence, JObject line) => new(
            "drawings.editLine",
            sentence,
            new JObject { ["line"] = line });

        // "dated 1-3-24" has to come with who it was written for. A reader who wanted day-month-year
        // gets a different story out of the same characters, and never learns that this build did not
        // write it that way.
        private static string Dated(RevisionDateStamp? stamp) => stamp is null ? "" : stamp.Source switch
        {
            DateStampSource.Requested => $", dated {stamp.Date} as asked",
            DateStampSource.Reference => $", dated {stamp.Date} the way the rows above it are",
            DateStampSource.Drawing => $", dated {stamp.Date} like the rows above it, {Order(stamp)} as the title block writes dates",
            DateStampSource.Standard => $", dated {stamp.Date} like the rows above it, {Order(stamp)} as the standard writes dates",
            DateStampSource.Settings => $", dated {stamp.Date} in the standard's date format",
            DateStampSource.Title => $", dated {stamp.Date} the way the title block writes dates",
            DateStampSource.Ambiguous => stamp.SettledBy is not null
                ? $", dated {stamp.Date}, {Order(stamp)} as {Settler(stamp)} writes dates: the rows above it read either way"
                : $", dated {stamp.Date}, {Order(stamp)}: the rows above it read either way and nothing on the drawing settles which",
            _ => stamp.SettledBy is not null
                ? $", dated {stamp.Date}, {Order(stamp)} as {Settler(stamp)} writes dates: nothing on the drawing shows how it writes dates"
                : $", dated {stamp.Date}, {Order(stamp)}: nothing on the drawing shows how it writes dates",
        };

        /// <summary>
        /// Words the day, month and year order of the stamp's pattern, which is what makes a date
        /// such as 1-3-24 readable.
        /// </summary>
        private static string Order(RevisionDateStamp stamp)
            => DrawingDateFormat.FieldOrderWords(stamp.Pattern);

        /// <summary>
        /// Words who settled the date order. Family gives the stamp's family name, or an empty
        /// string when it has none. Any source not listed, including a null SettledBy, is worded as
        /// "the standard".
        /// </summary>
        private static string Settler(RevisionDateStamp stamp) => stamp.SettledBy switch
        {
            DateOrderSource.Family => stamp.Family ?? "",
            DateOrderSource.Machine => "this computer",
            DateOrderSource.Model => "the model",
            DateOrderSource.Reference => "the reference",
            _ => "the standard",
        };

        /// <summary>
        /// An unknown tool gets "make"/"made" and "a change", so a failure reads "Could not make a
        /// change.".
        /// </summary>
        private static Wording WordingOf(string tool)
            => ByTool.TryGetValue(tool, out var wording) ? wording : W("make", "made", _ => "a change");

        // Either where a move ended up or where the item is, and nothing when neither is known,
        // which is the common case.
        private static string Where(SheetPlacement? placement)
        {
            // No placement means no location phrase, which is the case for every NotApplied
            // sentence.
            if (placement is null) return "";

            // A move takes precedence over a position. If SheetWords.Displacement returns null for
            // the move, the result is empty and AtMm is not consulted as a fallback.
            if (placement.MovedMm is { } applied)
                return SheetWords.Displacement(applied) is { } displacement ? " " + displacement : "";

            // A position needs at least two coordinates before it can be worded as a location.
            if (placement.AtMm is { Length: >= 2 } at)
                return " " + SheetWords.Location(at);

            // Reached when there is a placement but it has neither a usable move nor two
            // coordinates.
            return "";
        }

        /// <summary>
        /// Capitalises the first character and adds a full stop. Both callers pass text that starts
        /// with a verb, so text[0] always exists. For example, "moved x" becomes "Moved x.".
        /// </summary>
        private static string Sentence(string text) => char.ToUpperInvariant(text[0]) + text[1..] + ".";

        /// <summary>
        /// When SheetWords.Quoted gives null or an empty string, the sentence says "new text"
        /// instead of an empty pair of quotes.
        /// </summary>
        private static string Quoted(string? text) => SheetWords.Quoted(text) is { Length: > 0 } quoted ? quoted : "new text";

        // A name the person gave in their own words, so it is theirs to quote back.
        private static string Named(string? name)
            => string.IsNullOrWhiteSpace(name) ? "a new name" : "“" + name.Trim() + "”";

        /// <summary>
        /// Upper-cases the canonical format name for the sentence. A format with no canonical name
        /// is worded as "a file".
        /// </summary>
        private static string ExportFormat(string? format) =>
            DrawingExportFormats.Canonical(format) is { } canonical ? canonical.ToUpperInvariant() : "a file";

        // The projection angle, not the ISO letter: the reader asked for "it must be first angle",
        // and that is the sentence that names what they asked for and what came of it.
        private static string ProjectionWords(string? projection) =>
            DrawingProjections.Canonical(projection) switch
            {
                "first_angle" => "first-angle projection",
                "third_angle" => "third-angle projection",
                _ => "a different projection",
            };

        // A noun for the kind of table, for a sentence about that table.
        private static string TableWords(string? kind) => kind?.Trim().ToLowerInvariant() switch
        {
            "bom" => "the bill of materials",
            "revision" => "the revision table",
            "hole" => "the hole table",
            "weldment" => "the weldment cut list",
            _ => "the table",
        };

        // The structured line behind a prose edit, for the skills that reason over the arrays.
        private static class EditLineArgs
        {
            /// <summary>
            /// Builds the JSON twin of the sentence from the same Edit, so the skills that reason
            /// over it see the same resolved view, note and dimension that the prose names.
            /// </summary>
            public static JObject Of(Edit edit, bool done)
            {
                var request = edit.Request;

                // tool and done are always present. Every other key is added only when its value
                // exists.
                var line = new JObject { ["tool"] = request.Tool, ["done"] = done };

                // Mirrors Edit.View: the requested view first, then the view reported by the
                // result.
                Put(line, "view", Supplied.Text(request.ViewName ?? edit.Result?.View?.Name));
                // Only comes from the result, so a successful add_drawing_view can carry both view
                // and addedView.
                Put(line, "addedView", Supplied.Text(edit.Result?.View?.Name));
                Put(line, "target", Supplied.Text(request.TargetViewName));

                // The note is added when any one of the id, the text prefix or the result's note
                // is present. The subject is resolved with the same precedence that Edit.Note
                // uses.
                if (request.NoteId is not null || request.NoteTextPrefix is not null || edit.Result?.Note is not null)
                    line["note"] = Note(SheetWords.NoteSubjectOf(request.NoteId, edit.Sheet, request.NoteTextPrefix ?? edit.Result?.Note?.Text));

                // Free text goes through SheetWords.Clipped rather than Supplied.Text, so long
                // note text is passed in clipped form.
                Put(line, "text", SheetWords.Clipped(request.Text));
                Put(line, "newText", SheetWords.Clipped(request.NewText));
                Put(line, "newName", Supplied.Text(request.NewName));
                Put(line, "field", Supplied.Text(request.FieldName));

                // The id, not the number: the names are what finds a finding again afterwards.
                if (request.DimensionId is not null || request.DimensionFullName is not null)
                    line["dimension"] = Dimension(SheetWords.DimensionSubjectOf(request.DimensionId ?? request.DimensionFullName, edit.Sheet));

                // The table kind is lower-cased after Supplied.Text. A null stays null through ?.
                // and so the key is left out.
                Put(line, "table", Supplied.Text(request.TableType)?.ToLowerInvariant());
                Put(line, "sheet", Supplied.Text(request.SheetName));
                // Follows the same rule as Edit.Scale: only a positive scale is written.
                Put(line, "scale", request.Scale is > 0 ? ViewFitRepair.FormatScale(request.Scale.Value) : null);
                Put(line, "revision", Supplied.Text(request.Revision));
                Put(line, "format", DrawingExportFormats.Canonical(request.Format)?.ToUpperInvariant());
                Put(line, "projection", DrawingProjections.Canonical(request.Projection));

                Put(line, "label", Supplied.Text(request.Label));
                // Precision, angle and centre marks are not strings, so they are set directly
                // rather than through Put. The angle uses the same "0.#" invariant format as the
                // rotate_view sentence.
                if (request.Precision is { } places) line["places"] = places;
                if (request.AngleDegrees is { } angle) line["angle"] = angle.ToString("0.#", CultureInfo.InvariantCulture);
                if (request.CenterMarks is { } center) line["centreMarks"] = center;

                // The date goes in as a nested object built by the Dated helper below, not as the
                // prose phrase the sentence uses.
                if (edit.Result?.RevisionDate is { } stamp) line["date"] = Dated(stamp);

                // Millimetres, rounded to a tenth.
                if (edit.Result?.Placement is { } placement)
                {
                    // Matches Where: a move wins over a position. movedMm is written only when the
                    // move has two coordinates and words as a displacement, so the JSON never
                    // reports a move that the sentence left out.
                    if (placement.MovedMm is { } applied)
                    {
                        if (applied.Length >= 2 && SheetWords.Displacement(applied) is not null)
                            line["movedMm"] = Millimetres(applied);
                    }
                    else if (placement.AtMm is { Length: >= 2 } at)
                        line["atMm"] = Millimetres(at);
                }

                // The object can be as small as tool and done when the request carried nothing
                // else.
                return line;
            }

            // Only what was asked, because a null is the same as not being said.
            private static void Put(JObject line, string key, string? value)
            {
                // A null value means the key is never written, so a reader can treat a missing key
                // as "not said".
                if (value is not null) line[key] = value;
            }

            /// <summary>
            /// Keeps only the first two coordinates and rounds each to one decimal, so [12.34,
            /// 5.06, 9] becomes [12.3, 5.1]. Math.Round by default rounds midpoints to even.
            /// </summary>
            private static JArray Millimetres(double[] mm)
                => new(mm.Take(2).Select(value => Math.Round(value, 1)));

            public static JObject Note(NoteSubject note)
            {
                // balloon is always present. text is added only when the note has text, so a
                // balloon with no text comes out as just {"balloon": true}.
                var line = new JObject { ["balloon"] = note.IsBalloon };
                if (note.Text is not null) line["text"] = note.Text;
                return line;
            }

            // The date always goes with how it was decided, and with the pattern behind it when the
            // build decided by reading: "dated 1-3-24" only means something against "order day then
            // month", and a reader who wanted day-month-year must see that it was not asked for.
            private static JObject Dated(RevisionDateStamp stamp)
            {
                // The source is written as the enum member's name. order is added only when the
                // stamp has a pattern to read the order from.
                var line = new JObject { ["date"] = stamp.Date, ["source"] = stamp.Source.ToString() };
                if (stamp.Pattern is { } pattern) line["order"] = DateOrders.Of(pattern);
                if (stamp.SettledBy is { } by) line["settledBy"] = by.ToString();
                if (stamp.Family is { } family) line["family"] = family;
                return line;
            }

            /// <summary>
            /// Either key may be missing, and a dimension with neither a printed value nor a view
            /// gives an empty object.
            /// </summary>
            public static JObject Dimension(DimensionSubject dimension)
            {
                var line = new JObject();
                if (dimension.Printed is { } printed) line["printed"] = printed;
                if (dimension.View is { } view) line["view"] = view;
                return line;
            }
        }
    }
}
