using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// The reference's note carry for the part-in-hand, decided per note: it carries what of its own
/// notes describes the part and stands alone, and what it leaves out says why, for review.
/// </summary>
/// <remarks>
/// Only the notes the company standard recognises, and not already ordered as company notes, are
/// considered. An item that names the reference part (when the models differ), a quantity, another
/// sheet, a hand the part does not show, or a material or finish the part does not share is left
/// out with its reason. Leader notes not already carried, and the sheets' weld symbols, are
/// reported as left out.
/// </remarks>
public static class ReferenceNoteCarry
{
    /// <summary>
    /// The PlacementSource stamped on a carried note, so the note is placed where the reference
    /// had it rather than judged again.
    /// </summary>
    public const string PlacementSource = "reference_note";

    /// <summary>
    /// The fewest words a standard note must have before a note that mentions it reads as that note.
    /// </summary>
    private const int CorroboratingWords = 2;

    /// <summary>
    /// Where a note's label ends and its value begins.
    /// </summary>
    private const char LabelEnd = ':';

    /// <param name="from">What the gate had in hand.</param>
    /// <param name="handNotesDropped">
    /// The part-in-hand's own notes already dropped; each is reported as left out with the hand's
    /// reason.</param>
    public static ReferenceNotesPlan Decide(NotesDrawnFrom from, IEnumerable<string> handNotesDropped)
    {
        // Public statics of a public type, called across assemblies.
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(handNotesDropped);

        // The part-in-hand's dropped notes are listed first and are not deduplicated. Later
        // reasons go through SayOnce and can be suppressed by these.
        var leftOut = handNotesDropped.Select(text => LeftOut(text, from.Hand.LeftOutReason)).ToList();
        // Excluded notes are included here so that a sheet note matching one still reads as a
        // standard note. Because only Common.Notes blocks a carry, such a note is not held back as
        // a company note.
        var learned = LearnedNoteTexts(from.Standard);
        var carried = new List<PlannedNote>();

        // A note must both read as a standard note and not already be a company note. Everything
        // else on the sheet is skipped silently.
        foreach (var note in GeneralNotesOf(from.Sheet).Where(note =>
                     ReadAsANote(note, learned) && !CarriedAsACompanyNote(note, from.Standard)))
        {
            var kept = new List<int>();
            // Worked out once per note and applied to every item, so a list's lead-in and its
            // numbered lines are judged alike.
            var listed = IsAList(note);
            foreach (var item in ItemsOf(note))
            {
                var why = WhyLeftOut(item.Text, listed, from);
                if (why is null)
                {
                    // Kept indices stay in line order, which Planned relies on when it joins lines
                    // and picks paragraphs.
                    kept.AddRange(item.Lines);
                }
                else
                {
                    SayOnce(leftOut, why);
                }
            }

            // A note whose kept lines are all blank or bare labels is dropped without a left-out
            // entry. Its items that were left out were already reported.
            if (SaysSomething(note, kept))
            {
                carried.Add(Planned(note, kept));
            }
        }

        // This must run after the carry loop, since a leader matching a carried note or line is
        // not reported. With no notes carried, every leader is reported.
        foreach (var leader in LeaderNotesOf(from.Sheet).Where(leader => !IsCarried(leader.Text, carried)))
        {
            SayOnce(leftOut, new ReferenceNoteLeftOut
            {
                Text = leader.Text, Reason = "leader", PointsAt = leader.PointsAt,
            });
        }

        var welds = WeldSymbolsOf(from.Sheet);
        if (welds > 0)
        {
            // Weld symbols are one counted entry, not one per symbol. This entry bypasses SayOnce
            // and has no text. Two sheets with 3 and 2 welds give one entry with a count of 5.
            leftOut.Add(new ReferenceNoteLeftOut { Reason = "weld", Count = welds });
        }

        return new ReferenceNotesPlan { Reference = from.Reference, Carried = carried, LeftOut = leftOut };
    }

    /// <summary>
    /// The general notes of the lowest-numbered sheet; none when the sheet or its layout is not read.
    /// </summary>
    private static IEnumerable<ReferenceSheetNote> GeneralNotesOf(ReferenceSheet? sheet) =>
        sheet?.Layout?.Sheets.OrderBy(laid => laid.Number).FirstOrDefault()?.GeneralNotes
        ?? Array.Empty<ReferenceSheetNote>();

    /// <summary>
    /// Leader notes across every sheet, in sheet order; the carry reports them as left out.
    /// </summary>
    private static IEnumerable<ReferenceLeaderNote> LeaderNotesOf(ReferenceSheet? sheet) =>
        sheet?.Layout?.Sheets.OrderBy(laid => laid.Number).SelectMany(laid => laid.LeaderNotes)
        ?? Array.Empty<ReferenceLeaderNote>();

    /// <summary>
    /// Every weld symbol the reference's sheets showed; zero when the sheet or its layout is not read.
    /// </summary>
    private static int WeldSymbolsOf(ReferenceSheet? sheet) =>
        sheet?.Layout?.Sheets.Sum(laid => laid.WeldSymbols) ?? 0;

