using System.Text;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Presents a refine outcome to the person who asked, in one fixed order: the heading, the
/// opening statement, the model's edits, its questions, the automatic tidies, the refused
/// edits, why the loop stopped, the findings the edit introduced, the review advice, and
/// finally whether the drawing was saved.
/// </summary>
public static class DrawingRefineMarkdownRenderer
{
	/// <summary>The heading when the edit changed the drawing.</summary>
	internal const string UpdatedHeading = "## Drawing updated";

	/// <summary>The heading when nothing was applied to the drawing.</summary>
	internal const string UnchangedHeading = "## Drawing unchanged";

	/// <summary>The heading when the only edits applied were exports.</summary>
	internal const string ExportedHeading = "## Drawing exported";

	/// <summary>
	/// How many introduced findings are listed; the rest are only counted.
	/// </summary>
	private const int IntroducedListed = 6;

	/// <summary>
	/// The whole answer as markdown, without a save line.
	/// </summary>
	public static string RenderCompact(DrawingRefineAgent.RefineOutcome outcome)
		=> Answer(outcome, saved: null).Transcript;

	/// <summary>Whether an applied edit is an export rather than a change to the drawing.</summary>
	private static bool IsExport(string edit) => edit.StartsWith("export_drawing(", StringComparison.OrdinalIgnoreCase);

	/// <summary>Whether any applied edit changed the drawing itself.</summary>
	internal static bool ChangesTheDocument(DrawingRefineAgent.RefineOutcome outcome)
		=> outcome.EditsApplied.Any(edit => !IsExport(edit));

	/// <summary>
	/// The answer when the turn edited the drawing, followed by the save line for the edited
	/// file and the remarks on it.
	/// </summary>
	internal static LocalizedText EditReply(
		DrawingRefineAgent.RefineOutcome outcome, DrawingSaveResult? save, CopyOnFirstChange edited)
		=> Answer(outcome, SaveLine(save, Path.GetFileName(edited.EditedPath)), edited.Remarks);

	/// <summary>One line on whether the turn's edit reached the open drawing's file.</summary>
	public static LocalizedText? SaveLine(DrawingSaveResult? save, string fileName) => save is not null
		? save.Saved
			? DrawingDocumentAnswers.Saved(fileName, save.Unrecorded)
			: DrawingDocumentAnswers.NotSaved(fileName, save.Reason
				?? "SolidWorks did not write the file").FollowedBy([OnlyInTheOpenDrawing])
		: null;

