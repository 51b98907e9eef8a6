using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Review;
using Vellafen.Drawings.Reference;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// Runs one drawing review: reads the sheet and the chosen precedent, groups the measured
/// facts, asks the reviewer, and filters the answer through the leash. The logic lives in
/// <see cref="Vellafen.Drawings.Qa.Review"/>; this class assembles the inputs.
/// </summary>
internal sealed class ReleaseReview
{
	/// <summary>
	/// The answer a review reports when the reviewer gave no readable report.
	/// </summary>
	private static readonly LeashResult NothingSaid = new(
		Array.Empty<ShownItem>(),
		Array.Empty<DroppedItem>());

	private readonly IReleaseReviewer _reviewer;
	private readonly SheetRender _render;
	private readonly ReviewLeashOptions _options;

	/// <summary>
	/// A missing reviewer is allowed; the review then reports that no review model answered.
	/// </summary>
	public ReleaseReview(IReleaseReviewer reviewer, SheetRender render, ReviewLeashOptions? options = null)
	{
		_reviewer = reviewer;
		_render = render ?? throw new ArgumentNullException(nameof(render));
		_options = options ?? ReviewLeashOptions.Default;
	}

	/// <param name="onStep">Each phase's own words, for the user to watch rather than wait blind.</param>
	public async Task<ReleaseReviewResult> RunAsync(
		ReleaseReviewInput input,
		Action<LocalizedText>? onStep,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(input);

		var chosen = input.Reference;
		// The scope is worked out before any early return, so even a review that lists nothing
		// still reports it.
		var scope = ReviewLeash.ScopeOf(input.MadeByVellafen, chosen.Relation, _options);

		// A reference or a document that could not be read is not something to review.
		if (chosen.Relation == ReferenceRelation.NotRead)
			return NothingListed(input, Array.Empty<string>(), scope);

		// A missing sheet model gives a list of gaps, where an unread reference gives none.
		var drawingModel = input.Document;
		if (drawingModel is null)
			return NothingListed(input, UnreadGaps(input), scope);

		var drawing = ReviewPack.OfDrawing(drawingModel, input.Model);
		var referenceModel = chosen.Document;
		var referencePack = referenceModel is null ? null : ReviewPack.OfReference(referenceModel);
		// Only a company standard or a drawing the user showed brings rules; every other relation
		// sends null to the reviewer and Unavailable to the leash.
		var rules = JudgedByTheStandard(chosen) ? RulesOf(chosen, input.Model) : null;

		// The measured findings are taken before the reviewer is called, so they stand whatever
		// the reviewer says or fails to say.
		var measured = MeasuredFindings.Of(drawing, input.LayoutIssues, input.MadeByVellafen, chosen.Precedent);
		var leashInput = new LeashInput(drawing, referencePack, chosen.Relation, rules ?? ReviewRules.Unavailable,
			measured, input.MadeByVellafen)
		{ Options = _options };

		// The sheet images are kept apart from the reference image so the gaps can tell whether
		// the sheet itself was pictured.
		var drawingImages = await DrawingImagesAsync(drawing, ct).ConfigureAwait(false);
		var images = drawingImages.Concat(ReferenceImage(chosen, referencePack)).ToList();
		onStep?.Invoke(DrawingSteps.ReviewingSheetImage);

		// With no reviewer, this failed answer takes the same path as a reviewer that gave no
		// readable report.
		var said = _reviewer is null
			? ReviewerAnswer.Failed("no review model")
			: await _reviewer.ReviewAsync(
				new ReleaseReviewCall(
					input.UserRequest,
					new ReviewRelation(chosen.Relation, chosen.Precedent.Reference, chosen.StandardName,
						chosen.PartType, chosen.AttachedToTheChat),
					drawing,
					measured,
					referencePack,
					rules,
					images),
				ct).ConfigureAwait(false);

		// An unreadable report goes through no leash rules, so nothing is shown or dropped.
		var leash = said.Report is null ? NothingSaid : ReviewLeash.Run(said.Report.Items, leashInput);
		// The gaps are counted from the sheet images only, not from the reference picture.
		var gaps = ReviewVerdict.Gaps(drawing, new ReviewRun(drawingImages.Count > 0, said.Report is not null,
			chosen.Read));
		var answer = ReviewVerdict.Answer(leash, measured, drawing, gaps, chosen.Basis, scope);

		return new ReleaseReviewResult(
			answer,
			chosen.Precedent,
			ReleaseReviewTrace.Of(answer, input, drawing, referencePack, rules, measured, leash, images, said));
	}