    /// <summary>
    /// Whether a leader's text is already carried — it agrees with one of a carried note's lines
    /// or with the carried note whole.
    /// </summary>
    private static bool IsCarried(string text, IEnumerable<PlannedNote> carried) =>
        carried.Any(note =>
            DdmNotes.Lines(note.Text).Any(line => NoteSimilarity.AreSame(line, text, 0.9))
            || NoteSimilarity.AreSame(note.Text, text, 0.9));

    /// <summary>
    /// The texts of the standard's notes, the excluded ones too, leaving out the template's
    /// boilerplate and blank texts.
    /// </summary>
    private static IReadOnlyList<string> LearnedNoteTexts(CompanyDrawingStandard standard) =>
        [
            .. standard.Common.Notes.Concat(standard.Common.ExcludedNotes)
                .Where(note => note.Scope != "template_boilerplate")
                .Select(note => note.Text)
                .Where(text => !string.IsNullOrWhiteSpace(text)),
        ];

    /// <summary>
    /// A sheet's note reads as a note of the standard when it agrees with a learned text whole or
    /// in one of its lines, or mentions a learned text of at least two words.
    /// </summary>
    private static bool ReadAsANote(ReferenceSheetNote note, IReadOnlyList<string> learned) =>
        learned.Any(text =>
            NoteSimilarity.AreSame(note.Text, text, 0.9)
            || note.Lines.Any(line => NoteSimilarity.AreSame(line, text, 0.9))
            || (WordsIn(text) >= CorroboratingWords && DdmNotes.Mentions(note.Text, text)));