	private static LocalizedText Answer(
		DrawingRefineAgent.RefineOutcome outcome, LocalizedText? saved, string remarks = "")
	{
		// An export alone does not count as changing the drawing, so export-only turns get their
		// own heading.
		var heading = ChangesTheDocument(outcome) ? Heading.Updated
			: outcome.EditsApplied.Count > 0 ? Heading.Exported : Heading.Unchanged;
		var model = outcome.ModelEdits.Select(edit => edit.Told).ToList();
		var tidies = outcome.HostTidies.Select(edit => edit.Told).ToList();
		// Refusals that ask to replace something are shown as questions to the user, not as
		// refused edits.
		var rejected = outcome.Rejected.Where(edit => !edit.AsksToReplace).Select(edit => edit.Told).ToList();
		var asks = outcome.Rejected.Where(edit => edit.AsksToReplace).Select(edit => edit.Told).ToList();
		// While the model is asking something, its own summary is dropped so the opening does not
		// claim work that waits on an answer.
		var summary = asks.Count > 0 ? null : Supplied.Text(outcome.AgentSummary?.Trim());
		var after = SheetAfterTheEdit.Of(outcome);
		// Findings that render to identical text are collapsed, keeping the first, before the
		// limit applies.
		var introduced = after.Introduced
			.Select(issue => DrawingEditWords.Finding(LayoutIssueWords.FindingOf(issue, outcome.FinalSnapshot)))
			.GroupBy(finding => finding.Transcript, StringComparer.Ordinal)
			.Select(same => same.First())
			.ToList();
		// With 9 distinct findings, 6 are listed and more is 3, which adds an "and 3 more" line.
		var listed = introduced.Count <= IntroducedListed ? introduced : introduced.Take(IntroducedListed).ToList();
		var more = introduced.Count - listed.Count;
		// The structured facts mirror the markdown below so a localized rendering can rebuild the
		// same answer.
		var facts = new JObject
		{
			["heading"] = heading.Key,
			["changes"] = outcome.EditsApplied.Count,
			["made"] = Sentences(model),
			["asks"] = Sentences(asks),
			["tidied"] = Sentences(tidies),
			["refused"] = Sentences(rejected),
			["introduced"] = Sentences(listed),
			["more"] = more
		};
		if (summary is not null)
			facts["summary"] = summary;
		if (outcome.Halt is { } halt)
		{
			facts["halt"] = new JObject
			{
				["kind"] = halt.Kind.ToString(),
				["rounds"] = halt.Rounds
			};
		}
		if (after.ReviewAdvised)
			facts["review"] = after.SwitchedTo is { } switchedTo ? new JObject { ["sheet"] = switchedTo } : new JObject();
		if (saved is not null)
			facts["save"] = saved.AsSentence();
		if (remarks.Length > 0)
			facts["remarks"] = remarks;

		// Sections are appended in the order the class summary lists; each section adds its own
		// blank line and is omitted when empty.
		var sb = new StringBuilder();
		sb.AppendLine(heading.Markdown);
		if (Opening(summary, outcome.EditsApplied.Count, asks.Count) is { } opening)
			sb.AppendLine(opening);
		AppendList(sb, null, model.Select(line => line.Transcript).ToList());
		AppendParagraph(sb, asks.Select(line => line.Transcript).ToList());
		AppendList(sb, "Also tidied automatically:", tidies.Select(line => line.Transcript).ToList());
		AppendList(sb, $"**Could not be applied** ({rejected.Count}):", rejected.Select(line => line.Transcript).ToList());
		if (outcome.Halt is { } stopped)
		{
			sb.AppendLine();
			sb.AppendLine(stopped.Said);
		}
		AppendList(sb, "**Introduced by this edit:**", listed.Select(line => line.Transcript)
			.Concat(more > 0 ? new[] { $"and {more} more; ask for a review to see them all" } : Array.Empty<string>()).ToList());
		if (after.ReviewLine() is { } review)
		{
			sb.AppendLine();
			sb.AppendLine(review);
		}

		// Trailing blank lines are trimmed so the save line and remarks always follow exactly one
		// blank line.
		var transcript = sb.ToString().TrimEnd()
			+ (saved is null ? "" : "\n\n" + saved.Transcript)
			+ (remarks.Length == 0 ? "" : "\n\n" + remarks);
		return new LocalizedText("drawings.editAnswer", transcript, new JObject { ["answer"] = facts });
	}

	private static string? Opening(string? summary, int changes, int asks)
	{
		// With no summary and no applied change, the opening says nothing changed, unless there
		// are questions, which then stand alone.
		if (summary is null && changes <= 0)
			return asks > 0 ? null : "Nothing on the drawing was changed.";
		// Without a summary, the count of applied edits is used, exports included, for example
		// "Made 2 changes."
		return summary ?? "Made " + Counted.Of(changes, "change") + ".";
	}

	private static JArray Sentences(IEnumerable<LocalizedText> said)
		=> new(said.Select(line => line.AsSentence()));

	private static void AppendParagraph(StringBuilder sb, IReadOnlyList<string> sentences)
	{
		if (sentences.Count == 0)
			return;
		sb.AppendLine();
		sb.AppendLine(string.Join(" ", sentences));
	}

	private static void AppendList(StringBuilder sb, string? heading, IReadOnlyList<string> items)
	{
		if (items.Count == 0)
			return;
		sb.AppendLine();
		if (heading is not null)
			sb.AppendLine(heading);
		foreach (var item in items)
			sb.AppendLine($"- {item}");
	}

	/// <summary>One outcome's opening.</summary>
	private sealed record Heading(string Key, string Markdown)
	{
		public static readonly Heading Updated = new("updated", UpdatedHeading);
		public static readonly Heading Unchanged = new("unchanged", UnchangedHeading);
		public static readonly Heading Exported = new("exported", ExportedHeading);
	}

	/// <summary>Where the edits are.</summary>
	private static readonly LocalizedText OnlyInTheOpenDrawing = new(
		"drawings.editsOnlyInOpenDrawing",
		"The edits are only in the open drawing; save it in SolidWorks.");
}
