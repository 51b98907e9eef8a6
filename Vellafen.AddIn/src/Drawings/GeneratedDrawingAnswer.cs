using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings
{
	/// <summary>
	/// What one generation said about itself.
	///
	/// One account of it, kept two ways at once. The chat reads it aloud - the
	/// file first, then what was checked, refined and needs review - and the
	/// structured answer keeps the same account with every fact separate.
	/// </summary>
	internal sealed class GeneratedDrawingAnswer
	{
		/// <summary>
		/// How many fixes are named one by one. The rest are counted - a list nobody
		/// reads past the first is noise rather than an account.
		/// </summary>
		public const int RefinedListed = 3;

		/// <summary>
		/// How many remaining things are named one by one; the rest are counted.
		/// </summary>
		public const int RemainingListed = 3;

		private const string Paragraph = "\n\n";

		private readonly DrawingResult _result;

		private readonly List<LocalizedText> _notices = new();
		private readonly List<string> _remarks = new();

		private DrawingSourceSummary? _sources;
		private RefinementReport _refined = RefinementReport.None;
		private IReadOnlyList<DrawingReviewMarker> _blockers = Array.Empty<DrawingReviewMarker>();

		private bool _checked;
		private string? _unchecked;
		private int _failedChecks;

		public GeneratedDrawingAnswer(DrawingResult result)
		{
			_result = result ?? throw new ArgumentNullException(nameof(result));

			// Notices start in this order, model change first, then reference values, notes and
			// tables. Later Notice calls come after these.
			if (result.ModelChange is { } change)
				_notices.Add(ModelLeftChanged.Said(change));
			_notices.AddRange(ReferenceValuesSaid.Of(result.ReferenceValues));
			_notices.AddRange(ReferenceNotesSaid.Of(result.ReferenceNotes));
			_notices.AddRange(ReferenceTablesSaid.Of(result.TablesLeftOut));
		}

		/// <summary>
		/// The notices the chat reads the answer with: what was not drawn, then the
		/// notices and what the result carried.
		/// </summary>
		public IReadOnlyList<LocalizedText> Notices => NotDrawn().Concat(Told(false)).ToList();

		/// <summary>
		/// What was asked for and is not on the sheet: views not drawn, dimensions
		/// taken off, and views the source left out.
		/// </summary>
		private IEnumerable<LocalizedText> NotDrawn() =>
			(_result.ViewsNotDrawn.Count > 0 ? new[] { BatchSaid.ViewsNotDrawn(_result.ViewsNotDrawn) } : Array.Empty<LocalizedText>())
				.Concat(_result.DimensionsTakenOff.Count > 0 ? new[] { BatchSaid.DimensionsTakenOff(_result.DimensionsTakenOff) } : Array.Empty<LocalizedText>())
				.Concat((_sources?.Chosen ?? Array.Empty<DrawnFact>())
					.Where(fact => fact.Code == "left_out_views")
					.Select(BatchSaid.ViewsLeftOut));

		public void Notice(LocalizedText notice) => _notices.Add(notice);

		/// <summary>A line of the answer only - a note about the run - and not a book entry.</summary>
		public void Remark(string remark)
		{
			// Blank remarks are dropped and the rest are trimmed, so the chat never gets an empty
			// paragraph.
			if (!string.IsNullOrWhiteSpace(remark))
				_remarks.Add(remark.Trim());
		}

		/// <summary>The sheet handed back: what went on it, what was changed, what still needs review.</summary>
		public void Checked(DrawingSourceSummary sources, RefinementReport refined)
		{
			_sources = sources ?? throw new ArgumentNullException(nameof(sources));
			_refined = refined ?? throw new ArgumentNullException(nameof(refined));
			// A report with no sheet still sets _sources and _refined, but the run counts as
			// unchecked and gets a reason. A later Unchecked call replaces that reason.
			_checked = refined.Sheet is not null;
			if (!_checked)
				_unchecked = "the sheet could not be read";
		}

		/// <summary>The sheet could not be read afterwards - said plainly rather than left blank.</summary>
		public void Unchecked(string reason) => _unchecked = reason;

		/// <summary>
		/// The finished sheet's verdict, for the answer's failedChecks, and the
		/// measured blockers it still carries.
		/// </summary>
		public void Judged(DrawingOutcome verdict)
		{
			_failedChecks = verdict.Checks.Failed;
			// Unmeasured blockers are left out, so only blockers measured on the sheet can add to
			// what remains.
			_blockers = verdict.Markers
				.Where(marker => marker.Severity == "blocker" && !marker.Unmeasured)
				.ToList();
		}

		/// <summary>What was asked for that the built sheet does not have - the process's and the tidy-up's together.</summary>
		public IReadOnlyList<string> NotAsPlanned => SheetContent.Together(_result.NotAsPlanned, _refined.NotAsPlanned);

		// ---- the reading ---------------------------------------------------

		/// <summary>
		/// How the sheet looks: skipped with its reason when the sheet was not read,
		/// otherwise the check that ran, if it has something to say.
		/// </summary>
		public SheetCheck? Check => _unchecked is string reason ? new SheetCheck.Skipped(reason) : Ran();

		/// <summary>True when the reading can say something the sheet building could not: it
		/// either found a fault or says the sheet indeed needed nothing.</summary>
		private bool MaySayTheSheetNeededNothing => _checked && NotAsPlanned.Count == 0;

		private SheetCheck.Ran? Ran()
		{
			if (!_checked)
				return null;
			// Refined() and Remaining() are worked out again here, so these counts follow whatever
			// Checked and Judged set last.
			var ran = new SheetCheck.Ran(
				Refined().Count,
				Remaining().Count,
				_refined.SheetImageJudged,
				_failedChecks);

			// A run with nothing found is reported only when the sheet was read and matched the
			// plan. Otherwise Check is null rather than claiming the sheet needed nothing.
			return ran.Found || MaySayTheSheetNeededNothing ? ran : null;
		}

		// ---- the sentences actually said to the user ----------------------

		/// <summary>
		/// The whole account as the chat reads it; just the failure when nothing was
		/// built, and what went wrong when no sheet was saved.
		/// </summary>
		public LocalizedText Said(string lead)
		{
			// Nothing drawn comes before the Success test, so that answer has no file line and no
			// structured book, even when Success is false.
			if (_result.NothingDrawn is { } nothing)
				return NoDrawingSaved(nothing);

			// On failure the rendered failure goes first and each notice and remark gets its own
			// paragraph. Told is skipped, so no caveats are added.
			if (!_result.Success)
				return new LocalizedText("drawings.generationFailed", string.Join(Paragraph,
					_notices.Select(notice => notice.Transcript)
						.Concat(_remarks)
						.Prepend(DrawingResultMarkdownRenderer.RenderFailure(_result))));

			IReadOnlyList<LocalizedText> refined = Refined();
			Left remaining = Remaining();
			var incomplete = _result.SkippedRequired
				.Select(DrawingResultMarkdownRenderer.HumanizeSkip)
				.ToList();

			// The caveats about sheet findings are said only when the sheet was read. Notices
			// passes false, so the chat list never repeats them.
			IReadOnlyList<LocalizedText> told = Told(_checked);
			return new LocalizedText("drawings.generatedAnswer", Transcript(lead, incomplete, refined, remaining, told),
				new JObject { ["answer"] = Wire(lead, incomplete, refined, remaining, told) });
		}

		/// <summary>The notices the book and the chat both keep - once each, with what the sheet carried after it.</summary>
		private IReadOnlyList<LocalizedText> Told(bool sheetFindingsSaid)
		{
			if (!_result.Success)
				return _notices;

			// Caveats are judged against the refined sheet, which may be null.
			return _notices.Concat(DrawingCaveatsSaid.Of(_result.Caveats, sheetFindingsSaid, _refined.Sheet)).ToList();
		}

		/// <summary>
		/// The answer when no sheet was saved - no file to name and nothing to find: what went wrong,
		/// then the notices and remarks.
		/// </summary>
		private LocalizedText NoDrawingSaved(NothingDrawn nothing)
		{
			var lines = new[] { GeneratedAnswerWords.NoDrawingSaved(nothing) }
				.Concat(NoticesAndRemarks(_notices));

			var structured = new JObject
			{
				["nothingDrawn"] = new JObject
				{
					["views"] = new JArray(nothing.Views),
					["why"] = nothing.Why,
				},
				["notices"] = Sentences(_notices),
				["remarks"] = new JArray(_remarks),
			};
			return new LocalizedText("drawings.generatedAnswer", string.Join(Paragraph, lines), new JObject { ["answer"] = structured });
		}

		private IEnumerable<string> NoticesAndRemarks(IReadOnlyList<LocalizedText> told)
		{
			// All notices form one paragraph and all remarks another; an empty group leaves no
			// block.
			string?[] blocks =
			{
				told.Count > 0 ? string.Join(" ", told.Select(notice => notice.Transcript)) : null,
				_remarks.Count > 0 ? string.Join(" ", _remarks) : null,
			};
			return blocks.OfType<string>();
		}

		/// <summary>The tidy-up's fixes, given once.</summary>
		private IReadOnlyList<LocalizedText> Refined() =>
			Once(_refined.Edits.Select(edit => DrawingEditWords.Applied(edit.Request, edit.Result, edit.Sheet)));

		/// <summary>
		/// Blockers the tidy-up's product does not account for.
		///
		/// Duplicates collapse first: a blocker with no view is the same finding for all
		/// of the views it was listed on, and counted upward they would say
		/// "2 things remain" about one hole. A finding the tidy-up named in its
		/// remaining list is not counted again; only (code, view) pairs are compared.
		/// </summary>
		private int BlockersTheTidyUpDidNotList()
		{
			// The set holds (code, view) pairs, so a blocker whose code the tidy-up listed on a
			// different view still counts.
			var listed = _refined.Remaining
				.SelectMany(revision => revision.Markers)
				.Select(marker => (marker.Code, marker.ViewName))
				.ToHashSet();
			// Caveat markers are dropped before Distinct. Duplicate (code, view) pairs then
			// collapse, so one finding listed on several views counts once.
			return _blockers
				.Where(marker => !SaidAsACaveat(marker))
				.Select(blocker => (blocker.Code, blocker.ViewName))
				.Distinct()
				.Count(blocker => !listed.Contains(blocker));
		}

		/// <summary>A marker the result's caveats already say on this sheet - missing overall sizes or balloons.</summary>
		private bool SaidAsACaveat(DrawingReviewMarker marker) =>
			(Raises(marker, "HasOverallDimensions") && _result.Caveats.OverallSizesMissingOn(_refined.Sheet).Count > 0)
			|| (Raises(marker, "HasBalloons") && _result.Caveats.ItemsWithoutBalloonsOn(_refined.Sheet).Count > 0);

		/// <summary>
		/// The comparison ignores case and expects the "qa." prefix, so "QA.hasballoons" raises
		/// HasBalloons too.
		/// </summary>
		private static bool Raises(DrawingReviewMarker marker, string check) =>
			string.Equals(marker.Code, "qa." + check, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// What survived the tidy-up: the findings measured on the sheet, named - those
		/// off the drawing area first - and the rest counted.
		/// </summary>
		private Left Remaining()
		{
			int unlisted = BlockersTheTidyUpDidNotList();
			DrawingLayoutSnapshot? sheet = _refined.Sheet;
			// With no sheet nothing can be measured, so every remaining revision and unlisted
			// blocker goes into the count and nothing is named.
			if (sheet is null)
				return new Left(Array.Empty<LocalizedText>(), _refined.Remaining.Sum(Found) + unlisted, 0);

			var measured = _refined.Remaining
				.Select(revision => (Revision: revision, Issues: ReadabilityWorkList.MeasuredOn(revision, sheet)))
				.ToList();
			// Sorting by descending true puts the off-area findings first, so Take(Listed) in the
			// transcript and on the wire never cuts one off in favour of an on-area finding. The
			// sort is stable, so the rest keep revision order.
			List<LayoutIssue> issues = measured
				.SelectMany(each => each.Issues)
				.OrderByDescending(issue => LayoutIssueCodes.OffTheDrawingArea.Contains(issue.Code))
				.ToList();

			LocalizedText Worded(LayoutIssue issue) => DrawingEditWords.Finding(LayoutIssueWords.FindingOf(issue, sheet));

			// The unnamed count is each revision's markers left to say minus the issues measured
			// for it. Example: Found 4 with 3 measured adds 1, plus the blockers the tidy-up did
			// not list. The third value counts only distinct worded findings off the drawing area,
			// so Listed can grow to name them all.
			return new Left(
				Once(issues.Select(Worded)),
				measured.Sum(each => Found(each.Revision) - each.Issues.Count) + unlisted,
				Once(issues.Where(issue => LayoutIssueCodes.OffTheDrawingArea.Contains(issue.Code)).Select(Worded)).Count);
		}

		/// <summary>
		/// How many of a revision's markers are still to say: none when every one is
		/// already a caveat, otherwise the rest, and at least one.
		/// </summary>
		private int Found(DrawingRevision revision)
		{
			// The Count > 0 guard is needed because All is true on an empty list; without it, an
			// empty revision would count as already said.
			bool said = revision.Markers.Count > 0
				&& revision.Markers.All(SaidAsACaveat);
			// Math.Max keeps at least one for a revision with no markers at all, so an empty
			// revision still counts as a thing left. Only a revision whose markers are all caveats
			// counts as zero.
			return said ? 0 : Math.Max(revision.Markers.Count(marker => !SaidAsACaveat(marker)), 1);
		}

		// ---- the wire payload ----------------------------------------------

		private JObject Wire(
			string lead,
			IReadOnlyList<string> incomplete,
			IReadOnlyList<LocalizedText> refined,
			Left remaining,
			IReadOnlyList<LocalizedText> told)
		{
			var answer = new JObject
			{
				["fromStandard"] = Facts(_sources?.FromStandard),
				["chosen"] = Facts(_sources?.Chosen),
				["refined"] = Sentences(refined.Take(RefinedListed)),
				["refinedMore"] = Math.Max(0, refined.Count - RefinedListed),
				["remaining"] = Sentences(remaining.Named.Take(remaining.Listed)),
				["remainingMore"] = remaining.NotListed,
				["incomplete"] = new JArray(incomplete),
				["notAsPlanned"] = new JArray(NotAsPlanned),
				["notices"] = Sentences(told),
				["remarks"] = new JArray(_remarks),
				["checked"] = _checked,
				["imageJudged"] = _refined.SheetImageJudged,
			};
			// The file and folder are added only when present, so the wire has no key at all
			// rather than an empty string.
			string? file = FileOf(_result.DrawingPath);
			if (file is not null)
				answer["file"] = file;
			string? folder = FolderOf(_result.DrawingPath);
			if (folder is not null)
				answer["folder"] = folder;

			// Blank leads are left off the wire, but the transcript still gets a trimmed lead; a
			// blank block is removed later when joining.
			if (!string.IsNullOrWhiteSpace(lead))
				answer["lead"] = lead.Trim();
			if (_sources?.From is { } from)
			{
				var reference = new JObject
				{
					["standard"] = from.Standard,
					["chatScoped"] = from.ChatScoped,
				};
				if (from.Reference is not null)
					reference["reference"] = from.Reference;
				answer["from"] = reference;
			}

			if (_unchecked is not null)
				answer["unchecked"] = _unchecked;
			// A count of zero leaves the key out.
			if (_failedChecks > 0)
				answer["failedChecks"] = _failedChecks;
			return answer;
		}

		// ---- the running transcript (in order) -----------------------------

		private string Transcript(string lead, IReadOnlyList<string> incomplete,
			IReadOnlyList<LocalizedText> refined, Left remaining, IReadOnlyList<LocalizedText> told)
		{
			string?[] blocks =
			{
				FileLine(_result.DrawingPath, NotAsPlanned),
				lead?.Trim(),
				List("**Could not draw:**", incomplete),
				FromStandardLine(),
				List("**Chosen by VELLAFEN:**", ChosenLines()),
				RefinedBlock(refined, remaining.Count),
				StillNeedsLine(remaining),
				_unchecked is null ? null : GeneratedAnswerWords.Unchecked(_unchecked),
			};

			// Notices and remarks always come after the account blocks, and null or blank blocks
			// are dropped so no double paragraph breaks appear.
			return string.Join(Paragraph,
				blocks.Concat(NoticesAndRemarks(told))
					.Where(block => !string.IsNullOrWhiteSpace(block)));
		}

		/// <summary>The line of what was taken from the standard, after its heading.</summary>
		private string? FromStandardLine() =>
			_sources is { FromStandard.Count: > 0 } sources
				? GeneratedAnswerWords.FromHeading(sources.From) + " "
					+ GeneratedAnswerWords.Items(sources.FromStandard.Select(GeneratedAnswerWords.Taken)) + "."
				: null;

		private IReadOnlyList<string> ChosenLines()
		{
			if (_sources is not { Chosen.Count: > 0 } sources)
				return Array.Empty<string>();

			// Facts that describe the sheet are said together in one line.
			List<DrawnFact> sheet = sources.Chosen.Where(GeneratedAnswerWords.DescribesTheSheet).ToList();
			// The sheet-describing facts form one capitalized line ahead of the chosen facts,
			// whatever order Chosen gives.
			var lines = new List<string>();
			if (sheet.Count > 0)
				lines.Add(GeneratedAnswerWords.Capitalized(
					GeneratedAnswerWords.Items(sheet.Select(GeneratedAnswerWords.Taken))));

			lines.AddRange(sources.Chosen
				.Where(fact => !GeneratedAnswerWords.DescribesTheSheet(fact))
				.Select(GeneratedAnswerWords.Chosen));
			return lines;
		}

		private string? RefinedBlock(IReadOnlyList<LocalizedText> refined, int remaining)
		{
			// With no fixes, the unchanged line is shown only if the read sheet matched the plan;
			// it still says whether anything remains.
			if (refined.Count <= 0)
				return MaySayTheSheetNeededNothing
					? GeneratedAnswerWords.CheckedUnchanged(
						(remaining > 0), _refined.SheetImageJudged, _failedChecks)
					: null;

			// The refined list shows RefinedListed items and then "and N more". Example: 5 fixes
			// gives 3 rows and "and 2 more".
			return List("**Refined after checking:**", Listed(refined.Select(line => line.Transcript).ToList(), RefinedListed));
		}

		/// <summary>The same words said more than once are kept once.</summary>
		private static IReadOnlyList<LocalizedText> Once(IEnumerable<LocalizedText> said) =>
			said.GroupBy(line => line.Transcript, StringComparer.Ordinal)
				.Select(same => same.First())
				.ToList();

		/// <summary>
		/// What still needs a look: the named findings up to the listed number, and
		/// how many more wait; only a count when none is named.
		/// </summary>
		private static string? StillNeedsLine(Left remaining)
		{
			// A count of zero means no review line at all.
			if (remaining.Count == 0) return null;

			// When nothing is named, the line gives only the unnamed count; Count equals Unnamed
			// here.
			if (remaining.Named.Count == 0)
				return GeneratedAnswerWords.StillNeedsUnnamed(remaining.Unnamed);

			// The trailing period of each finding is trimmed so the "; " joins read as one
			// sentence.
			List<string> lines = remaining.Named.Take(remaining.Listed)
				.Select(line => line.Transcript.TrimEnd('.')).ToList();
			int more = remaining.NotListed;
			return "**To review:** "
				+ string.Join("; ", lines) + (more > 0 ? $"; and {more} more." : ".");
		}

		/// <summary>
		/// A shown count at or above the list length keeps every line and adds no "more" row.
		/// </summary>
		private static IReadOnlyList<string> Listed(IReadOnlyList<string> lines, int shown)
		{
			var listed = lines.Take(shown).ToList();
			if (lines.Count > shown)
				listed.Add($"and {lines.Count - shown} more");
			return listed;
		}

		/// <summary>One block of the transcript - the bold heading and its "- " rows.</summary>
		private static string? List(string heading, IReadOnlyList<string> items) =>
			items.Count == 0 ? null : string.Join("\n", items.Select(item => "- " + item).Prepend(heading));

		// ---- the book (facts, not the wording) -----------------------------

		/// <summary>Just the file name - the folder is given next to it.</summary>
		private static string? FileOf(string? path)
		{
			string? label = DrawingChatSummary.FileLabel(path);
			// An empty label becomes null, so the wire never has an empty file.
			return label is { Length: > 0 } ? label : null;
		}

		/// <summary>The directory the sheet was saved in - a file name with no directory has none to give.</summary>
		private static string? FolderOf(string? path)
		{
			if (string.IsNullOrWhiteSpace(path)) return null;
			try
			{
				// A root path or a bare file name gives null or empty, which becomes null. An
				// invalid path throwing ArgumentException also gives null.
				string? folder = System.IO.Path.GetDirectoryName(path.Trim());
				return folder is { Length: > 0 } ? folder : null;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		/// <summary>The opening of the account - the file, by name, then whether it found the work incomplete.</summary>
		private static string? FileLine(string? path, IReadOnlyList<string> notAsPlanned)
		{
			string? file = FileOf(path);
			// No file means no opening line, even when the plan was not met.
			if (file is null) return null;

			// The folder a student has to go and look in.
			string? folder = FolderOf(path);
			// An unmet plan replaces the saved line with the incomplete wording, which also gets
			// the folder.
			return notAsPlanned.Count > 0
				? GeneratedAnswerWords.Incomplete(file, folder, notAsPlanned)
				: folder is null ? "Saved **" + file + "**." : $"Saved **{file}** in `{folder}`.";
		}

		/// <summary>A book's data in code, so localizing the words never changes the wire.</summary>
		private static JArray Facts(IReadOnlyList<DrawnFact>? facts) =>
			new(from fact in facts ?? Array.Empty<DrawnFact>() select Fact(fact));

		private static JObject Fact(DrawnFact fact)
		{
			// A key is added only when the fact has a value for it, so the wire holds the fact's
			// data and no empty fields.
			var entry = new JObject { ["code"] = fact.Code };
			if (fact.Value is not null) entry["value"] = fact.Value;
			if (fact.Was is not null) entry["was"] = fact.Was;
			if (fact.Kinds.Count > 0) entry["kinds"] = new JArray(fact.Kinds);
			if (fact.Count is int count) entry["count"] = count;
			if (fact.Texts.Count > 0) entry["texts"] = new JArray(fact.Texts);
			return entry;
		}

		/// <summary>Sentences, split apart.</summary>
		private static JArray Sentences(IEnumerable<LocalizedText> said) =>
			new(from line in said select line.AsSentence());

		/// <summary>
		/// What survived the tidy-up unchanged - the named findings, how many more are
		/// only counted, and how many named ones lie off the drawing area.
		/// </summary>
		private sealed record Left(IReadOnlyList<LocalizedText> Named, int Unnamed, int OffTheDrawingArea)
		{
			/// <summary>
			/// This is the total still to review; StillNeedsLine says nothing when it is zero.
			/// </summary>
			public int Count => Named.Count + Unnamed;

			/// <summary>Three, or every named finding that lies off the sheet - those are the ones to walk to.</summary>
			public int Listed => Math.Max(RemainingListed, OffTheDrawingArea);

			/// <summary>
			/// Unnamed findings are never listed, so they always count as more. Example: 5 named, 3
			/// listed and 2 unnamed gives 2 + 2 = 4 more.
			/// </summary>
			public int NotListed => Math.Max(0, Named.Count - Listed) + Unnamed;
		}
	}
}