    /// <summary>
    /// The text is collapsed first, so runs of spaces do not count as words. "DEBURR  ALL EDGES"
    /// counts 3.
    /// </summary>
    private static int WordsIn(string text) =>
        DdmNotes.Collapse(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Whether the note is one of the company notes the standard already orders, so carrying it
    /// would place it twice.
    /// </summary>
    private static bool CarriedAsACompanyNote(ReferenceSheetNote note, CompanyDrawingStandard standard) =>
        standard.Common.Notes.Any(company => NoteSimilarity.AreSame(company.Text, note.Text, 0.9));

    private static IEnumerable<Item> ItemsOf(ReferenceSheetNote note)
    {
        if (!note.ListsItsLines)
        {
            // An unlisted note is one item that holds every line and the note's whole text, so it
            // is carried or left out whole.
            return [new Item([.. Enumerable.Range(0, note.Lines.Count)], note.Text)];
        }

        // A listed note judges each line on its own. The item's index ties it back to its line
        // and, when carried, to its paragraph.
        return note.Lines.Select((line, index) => new Item([index], line));
    }

    /// <summary>
    /// A note the reference sheet wrote as a list — its own paragraphs say so, or, without them,
    /// its first line is a lead-in or a numbered item.
    /// </summary>
    private static bool IsAList(ReferenceSheetNote note) =>
        note.AsWritten.Paragraphs.Any(paragraph => paragraph.ParagraphType != -1)
        || ((note.Lines.FirstOrDefault()?.Trim()) is { Length: > 0 } first
            && (first[^1] == LabelEnd || NumberedLine.IsMatch(first)));

    private static readonly Regex PointsToASheet = new(@"\bSHEETS?\s+\d+\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A numbered line — its item number followed by a period or parenthesis.
    /// </summary>
    private static readonly Regex NumberedLine = new(@"^\s*\d+\s*[.)]\s", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Why an item of the note is left out, or null when it is carried.</summary>
    private static ReferenceNoteLeftOut? WhyLeftOut(string text, bool listed, NotesDrawnFrom from)
    {
        // A sheet that was not read gives an unread part, so the identity check below still runs
        // without a null sheet.
        var refPart = from.Sheet?.Part ?? ReferencedPart.Unread;
        // A note naming the reference part is only a problem when the part-in-hand is a different
        // model. For the same model, the name still describes the part.
        if (!from.Hand.SameModel && refPart.IsNamedIn(text))
        {
            return LeftOut(text, "identity");
        }

        // The checks run in a fixed order and the first that fires gives the only reason. An item
        // naming both the part and a quantity is reported as "identity".
        if (NoteClassifier.NamesAQuantity(text))
        {
            return LeftOut(text, "quantity");
        }

        if (PointsToASheet.IsMatch(text))
        {
            return LeftOut(text, "anotherSheet");
        }

        // Worked out once, because it decides the hand reason here and the material route below.
        var aboutHand = HandednessNotes.Names(text);
        if (aboutHand && !from.Hand.Shown)
        {
            return LeftOut(text, from.Hand.LeftOutReason);
        }

        // The same model carries whatever passed the checks above. For a different model, an item
        // that is neither about hand nor part of a list is left out as standing alone. Hand and
        // listed items go on to the material check.
        return from.Hand.SameModel
            ? null
            : !(aboutHand || listed) ? LeftOut(text, "standsAlone") : (ForItsMaterial(text, from.Drawn.Material, refPart.Material));
    }

    /// <summary>What a text names about the material it describes.</summary>
    private static Named WhatItNames(string text, PartMaterial written)
    {
        // Material takes precedence. A text naming both a material and a process counts as a
        // material, and so is held to the stricter match.
        if (!written.IsNamedIn(text) && !MaterialLibrary.NamesAMaterial(text) && !IsLabelled(text, TitleBlockSlot.Material))
        {
            // A finish is recognised by a named process or by a finish label. A text with neither
            // names nothing and is carried.
            return DrawingDecisionEngine.NamesAProcess(text) || IsLabelled(text, TitleBlockSlot.Finish)
                ? Named.AFinish
                : Named.Neither;
        }

        return Named.AMaterial;
    }

    /// <summary>Whether a text is written as the slot's "label:" line.</summary>
    private static bool IsLabelled(string text, TitleBlockSlot slot)
    {
        var colon = text.IndexOf(LabelEnd);
        // A colon at position 0 leaves an empty label, which is not treated as labelled. Only the
        // text before the first colon is mapped.
        return colon > 0 && TitleBlockFieldMapper.Map(text[..colon]) == slot;
    }

    /// <summary>
    /// A note naming a material or finish is left out unless the part's material matches the
    /// reference's (a finish also carries across the same family); unmatched when the part's
    /// material is unread.
    /// </summary>
    private static ReferenceNoteLeftOut? ForItsMaterial(string text, PartMaterial drawn, PartMaterial written)
    {
        var named = WhatItNames(text, written);
        // The part's drawn material is compared against the reference's material, not the other
        // way round.
        var match = drawn.Against(written);
        // A note naming nothing about material is always kept here. A finish tolerates a family
        // match, but a material needs the same one.
        if (named is Named.Neither || match is MaterialMatch.Same
            || (named is Named.AFinish && match is MaterialMatch.SameFamily))
        {
            return null;
        }

        // With the part's material unread, the note cannot be judged and is reported without
        // materials. Otherwise both materials are reported, so a reviewer can see the mismatch.
        return match is MaterialMatch.Unread
            ? LeftOut(text, "materialUnmatched")
            : new ReferenceNoteLeftOut
            {
                Text = DdmNotes.Collapse(text), Reason = "material", ReferenceMaterial = written.Said, Material = drawn.Said,
            };
    }

    /// <summary>
    /// Match is by reason and near-same text (0.9). The same text left out for two different
    /// reasons is reported twice.
    /// </summary>
    private static void SayOnce(List<ReferenceNoteLeftOut> leftOut, ReferenceNoteLeftOut why)
    {
        // The same reason for the same text is said once.
        if (!leftOut.Any(said => said.Reason == why.Reason && NoteSimilarity.AreSame(said.Text, why.Text, 0.9)))
        {
            leftOut.Add(why);
        }
    }

    /// <summary>
    /// Text is collapsed here, so stored texts compare alike in SayOnce.
    /// </summary>
    private static ReferenceNoteLeftOut LeftOut(string text, string reason) =>
        new() { Text = DdmNotes.Collapse(text), Reason = reason };

    /// <summary>
    /// Whether the note has a surviving line that says something rather than being only a label.
    /// </summary>
    private static bool SaysSomething(ReferenceSheetNote note, IReadOnlyList<int> kept) =>
        kept.Select(index => note.Lines[index].Trim()).Any(line => line.Length > 0 && line[^1] != LabelEnd);

    /// <summary>
    /// A carried note, with the reference's own placement stamped on it so it is placed as given.
    /// </summary>
    private static PlannedNote Planned(ReferenceSheetNote note, IReadOnlyList<int> kept) =>
        // Position is the reference's detected spot on its sheet; the zone is read from it.
        new()
        {
            Text = string.Join("\r\n", kept.Select(index => note.Lines[index])),
            Zone = LayoutPolicyBuilder.ZoneOf(note.Position[0], note.Position[1]),
            NormalizedPosition = note.Position,
            PlacementSource = PlacementSource,
            Route = "global_note",
            Color = note.Color,
            AsWritten = new NoteAsWritten
            {
                TextFormat = note.AsWritten.TextFormat,
                // A listed note keeps the paragraphs of its kept items only.
                Paragraphs = note.ListsItsLines ? [.. kept.Select(index => note.AsWritten.Paragraphs[index])] : note.AsWritten.Paragraphs,
                Justification = note.AsWritten.Justification,
                WrapWidthM = note.AsWritten.WrapWidthM,
            },
        };

    /// <summary>
    /// An item of the note: the indices of the lines it holds and its text.
    /// </summary>
    private sealed record Item(IReadOnlyList<int> Lines, string Text);

    /// <summary>
    /// AMaterial outranks AFinish, as WhatItNames checks it first.
    /// </summary>
    private enum Named { Neither, AFinish, AMaterial }
}
