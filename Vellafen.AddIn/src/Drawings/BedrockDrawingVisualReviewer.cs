using System.Text;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings.Critics;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The frontier model that reads the SAME sheet a person will read.
///
/// One call, and the decisions that shaped it:
/// <list type="bullet">
/// <item><description><b>Vision only.</b> The input is the exact PNG the user opens ("see what the user sees" is enforced by
/// construction - this class receives no SolidWorks object).</description></item>
/// <item><description><b>Every region is covered.</b> Set-of-mark: the sheet carries the labels V1, V2, ... at the views of
/// the brief's marks and T1 at the title block, and every revision the model reports must cite one of them.</description></item>
/// <item><description><b>Visual findings are candidates, not facts.</b> The model answers each candidate with
/// <c>seen</c>, and what it adds is reported as a revision with a <b>blocker</b>/<b>review</b> severity and an action
/// that names where and what to change.</description></item>
/// <item><description><b>Never fatal.</b> No picture, a picture that cannot be prepared, a transport failure, a timeout,
/// a truncated stop or a missing report degrade to <see cref="DrawingVisualReviewResult.Skipped"/>: the measurable
/// critics stand alone and the caller reports that this one could not run.</description></item>
/// </list>
/// <para><b>The tool is real code, not a string.</b> <see cref="Tools"/> builds the one tool
/// (<c>report_drawing_review</c>) this class offers.</para>
/// </summary>
public sealed class BedrockDrawingVisualReviewer : IDrawingVisualReviewer
{
    /// <summary>
    /// Both the tool spec and ArgumentsOf match on this name, so renaming it changes what is
    /// offered and what is read back together.
    /// </summary>
    public const string ToolName = "report_drawing_review";

    /// <summary>Named so a wrapper cannot drift from the model's view.</summary>
    public const string ReferenceSheetHeading = """
        === THE REFERENCE THIS SHEET FOLLOWS (the second image) ===
        """;

    /// <summary>The output ceiling this call is tuned for.</summary>
    private const int MaxTokens = 8192;

    /// <summary>
    /// Temperature zero keeps sampling variation out, so the same sheet and facts tend to get the
    /// same review.
    /// </summary>
    private const float Reproducible = 0f;

    public BedrockDrawingVisualReviewer(IModelTurnClient model, string modelId)
        : this(model, modelId, null)
    {
    }

