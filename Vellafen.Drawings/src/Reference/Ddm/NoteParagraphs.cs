namespace Vellafen.Drawings.Reference.Ddm;

using System;
using System.Collections.Generic;
using System.Linq;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

using SolidWorks.Interop.sldworks;

/// <summary>
/// The paragraph structure a drawn note carries, and where it sits against the one a reference recorded.
/// </summary>
/// <remarks>
/// <see cref="IParagraphs"/> is positional and records no identifiers, so paragraphs are matched by position.
/// </remarks>
public static class NoteParagraphs
{
    /// <summary>The paragraph structure a drawn note carries, by paragraph.</summary>
    /// <param name="annotation">The annotation behind the note or cell.</param>
    /// <returns>Every paragraph that could be read back; empty where the note offers none, or where every one is plain.</returns>
    public static List<DdmParagraph> Read(IAnnotation annotation)
    {
        var paragraphs = ParagraphsOf(annotation);
        if (paragraphs is null)
        {
            return [];
        }

        // Paragraphs that could not be read are dropped here, so positions in the result can
        // shift; an all-plain structure is recorded as empty.
        return Recorded(ReadEach(paragraphs).OfType<DdmParagraph>().ToList());
    }

    /// <summary>A paragraph structure as it is recorded, or nothing where every paragraph in it is plain.</summary>
    /// <param name="paragraphs">The structure read off a drawn note.</param>
    /// <returns>The structure; empty where every paragraph is plain.</returns>
    public static List<DdmParagraph> Recorded(List<DdmParagraph> paragraphs)
    {
        return paragraphs.All(paragraph => paragraph.IsPlain) ? [] : paragraphs;
    }

    /// <summary>Moves a paragraph structure onto a drawn note, paragraph for paragraph.</summary>
    /// <remarks>
    /// Nothing is written where the note holds a different number of paragraphs from the recorded structure.
    /// </remarks>
    /// <param name="annotation">The annotation behind the note or cell.</param>
    /// <param name="wanted">The structure that was recorded.</param>
    public static void Write(IAnnotation annotation, IReadOnlyList<DdmParagraph> wanted)
    {
        if (wanted.Count is 0)
        {
            return;
        }

        var paragraphs = ParagraphsOf(annotation);
        // Paragraphs are matched by position, so with a different count no paragraph is written,
        // since each would land on the wrong one.
        if (paragraphs is null || CountOf(paragraphs) != wanted.Count)
        {
            return;
        }

        for (var index = 0; index < wanted.Count; index++)
        {
            // The index is copied so each lambda keeps its own position rather than the loop
            // variable.
            var at = index;
            // Each paragraph is written in its own attempt, so one that fails does not stop the
            // ones after it.
            _ = ComRead.Attempt("IParagraphs.UpdateParagraph", () =>
            {
                Apply(paragraphs, at, wanted[at]);
                return true;
            });
        }
    }

    /// <summary>Where a drawn note's paragraph structure differs from the recorded one, by paragraph.</summary>
    /// <param name="annotation">The annotation behind the note or cell.</param>
    /// <param name="wanted">The structure that was recorded.</param>
    /// <returns>Why the two structures differ; null where they agree, or where none was recorded.</returns>
    public static string? Differences(IAnnotation annotation, IReadOnlyList<DdmParagraph> wanted)
    {
        if (wanted.Count is 0)
        {
            return null;
        }

        var paragraphs = ParagraphsOf(annotation);
        if (paragraphs is null)
        {
            return "its paragraphs could not be read back, so their numbering and indents are unproven";
        }

        var read = ReadEach(paragraphs);
        // Unlike Read, unreadable paragraphs are kept as null here, so the count and positions
        // line up with the note.
        if (read.Count != wanted.Count)
        {
            return $"it has {read.Count} paragraph(s) where the reference has {wanted.Count}, so their numbering and indents differ";
        }

        var differing = Enumerable.Range(0, read.Count)
            .Where(index => read[index] is not { } drawn || !Same(drawn, wanted[index]))
            .ToList();
        return differing.Count is > 0 ? "paragraph(s) " + string.Join(", ", differing) + " read back numbering or indents other than the reference's" : null;
    }

    /// <summary>The annotation's paragraph object, where it offers one.</summary>
    /// <param name="annotation">The annotation behind the note or cell.</param>
    /// <returns>The paragraph object; null where the annotation offers none.</returns>
    private static IParagraphs? ParagraphsOf(IAnnotation annotation)
    {
        return ComRead.Attempt("IAnnotation.GetParagraphs", () => annotation.GetParagraphs() as IParagraphs).Value;
    }