	private static bool JudgedByTheStandard(ChosenReference chosen) =>
		chosen.Relation is ReferenceRelation.CompanyStandard or ReferenceRelation.UserShownDrawing;

	private static ReviewRules RulesOf(ChosenReference chosen, ModelContextSummary? model)
	{
		// A standard that did not survive with its rules gets no rules to cite.
		if (chosen.RulesFrom is not { } rules)
			return ReviewRules.Unavailable;

		// The reference's own part type wins; the model's guess is used only when the reference
		// gives none.
		var partType = chosen.PartType ?? model?.PartTypeGuess;
		return ReviewRules.Of(ConventionSupport.Of(rules, partType));
	}

	/// <summary>
	/// Why there is no review to run, named as codes.
	/// </summary>
	private static IReadOnlyList<string> UnreadGaps(ReleaseReviewInput input)
	{
		var gaps = new List<string> { "sheetUnread" };
		if (input.Model is null)
			gaps.Add("partNotLoaded");
		if (!input.Reference.Read)
			gaps.Add("referenceUnread");
		return gaps;
	}

	private static ReleaseReviewResult NothingListed(ReleaseReviewInput input, IReadOnlyList<string> gaps, string scope)
	{
		var chosen = input.Reference;
		var answer = ReviewVerdict.NothingListed(gaps, chosen.Basis, scope);
		return new ReleaseReviewResult(answer, chosen.Precedent, ReleaseReviewTrace.NothingListed(answer, input));
	}

	/// <summary>
	/// The sheet as one picture, rendered each time. When it cannot be made, the review reads the
	/// sheet's data only.
	/// </summary>
	private async Task<IReadOnlyList<ReviewImage>> DrawingImagesAsync(ReviewPack drawing, CancellationToken ct)
	{
		// A sheet with no resolution to render at gets no picture, and the renderer is never
		// called.
		var pixelsPerMillimetre = ReviewImages.DpiFor(drawing.Sheet);
		if (pixelsPerMillimetre is not { } dpi)
			return Array.Empty<ReviewImage>();

		try
		{
			var png = await _render(dpi, ct).ConfigureAwait(false);
			// An empty or null render counts the same as no picture.
			return png is { Length: > 0 }
				? ReviewImages.OfDrawing(png, drawing)
				: Array.Empty<ReviewImage>();
		}
		catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
		{
			Logger.Warn("[DrawReview] the sheet picture could not be made, so the review reads its data only: " +
			            $"{ex.GetType().Name}: {ex.Message}");
			return Array.Empty<ReviewImage>();
		}
	}

	/// <summary>
	/// The precedent's own picture, sent for a drawing the user showed or a brand series drawing.
	/// </summary>
	private static IEnumerable<ReviewImage> ReferenceImage(ChosenReference chosen, ReviewPack? referencePack)
	{
		// A picture needs its reference pack too, since the label is built from that pack's sheet.
		if (chosen.Render is not { Length: > 0 } png || referencePack is null)
			yield break;
		if (chosen.Relation is not (ReferenceRelation.UserShownDrawing or ReferenceRelation.BrandSeriesDrawing))
			yield break;

		var view = referencePack.All<PackView>().FirstOrDefault();
		// The first view gives the label its name and the sheet its scale; with no view or no name the label keeps
		// only the sheet number.
		var label = view?.Label is { Length: > 0 } name
			? $"Reference drawing {Sheets.Number(referencePack.Sheet)} ({referencePack.Sheet.Scale}, {name})"
			: $"Reference drawing {Sheets.Number(referencePack.Sheet)}";
		yield return new ReviewImage(label, png);
	}
}