    /// <summary>Test seam only: a small timeout turns "every review degrades when the model hangs" into a fast failure
    /// instead of a wait for the focus's whole budget. Never a user budget.</summary>
    internal BedrockDrawingVisualReviewer(IModelTurnClient model, string modelId, TimeSpan? timeout)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // A blank model id falls back to the catalogue default instead of failing.
        _modelId = string.IsNullOrWhiteSpace(modelId) ? ModelCatalog.DefaultModelId : modelId;
        // Null means each focus uses its own timeout from BudgetOf.
        _timeout = timeout;
    }

    /// <summary>
    /// Hop and timeout per focus. Release is the broad critic owning its existing known good cost
    /// (`ReviewNarration`). Readability is narrow enough for the cheap routed reasoning class but keeps its own hop and
    /// SLO: do not fold overlapping/leader-hang diagnosis back into ReviewNarration.
    /// </summary>
    private static readonly TimeSpan ReleaseReviewTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ReadabilityCheckTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Indexed directly in ReviewAsync, outside the try, so a focus missing from this table throws
    /// KeyNotFoundException to the caller instead of degrading.
    /// </summary>
    private static readonly IReadOnlyDictionary<DrawingReviewFocus, (ModelHop Hop, TimeSpan Timeout)> BudgetOf =
        new Dictionary<DrawingReviewFocus, (ModelHop, TimeSpan)>
        {
            [DrawingReviewFocus.Release] = (ModelHop.ReviewNarration, ReleaseReviewTimeout),
            [DrawingReviewFocus.Readability] = (ModelHop.ReadabilityCheck, ReadabilityCheckTimeout),
        };

    /// <summary>
    /// Shared by both revision schemas; the blocker/review meanings live in the two prompts and
    /// must match this list.
    /// </summary>
    private static readonly string[] Severities = ["blocker", "review"];

    public async Task<DrawingVisualReviewResult> ReviewAsync(
        DrawingVisualReviewRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // No picture at all is not a review the caller may repeat, so there is no message to send.
        if (request.SheetPng.Length == 0)
            return DrawingVisualReviewResult.Skipped("no sheet image");

        // Preparation has its own try so a bad image is skipped before any model call is made.
        ModelPart image;
        try
        {
            // The mark overlay, then the edge `BedrockAssembler` enforces - checked HERE, before any money is spent.
            image = BedrockImageGuard.PngForVision(
                SetOfMarkOverlay.Draw(request.SheetPng, request.Brief.SheetWidthM, request.Brief.SheetHeightM, request.Brief.Marks),
                "review sheet png");
        }
        catch (Exception error)
        {
            Logger.Warn($"[DrawReview] the sheet image could not be prepared: {error.GetType().Name}: {error.Message}");
            return DrawingVisualReviewResult.Skipped("the sheet image could not be prepared");
        }

        // The read-only reference sheet is part of the page the user compares, but it must fit the same
        // vision edge as the sheet. Validate it BEFORE the model turn too.
        var reference = BedrockImageGuard.PngWithinVisionEdge(request.ReferenceSheetPng, "review reference sheet png");

        // coverage: allowed failure - a review that cannot run is reported by the CALLER from this state. The reviewer
        // degrades; whether that is worth telling a person is the caller's decision.
        // coverage: boundary(frontier-critic-hop) - one frontier critic call per requested focus with its own
        // hop/timeout.
        var (hop, timeout) = BudgetOf[request.Brief.Focus];
        // The test timeout, when set, replaces the per-focus budget entirely.
        var effectiveTimeout = _timeout ?? timeout;
        // Linked so both the caller's token and the timeout cancel the call; the catch filters
        // below tell them apart by checking the caller's token.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The timer starts before the hop scope is entered, so the budget covers the whole
            // turn.
            timeoutCts.CancelAfter(effectiveTimeout);
            // Usage during the call is attributed to this focus's hop until the scope is disposed.
            using var _ = UsageRequestContext.EnterModelHop(hop);
            var response = await _model.CompleteTurnAsync(BuildRequest(request, image, reference), timeoutCts.Token).ConfigureAwait(false);

            // A truncated stop can carry a partial tool call, so it is skipped rather than parsed.
            if (DrawingRoutingFailure.IsTruncated(response?.StopReason))
                return DrawingVisualReviewResult.Skipped($"the review model stopped early ({response?.StopReason})");

            var arguments = ArgumentsOf(response);
            if (arguments is null)
                return DrawingVisualReviewResult.Skipped("the review model returned no report");

            // ReferenceSent tells the caller whether the second image actually went with the turn.
            return new DrawingVisualReviewResult(request.Brief.Read(arguments), ImageSent: true, SkipReason: null)
            {
                ReferenceSent = reference is not null,
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token is rethrown; a timeout reaches the next
            // catch.
            throw; // the user cancelled; that is not a degradation
        }
        catch (OperationCanceledException)
        {
            // Timeout uses the effective value, so a test timeout is what gets logged.
            Logger.Warn(
                $"[DrawReview] the visual review timed out after {effectiveTimeout.TotalSeconds:0}s; measured findings only.");
            return DrawingVisualReviewResult.Skipped("the review model timed out");
        }
        catch (Exception error)
        {
            // Network loss, throttling, a malformed reply: all degrade the SAME way, to the measurable critics.
            Logger.Warn($"[DrawReview] the visual review failed ({error.GetType().Name}: {error.Message}); measured findings only.");
            return DrawingVisualReviewResult.Skipped("the review model was unavailable");
        }
    }

    // ---------------------------------------------------------------------------------------------------------

    private ModelTurnRequest BuildRequest(DrawingVisualReviewRequest request, ModelPart sheet, ModelPart? reference)
    {
        // The brief text rides WITH the pictures, not in a separate {@code ModelMessage}: a review turn's user message
        // is {text, sheet(, reference)} - text first, never images first.
        var prose = new StringBuilder();
        // The heading tells the model which language to write actions in, which is why the request
        // comes first.
        prose.AppendLine("=== THE USER'S REQUEST (write every action in its language) ===");
        // A null request becomes empty text, and the field is capped at 512 characters.
        prose.AppendLine(PromptSanitizer.SanitizeField(request.UserRequest ?? "", 512));
        prose.AppendLine();
        prose.Append(request.Brief.Describe());
        prose.AppendLine();
        prose.AppendLine("=== DATA READ FROM SOLIDWORKS ===");
        // The SolidWorks facts are capped at 8000 characters so the prompt size stays bounded.
        prose.AppendLine(PromptSanitizer.SanitizeRetrievedContext(request.FactsJson, 8000));
        if (reference is not null)
        {
            // The reference heading and meaning are added only when the image is attached, so the
            // text never describes an image that was not sent.
            prose.AppendLine();
            prose.AppendLine(ReferenceSheetHeading);
            prose.AppendLine(ReferenceSheetMeaning);
        }

        // Order is text, sheet, reference; ReferenceSheetMeaning calls the reference "the second
        // image", so it must stay after the sheet.
        List<ModelPart> parts = [new() { Text = prose.ToString() }, sheet];
        if (reference is not null) parts.Add(reference);
        // Readability switches prompt and revision schema together; Release is every other focus.
        var refining = request.Brief.Focus == DrawingReviewFocus.Readability;

        return new ModelTurnRequest
        {
            ModelId = _modelId,
            System = [new ModelPart { Text = refining ? ReadabilityPrompt : ReleasePrompt }],
            Messages = [new ModelMessage { Role = ModelRole.User, Parts = parts }],
            Tools = Tools(refining ? ReadabilityRevision() : ReleaseRevision()),
            Inference = new ModelInference { MaxTokens = MaxTokens, Temperature = Reproducible },
        };
    }

    // Prompt claims like "MUST flag problems" are instructions, not controls. A property the model must report is
    // expressed here; one the CODE must guarantee is enforced in code.
    private const string SharedPrompt = """
        You are a senior drafting checker doing the final check of ONE drawing sheet before it is released to the shop.
        This is READ-ONLY: you never change the drawing and never claim anything was fixed.

        You get the sheet image with its views boxed and labelled V1, V2, ... and its title block boxed T1; the data read from SolidWorks;
        FOUND - problems already established, which you must not repeat; CANDIDATES - possible problems a
        geometric check flagged, which are often false alarms; and, when the sheet follows a customer reference drawing,
        AS ITS REFERENCE DRAWS IT - what this sheet does exactly as that reference does. The reference is correct by
        definition: never report anything listed there, nor the same thing at the same place.

        1. Answer every candidate. seen = true only when the image clearly shows the problem as described, at that
           place, badly enough that a checker would send the drawing back. Text that still reads cleanly, a note or
           leader that deliberately sits on its feature (a bend note on its bend line, a callout on its hole), and one
           text height used consistently across the sheet are seen = false.

        """;

    /// <summary>
    /// Appended to the user text only when a reference image is sent.
    /// </summary>
    private const string ReferenceSheetMeaning = """
        The second image is the reference drawing this sheet follows, often of another model, without marks. Compare only
        where the views sit and how large they are drawn: a view drawn far smaller than the reference draws its views, crowding
        another view, or sitting off the paper, on the title block or on a table is a revision on that view's mark. Never
        report content the reference shows.
        """;

    /// <summary>
    /// Release is SharedPrompt plus step 2, but ReadabilityPrompt repeats that shared text inline,
    /// so edits to SharedPrompt do not reach it.
    /// </summary>
    private const string ReleasePrompt = SharedPrompt + """
        2. Then add ONLY definite errors that must be fixed before release and that FOUND and CANDIDATES do not
           cover: a feature the part needs for fit or function with no size or location anywhere on the sheet, a
           fit with no tolerance, an internal feature no view shows, a wrong or contradictory title-block entry, a
           note that contradicts the geometry, a balloon or BOM row that identifies nothing.
           Judge the drawing by its own conventions. A part cut from CAD data (sheet metal flat patterns, laser,
           waterjet or plasma profiles), or a sheet that says to refer to the 3D model or a DXF, is defined by that
           data: never ask to dimension its full profile, blank or cutouts. A general tolerance block covers every
           untoleranced size. Do not ask to verify, confirm or consider anything, and report no style preferences.
           A released professional drawing usually needs nothing, so an empty list is the expected answer.
           Each revision: category; severity (blocker = the part cannot be made or inspected correctly from this
           sheet, review = wrong or unclear but workable); action = one imperative sentence of at most 14 words
           saying what to change, written in the language of the user's request; mark = the V label of the view it
           is in, or T1 for the title block; evidence = exactly what you see. A problem you cannot point at with a
           mark is not reported.

        Call report_drawing_review exactly once. Plain professional language, no emojis, no scores.
        """;

    /// <summary><b>Readability</b> revisions name their repair by one of the <see cref="DrawingReadability"/> action keys.</summary>
    private const string ReadabilityPrompt = """
        You are a senior drafting checker doing the final check of ONE drawing sheet before it is released to the shop.
        This is READ-ONLY: you never change the drawing and never claim anything was fixed.

        You get the sheet image with its views boxed and labelled V1, V2, ... and its title block boxed T1; the data read from SolidWorks;
        FOUND - problems already established, which you must not repeat; CANDIDATES - possible problems a
        geometric check flagged, which are often false alarms; and, when the sheet follows a customer reference drawing,
        AS ITS REFERENCE DRAWS IT - what this sheet does exactly as that reference does. The reference is correct by
        definition: never report anything listed there, nor the same thing at the same place.

        1. Answer every candidate. seen = true only when the image clearly shows the problem as described, at that
           place, badly enough that a checker would send the drawing back. Text that still reads cleanly, a note or
           leader that deliberately sits on its feature (a bend note on its bend line, a callout on its hole), and one
           text height used consistently across the sheet are seen = false.
        2. Then add ONLY readability problems that FOUND and CANDIDATES do not cover: text printing over other text, over
           the part outline, a view, a table or the title block; a label, callout or note that hangs far from or detached
           from the feature it names, or whose leader crosses a view; views drawn too small to read; the same annotation
           printed twice. Missing content, tolerances, title-block values and drafting-style preferences are NOT yours to
           report here. A released professional sheet is usually readable, so an empty list is the expected answer.
           Each revision: action = the one key from the list that names the repair; severity (blocker = a reader cannot
           read it, review = hard to read but legible); mark = the V label of the view it is in, or T1 for the title
           block; evidence = exactly what you see, in at most one sentence. A problem you cannot point at with a mark is
           not reported.

        Call report_drawing_review exactly once. Plain professional language, no emojis, no scores.
        """;

    /// <summary>The revision element of <see cref="Tools"/> - the RELEASE decision: category, severity, action, mark and evidence.</summary>
    private static JsonNode ReleaseRevision() => ModelJson.From(new
    {
        type = "object",
        properties = new
        {
            category = new { type = "string", @enum = DrawingRevisionCategories.Order.ToArray() },
            severity = new { type = "string", @enum = Severities },
            action = new { type = "string" },
            mark = new { type = "string" },
            evidence = new { type = "string" },
        },
        required = new[] { "category", "severity", "action", "mark", "evidence" },
    });

    /// <summary>The revision element of <see cref="Tools"/> - one of the <see cref="DrawingReadability"/> actions, with severity, mark and evidence.</summary>
    private static JsonNode ReadabilityRevision() => ModelJson.From(new
    {
        type = "object",
        properties = new
        {
            action = new { type = "string", @enum = DrawingReadability.Actions.Order(StringComparer.Ordinal).ToArray() },
            severity = new { type = "string", @enum = Severities },
            mark = new { type = "string" },
            evidence = new { type = "string" },
        },
        required = new[] { "action", "severity", "mark", "evidence" },
    });

    /// <summary>
    /// The one tool this class offers, built as code rather than a quote-escaped string literal.
    /// </summary>
    private static ModelTools Tools(JsonNode revision) => new()
    {
        Specs =
        [
            new ModelToolSpec
            {
                // The revisions array is capped at six items in the schema below.
                Name = ToolName,
                Description = "Return the read-only release check of this sheet. Call exactly once.",
                Schema = ModelJson.ObjectFrom(new
                {
                    type = "object",
                    properties = new
                    {
                        candidates = new
                        {
                            type = "array",
                            items = new { type = "object", properties = new { id = new { type = "string" }, seen = new { type = "boolean" } }, required = new[] { "id", "seen" } },
                        },
                        revisions = new { type = "array", maxItems = 6, items = revision },
                    },
                    required = new[] { "candidates", "revisions" },
                }),
            },
        ],

        // The tool choice is what makes the model end the turn having called the tool at all.
        Choice = ModelToolChoice.Of(ToolName),
    };

    /// <summary>
    /// Returns the arguments of the first tool call with this name, compared case-insensitively,
    /// that has input; any other parts are ignored.
    /// </summary>
    private static string? ArgumentsOf(ModelTurnResponse? response)
    {
        // Parts without a tool call project to null and are filtered out by the predicate.
        var part = response?.Message?.Parts?.Select(p => p.ToolCall).FirstOrDefault(
            call => call is not null && call.Input != null && string.Equals(call.Name, ToolName, StringComparison.OrdinalIgnoreCase));

        // Null here makes ReviewAsync skip with "returned no report".
        return part?.ArgumentsJson;
    }

    private readonly IModelTurnClient _model;
    private readonly string _modelId;
    private readonly TimeSpan? _timeout;
}