    /// <summary>The number of paragraphs the annotation holds.</summary>
    /// <param name="paragraphs">The annotation's paragraph object.</param>
    /// <returns>The count; zero where it cannot be read.</returns>
    private static int CountOf(IParagraphs paragraphs)
    {
        // A count that cannot be read is zero, so ReadEach yields nothing and Write skips unless
        // nothing was wanted.
        return ComRead.Attempt("IParagraphs.Count", () => paragraphs.Count).ValueOr(0);
    }

    /// <summary>Every paragraph the annotation holds, read back by position.</summary>
    /// <param name="paragraphs">The annotation's paragraph object.</param>
    /// <returns>One paragraph per entry; null where one could not be read.</returns>
    private static List<DdmParagraph?> ReadEach(IParagraphs paragraphs)
    {
        return Enumerable.Range(0, CountOf(paragraphs))
            .Select(index => ComRead.Attempt("IParagraphs.GetBulletsAndNumbering", () => Paragraph(paragraphs, index)).Value)
            .ToList();
    }

    /// <summary>The paragraph at a position, all of it read back at once.</summary>
    /// <param name="paragraphs">The annotation's paragraph object.</param>
    /// <param name="index">The paragraph's position.</param>
    /// <returns>What the paragraph carries.</returns>
    private static DdmParagraph Paragraph(IParagraphs paragraphs, int index)
    {
        // CurrentParagraph must be set first, because every get call reads the paragraph it points
        // at.
        paragraphs.CurrentParagraph = index;
        paragraphs.GetBulletsAndNumbering(out var paragraphType, out var numberingType, out var startAt, out var type, out var format);
        paragraphs.GetIndentation(out var firstLineIndent, out var indent, out var indentIncrement);
        paragraphs.GetFormatting(out var paragraphSpacing, out var lineSpacing);
        return new DdmParagraph
        {
            ParagraphType = paragraphType,
            NumberingType = numberingType,
            StartAt = startAt,
            Type = type,
            Format = format,
            FirstLineIndentM = firstLineIndent,
            IndentM = indent,
            IndentIncrementM = indentIncrement,
            ParagraphSpacing = paragraphSpacing,
            LineSpacing = lineSpacing
        };
    }

    /// <summary>Writes one paragraph back at a position, numbering and indents together.</summary>
    /// <param name="paragraphs">The annotation's paragraph object.</param>
    /// <param name="index">The paragraph's position.</param>
    /// <param name="paragraph">What to write.</param>
    private static void Apply(IParagraphs paragraphs, int index, DdmParagraph paragraph)
    {
        // The paragraph is selected before any set call, and UpdateParagraph comes last so all
        // three sets are committed to that paragraph together.
        paragraphs.CurrentParagraph = index;
        paragraphs.SetBulletsAndNumbering(
            paragraph.ParagraphType,
            paragraph.NumberingType,
            paragraph.StartAt,
            paragraph.Type,
            paragraph.Format);
        paragraphs.SetIndentation(paragraph.FirstLineIndentM, paragraph.IndentM, paragraph.IndentIncrementM);
        paragraphs.SetFormatting(paragraph.ParagraphSpacing, paragraph.LineSpacing);
        paragraphs.UpdateParagraph();
    }

    /// <summary>
    /// Whether a paragraph read back is the paragraph the reference recorded.
    /// </summary>
    /// <remarks>
    /// The indents and spacings are doubles, so they are compared as the tag records them rather than exactly.
    /// </remarks>
    /// <param name="drawn">The paragraph as read back from the drawing.</param>
    /// <param name="wanted">The paragraph as the reference recorded it.</param>
    /// <returns>Whether every recorded value matches.</returns>
    private static bool Same(DdmParagraph drawn, DdmParagraph wanted)
    {
        return drawn.ParagraphType == wanted.ParagraphType &&
            drawn.NumberingType == wanted.NumberingType &&
            drawn.StartAt == wanted.StartAt &&
            drawn.Type == wanted.Type &&
            drawn.Format == wanted.Format &&
            Close(drawn.FirstLineIndentM, wanted.FirstLineIndentM) &&
            Close(drawn.IndentM, wanted.IndentM) &&
            Close(drawn.IndentIncrementM, wanted.IndentIncrementM) &&
            Close(drawn.ParagraphSpacing, wanted.ParagraphSpacing) &&
            Close(drawn.LineSpacing, wanted.LineSpacing);
    }

    /// <summary>Whether two values are the same once rounded as the tag is rounded.</summary>
    /// <param name="drawn">The value as read back.</param>
    /// <param name="wanted">The value as recorded.</param>
    /// <returns>Whether they agree.</returns>
    private static bool Close(double drawn, double wanted)
    {
        return DdmReader.SameWhenRecorded(drawn, wanted);
    }
}
