using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Vellafen.Shared;
using static Vellafen.AddIn.Core.DynamicContext.AgentPromptLibrary;
namespace Vellafen.AddIn.Core.Drawings;
/// <summary>
/// Classifies one drawing-mode chat turn into a structured routing decision
/// via a forced-tool-use Bedrock call, or via a streamed turn that may answer
/// in plain text instead.
///
/// The model sees the type of an attached document (with the exported PNG as
/// an input_image) and the drawing standard summary.
///
/// Diagnostic logging: <see cref="Routed"/> one-liner per routed turn.
/// </summary>
public sealed class DrawingIntentRouter
{
    /// <summary>
    /// Client for both the blocking and the streamed routing turn; every call in this class goes
    /// through it.
    /// </summary>
    private readonly IModelTurnClient _bedrock;
    private readonly string _modelId;
    private readonly PromptCachingStrategy _cachingStrategy;

    /// <summary>
    /// The wire name of the routing tool, one contract with
    /// <see cref="DrawingRouteToolSchema"/> and the streaming path's tool-call
    /// matching.
    /// </summary>
    internal const string RouteToolName = "route_drawing_turn";
    /// <summary>
    /// Pins the sampling temperature for a deterministic schema-routing call.
    /// </summary>
    private const float ReproducibleRouting = 0f;

    /// <summary>
    /// A null client throws at once. A blank model id falls back to the catalog default, so the
    /// caching strategy is always built for a concrete model.
    /// </summary>
    public DrawingIntentRouter(IModelTurnClient bedrock, string modelId)
    {
        _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
        _modelId = string.IsNullOrWhiteSpace(modelId)
            ? ModelCatalog.DefaultModelId
            : modelId;
        // Built from the resolved id rather than the argument, so a blank id still gets the
        // default model's caching behaviour.
        _cachingStrategy = new PromptCachingStrategy(_modelId);
    }

    /// <summary>
    /// Blocking route: one forced call of the routing tool. It never returns null. A turn with no
    /// parseable routing call throws DrawingRoutingException, and the message is built from the
    /// stop reason.
    /// </summary>
    public async Task<DrawingIntentDecision> RouteAsync(
        string userText,
        DrawingChatState state,
        string? transcript = null,
        byte[]? modelPng = null,
        CancellationToken ct = default)
    {
        // A null state or text is treated as an empty session and an empty message. The prompt
        // then shows "(empty)" instead of failing.
        state ??= new DrawingChatState();
        userText ??= "";

        // Usage tagging bucket: the blocking intent-routing hop.
        using var _usageHop = Usage.UsageRequestContext.EnterModelHop(ModelHop.IntentRouting);
        // The request is rebuilt on every call. The streaming path's fallback calls this method
        // again with the same inputs and so pays for a second full turn.
        var request = BuildRequest(userText, state, transcript, modelPng);
        var response = await _bedrock.CompleteTurnAsync(request, ct).ConfigureAwait(false);
        var stopReason = response?.StopReason;

        // Only a routing-tool call whose arguments parse to a known intent counts. A reply in
        // plain text on this path is not a decision and ends in the exception below.
        if (TryParseToolUse(response) is DrawingIntentDecision tuple)
        {
            Logger.Info($"[DrawIntent] routed {Routed(tuple)} stop={stopReason}");
            return tuple!;
        }

        // Reached when the response is null, holds no routing call, or every routing call failed
        // to parse. The stop reason lets the failure be described, for example as a truncation.
        throw new DrawingRoutingException(DrawingRoutingFailure.Describe(stopReason));
    }

    /// <summary>
    /// The STREAMING counterpart of <see cref="RouteAsync"/>. One streamed Bedrock turn carries
    /// both the routing and, for a conversational turn, its reply: the model either calls the
    /// routing tool or answers in text, and text deltas are surfaced to <paramref name="onText"/>
    /// as they arrive instead of after the whole turn completes.
    ///
    /// Conversational decisions carry their reply, and <see cref="DrawingIntentDecision.ReplyStreamed"/>
    /// records whether the host already rendered it. A TOOL CALL that fails to parse, a truncated stream,
    /// or a turn with neither a tool call nor text retries the turn as a forced tool call.
    /// </summary>
    public async Task<DrawingIntentDecision> RouteStreamingAsync(
        string userText,
        DrawingChatState state,
        string? transcript = null,
        byte[]? modelPng = null,
        Action<string>? onText = null,
        CancellationToken ct = default)
    {
        // Same null normalisation as RouteAsync. The forced fallbacks below pass these normalised
        // values on.
        state ??= new DrawingChatState();
        userText ??= "";

        using var _usageHop = Usage.UsageRequestContext.EnterModelHop(ModelHop.IntentRouting);
        var request = BuildStreamRequest(userText, state, transcript, modelPng);

        // Tool blocks are keyed by the stream's block index, because argument deltas name the
        // index and not the tool. A start event with an empty name is never recorded, so its
        // deltas are dropped.
        var toolBlocks = new Dictionary<int, (string Name, System.Text.StringBuilder Json)>();
        var text = new System.Text.StringBuilder();
        string? stopReason = null;

        // Text deltas reach onText as they arrive. Text shown this way stays on screen even when
        // the turn later falls back to a forced call.
        await foreach (var ev in _bedrock.StreamTurnAsync(request, ct).ConfigureAwait(false))
        {
            switch (ev)
            {
                case ModelToolCallStart start:
                    if (start.ToolName is { Length: > 0 })
                        toolBlocks[start.Index] = (start.ToolName!, new System.Text.StringBuilder());
                    break;

                case ModelTextDelta delta:
                    text.Append(delta.Text);
                    onText?.Invoke(delta.Text);
                    break;

                case ModelToolCallDelta tool:
                    // A delta for an index with no recorded start is ignored, not buffered.
                    if (toolBlocks.TryGetValue(tool.Index, out var block))
                        block.Json.Append(tool.ArgumentsJson);
                    break;

                case ModelTurnFinished finished:
                    // The last finish event wins. A stream that ends without one leaves stopReason
                    // null, which does not count as truncated.
                    stopReason = finished.StopReason;
                    break;
            }
        }

        // Only the first block with the routing tool's name is looked at. A failed parse falls
        // back at once, without checking any later routing block or the streamed text.
        foreach (var tool in toolBlocks.Values)
        {
            if (!string.Equals(tool.Name, RouteToolName, StringComparison.OrdinalIgnoreCase))
                continue;

            // ReplyStreamed follows whether a text callback was given. It does not depend on
            // whether any text was actually emitted.
            if (TryParseRoutingJson(tool.Json.ToString(), onText is not null) is DrawingIntentDecision parsed)
            {
                Logger.Info($"[DrawIntent] stream routed {Routed(parsed)} stop={stopReason}");
                return parsed;
            }

            Logger.Warn("[DrawIntent] the streamed routing call did not parse — retrying with a forced tool call.");
            // The fallback is a full blocking turn, so a bad tool call can cost two model calls. A
            // failure there throws instead of returning.
            return await RouteAsync(userText, state, transcript, modelPng, ct).ConfigureAwait(false);
        }

        // Checked before the text, so a truncated stream with partial text is retried rather than
        // shown as an answer cut off midway.
        if (DrawingRoutingFailure.IsTruncated(stopReason))
        {
            Logger.Warn($"[DrawIntent] stream stopped on '{stopReason}' before any routing call — retrying forced.");
            return await RouteAsync(userText, state, transcript, modelPng, ct).ConfigureAwait(false);
        }

        // Plain text with no routing call is a conversational answer. It is always treated as
        // Question, with a fixed confidence of 0.9, even when it was a greeting.
        var reply = text.ToString().Trim();
        if (reply.Length > 0)
        {
            return new DrawingIntentDecision
            {
                Intent = DrawingChatIntent.Question,
                Confidence = 0.9,
                AssistantReply = reply,
                FromModel = true,
                ReplyStreamed = onText is not null,
            };
        }

        // Only whitespace or nothing came back. The forced call is the last attempt and throws if
        // it also yields no decision.
        Logger.Warn($"[DrawIntent] stream produced neither a routing call nor text (stop={stopReason}) — retrying forced.");
        return await RouteAsync(userText, state, transcript, modelPng, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Log one-liner. The request is serialised without nulls, so only the fields the model
    /// actually set appear.
    /// </summary>
    internal static string Routed(DrawingIntentDecision decision) =>
        $"intent={decision.Intent} conf={decision.Confidence:0.##} " +
        $"request={JsonSerializer.Serialize(decision.Request, LoggedRequest)}";

    /// <summary>
    /// The SHARED routing-arguments parser — the exact <c>route_drawing_turn</c> schema the tool
    /// carries, deserialised into the same <see cref="RoutedTurn"/> shape the blocking and
    /// streaming paths both map from. Property names are matched case-insensitively. Null when the
    /// JSON is unusable or names no recognised intent.
    /// </summary>
    internal static DrawingIntentDecision? TryParseRoutingJson(string json, bool streamed)
    {
        // Empty or whitespace arguments give null, and so does any deserialisation error. Callers
        // then fall back or throw instead of seeing an exception.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Property names match without regard to case, so "Intent" and "intent" both bind.
            var routed = JsonSerializer.Deserialize<RoutedTurn>(json, JsonOpts);
            var intent = ParseIntent(routed?.Intent);
            // An unknown or missing intent token makes the whole payload unusable, even when its
            // other fields are well formed.
            if (routed is null || intent is null) return null;

            // Absent fields take neutral values here. Confidence defaults to 0.5, blank strings
            // become null, and a missing request becomes DrawingRequest.None. Downstream code
            // therefore sees no null request.
            return new DrawingIntentDecision
            {
                Intent = intent.Value,
                Confidence = routed.Confidence ?? 0.5,
                AssistantReply = Trimmed(routed.AssistantReply),
                ClarificationQuestion = Trimmed(routed.ClarificationQuestion),
                NeedsPartPick = routed.NeedsPartPick ?? false,
                Request = routed.Request ?? DrawingRequest.None,
                FolderBatch = FolderBatchOf(routed.FolderBatch),
                AssemblyScope = AssemblyScopeOf(routed.Request?.Assembly),
                DocumentAction = DrawingDocumentLifecycle.Parse(routed.DocumentAction),
                FromModel = true,
                ReplyStreamed = streamed,
                ChatInstruction = ChatInstructionOf(routed.ChatInstruction),
            };
        }
        catch (Exception ex)
        {
            // Only the exception type and message are logged. The raw arguments are not.
            Logger.Warn($"[DrawIntent] routing JSON parse failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Wire tokens accepted from the model. They are looked up after trimming and lower-casing, so
    /// keys must stay lower case. A token not listed here is rejected in ParseIntent.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, DrawingChatIntent> IntentTokens =
        new Dictionary<string, DrawingChatIntent>
        {
            ["greeting"] = DrawingChatIntent.Greeting,
            ["question"] = DrawingChatIntent.Question,
            ["standard_details"] = DrawingChatIntent.StandardDetails,
            ["generate"] = DrawingChatIntent.Generate,
            ["generate_batch"] = DrawingChatIntent.GenerateBatch,
            ["folder_batch"] = DrawingChatIntent.FolderBatch,
            ["plan_only"] = DrawingChatIntent.PlanOnly,
            ["modify"] = DrawingChatIntent.Modify,
            ["review"] = DrawingChatIntent.Review,
            ["learn"] = DrawingChatIntent.Learn,
            ["reconstruct"] = DrawingChatIntent.Reconstruct,
            ["document"] = DrawingChatIntent.Document,
            ["model_edit"] = DrawingChatIntent.ModelEdit,
            ["clarify"] = DrawingChatIntent.Clarify,
        };

    /// <summary>
    /// Public cue that goes with an assembly scope excluding purchased hardware. It is set only
    /// when that flag is true.
    /// </summary>
    public const string RequestedCue = "the request excluded purchased hardware";

    /// <summary>
    /// The full intent contract, with the assembly-scope and component rules, shared word for word by the
    /// blocking and streaming prompts.
    /// </summary>
    private const string IntentCatalog =
        """
        - greeting: small talk, thanks, hello.
        - question: a question about Drawings mode, the session, or drawings in general.
        - standard_details: the user asks what was learned / what's in their company standard
          ("what did you learn?", "show my standard"). No assistantReply needed — the host sends the
          stored summary.
        - generate: produce ONE drawing for the open or attached part or assembly. When the session context names
          the open model's own drawing, drawing, redrawing or recreating that drawing is generate: the host
          recreates it unless the user's words ask for a new drawing or for different content.
        - generate_batch: produce the assembly drawing AND drawings for its parts, or drawings of some of its
          components. Fill assembly.partScope, and assembly.scopeSaid with the user's own words that asked for the
          parts. Recreating the attached drawings of an assembly and its parts is generate_batch too, with partScope
          referenced.
        - folder_batch: produce drawings for models the user identified by PATH — a folder, or two or more
          named .SLDPRT/.SLDASM files. Put the folder in folderBatch.folderPath and the files in
          folderBatch.files, exactly as the user wrote them. Never invent a path.
        - plan_only: the user wants to SEE the plan before anything is generated.
        - modify: change an existing drawing — add/remove/move/rescale/rotate views, sections and sheets, edit notes,
          dimensions, tolerances, symbols, tables (BOM, balloons), the title block, or export it as PDF/DXF/DWG. A
          follow-up that refers to an earlier edit ("undo that", "move it further", "make it bigger") is modify too.
        - review: a READ-ONLY critique of an existing drawing. An explicit change request always wins: "review
          it and fix the overlapping dimensions" is modify.
        - learn: learn or update the company standard from reference drawings.
        - reconstruct: build the 3D MODEL that an existing drawing describes. Use when the user wants a part
          or assembly made FROM a drawing — "model this drawing", "build this from the print", "recreate the
          part on this sheet". The drawing itself is left untouched. A SCANNED or IMPORTED print counts:
          if the message carries a picture of a drawing, reconstruct works from the picture with no SolidWorks
          drawing open.
        - document: save, close, or save and close the open drawing ("save this drawing", "close it", "save it
          and close it"). Nothing on the sheet changes, so this is never modify. Put save, close or save_and_close in
          documentAction.
        - model_edit: change the 3D part or assembly itself — a feature, dimension, material or a new part —
          rather than its drawing.
        - clarify: the message plausibly wants something done but is genuinely too vague to act on. Put ONE
          short question in clarificationQuestion. Prefer generating with sensible defaults over asking.

        ASSEMBLY SCOPE. When the active document is an ASSEMBLY and the user asks for "a drawing" or "the
        drawings" without saying whether the parts are included, use clarify with exactly:
        "Should I draw just the assembly, the assembly plus every part, or only specific parts?"
        The plural "drawings" alone does not choose the parts. If they want only SOME parts but have not named or
        described them, use clarify and set needsPartPick true — the host then lists the live part names for them
        to choose. If the transcript already answers scope, route generate or generate_batch directly instead of
        asking again. Never ask the user to attach .SLDPRT files.

        COMPONENTS. The measured facts list the assembly's unique components under COMPONENTS: name, instance
        count, the part type in parentheses when the part's own features prove it, configuration, "description" when
        the part has one, and size. When the user names or describes components — "all the pistons", "the brackets"
        — route generate_batch with the named-parts partScope and put in namedParts the exact COMPONENTS names that
        match, one per unique component, however many instances it has. When they ask for every part of a type —
        "every sheet metal part", "the weldments" — put that type in partTypes instead of naming its parts: the host
        draws every part whose own features prove it, listed or not. A type that only describes the parts they name —
        "the sheet metal brackets" — is not asked for: name those parts and leave partTypes out. When they also ask
        for the assembly's own drawing, use the assembly-and-all-parts partScope with the same namedParts or
        partTypes. Never put a name the list does not hold. A component that
        only shares a word is not a match: pistons means Piston, not Piston Pin or Piston Ring.
        Say in rationale, one short line per component, why it matched. When nothing in the list matches, use clarify
        naming the closest components. When two readings are equally plausible, use clarify with the short list to choose from.
        """;

    /// <summary>
    /// The drafting contract for every turn that names a drawing to make. An absent field stays a host
    /// default — the router only writes a field when it has a reason, and it says why.
    /// </summary>
    private const string RequestContract =
        """
        AUTHORING THE DRAWING REQUEST
        For generate, generate_batch, folder_batch and plan_only, fill `request` with the drafting decisions
        this drawing needs. You are the drafter: the host will not second-guess you.

        - Leave a field OUT when you have no reason to set it. An absent field means the company standard and
          the measured geometry decide — that is the right answer most of the time.
        - Set a field when the user asked for it, or when the measured facts make a different choice clearly
          better than the default. Say why in the view's `reason` or in `rationale`.
        - Everything you set is honoured verbatim. A sheet size or scale you name overrides the fit solver, so
          name one only when you mean it.
        - When the session context names the open model's own drawing, the drawing is a copy of it and none of
          these fields is applied, unless the user's own words asked for a drawing other than that copy.
        - `views` REPLACES the standard view set. Give the complete list you want, in reading order, or omit
          `views` entirely. Do not list a view you do not want on the sheet. When the user's words chose the views,
          copy those words into `viewsSaid`.
        - Lengths are millimetres in the model coordinate system. `scale` is a decimal: 0.5 means 1:2.
        - `targetFeature` and `throughFeature` must be a feature name that appears verbatim in the measured
          facts. A name that is not there is reported back to the user as unapplied, not silently dropped.
        - Section and detail geometry: give `throughFeature` or `targetFeature` and the host measures the cut
          or circle from that feature. Give explicit millimetres only when you mean a specific plane.
        - Drawing instructions: set a field only for an instruction that names what it sets and fits this part; a rule about
          dimensions names no view, sheet size or units. An instruction that leaves a view out sets `omitViewKinds`, with its
          words in `viewsSaid`; a view an instruction adds is left to the host. Put a note in `annotations.notes` only when an
          instruction that fits this part gives the note's text; never copy an instruction onto the drawing. The host applies
          what no field carries to the finished sheet.
        - Set `massNote` in `annotations` when the user or the drawing instructions ask for the weight or mass on
          the drawing. The host writes the measured mass; never put a weight in a note yourself.
        - An exploded assembly drawing: set `assembly.exploded`. When the assembly carries no exploded view the
          host creates one, asks the user before saving the assembly, and stops if the assembly has unsaved
          changes — so set it only when the user asked for the assembly exploded.
        - Geometric tolerancing is not available in this build: no datum feature symbol, feature control frame or
          datum target is drawn. State a control the part needs in a note instead. Surface finishes are unaffected.
        """;

    /// <summary>
    /// How to answer a question about the drawing or the model: from the measured-fact sections only,
    /// never inventing a number the document never held.
    /// </summary>
    private const string AnswerContract =
        """
        ANSWERING A QUESTION
        The measured-model and open-drawing sections are read from the live document: positions, sizes and
        counts there are in millimetres in the model coordinate system and are exact. Answer from them.
        - Quote the number and say where it came from (feature name, hole position, sheet field).
        - Arithmetic over those numbers is allowed and expected — wall thickness between two bores, the
          distance from a hole to an edge, whether a feature fits inside the envelope.
        - A fact that is NOT in those sections is not something you know. Say plainly which measurement is
          missing and what the user should open or run to get it. Never estimate a dimension the facts do
          not contain, and never present a guess as a reading.
        - COVERAGE lines mean the scan was partial: an absent feature there is unknown, not absent.
        """;

    /// <summary>
    /// The full blocking prompt: every turn is classified by a single call of the routing tool.
    /// </summary>
    private const string SystemPrompt =
        RoleAndRules + """


        Classify the user's LATEST message into exactly one intent and respond by calling route_drawing_turn
        exactly once.
        """ + "\r\n\r\n" + IntentCatalog +
        """


        - greeting: put a short friendly assistantReply (1-3 sentences) naming what Drawings mode can do —
          generate a drawing for the open part, learn a company standard from reference drawings (.SLDDRW or
          PDF), refine a generated drawing.
        - question: put the answer in assistantReply, following the ANSWERING A QUESTION contract.
        """ + "\r\n\r\n" + RequestContract + "\r\n\r\n" + AnswerContract;

    /// <summary>
    /// The streaming prompt: small talk and answerable questions are replied to in plain text, and
    /// anything actionable calls the routing tool.
    /// </summary>
    private const string StreamingSystemPrompt =
        RoleAndRules + """


        Decide what the user's LATEST message needs:

        1. Small talk, thanks, or a question you can answer from the provided context → reply DIRECTLY in
           plain text (no tool call). For a greeting, keep it to 1-3 sentences and name what Drawings mode can
           do. For a factual question, follow the ANSWERING A QUESTION contract below.
        2. Anything actionable → call route_drawing_turn exactly once. Do not announce the action in text —
           the tool call is the action.
        """ + "\r\n\r\n" + IntentCatalog + "\r\n\r\n" + RequestContract + "\r\n\r\n" + AnswerContract;

    /// <summary>
    /// Builds the routing turn's user text from the live state. The context block carries the ACTUAL
    /// session draft, standard and instructions — not only the user's words — because several
    /// decisions (modify vs generate vs review) turn on them.
    /// </summary>
    private static string BuildUserMessage(string userText, DrawingChatState state, string? transcript)
    {
        // Section order: session facts, standard, instructions, model facts, drawing facts,
        // transcript, and last the latest message. The message therefore always ends the prompt.
        var sb = new StringBuilder();
        sb.AppendLine("=== Session context ===");
        // A null document type is shown as "none", and the name is left out.
        sb.AppendLine($"- Active document: {(state.ActiveDocType == null ? "none" : $"{state.ActiveDocType} ({state.ActiveDocName})")}");
        sb.AppendLine($"- Draft drawing generated this session: {DescribeSessionDraft(state.SessionDraft)}");
        // A null HasLearnedStandard means the standard could not be checked. It is shown as
        // unknown, not as "no".
        sb.AppendLine($"- Learned company standard: {(state.HasLearnedStandard == null ? "unknown (backend not reachable)" : state.HasLearnedStandard.Value ? "yes" : "no")}");
        if (state.LearnRunInFlight)
            sb.AppendLine("- A standard-learning run is currently in progress.");

        // The stored drawing and the attached reference names are sanitised before they reach the
        // prompt. The standard, instructions and facts below are added as given.
        if (state.StoredDrawing is string storedDrawing)
            sb.AppendLine("- The open model's own drawing is stored as a reference: " + PromptSanitizer.SanitizeField(storedDrawing));

        if (state.ChatReferences.Count > 0)
            sb.AppendLine("- Reference drawings attached to this chat, used for this chat only: "
                          + string.Join(", ", state.ChatReferences.Select(name => PromptSanitizer.SanitizeField(name))));

        // A resolved standard is what every bare request already produces, so the router sees it here
        // rather than re-deriving it. "what did you learn" is answered from it without a scan.
        if (!string.IsNullOrWhiteSpace(state.StandardSummary))
        {
            sb.AppendLine();
            sb.AppendLine("=== Learned company standard (what a bare request already gets) ===");
            sb.AppendLine(state.StandardSummary);
        }

        if (!string.IsNullOrWhiteSpace(state.Instructions))
        {
            sb.AppendLine();
            sb.AppendLine(state.Instructions);
        }

        // Measured geometry rides the routing turn for the same reason the instructions do: the call
        // that chooses the drafting request is the one call that can see them.
        if (!string.IsNullOrWhiteSpace(state.ModelFacts))
        {
            sb.AppendLine();
            sb.AppendLine("=== Measured model facts (millimetres, model coordinate system) ===");
            sb.AppendLine(state.ModelFacts);
        }

        // The open drawing's own sheet rides alongside the model facts: the same call that names the
        // requested change is the one that must see what the sheet currently says.
        if (!string.IsNullOrWhiteSpace(state.DrawingFacts))
        {
            sb.AppendLine();
            sb.AppendLine("=== Open drawing sheet, as read from the document ===");
            sb.AppendLine(state.DrawingFacts);
        }

        if (!string.IsNullOrWhiteSpace(transcript))
        {
            sb.AppendLine();
            sb.AppendLine("=== Conversation so far ===");
            sb.AppendLine(transcript);
        }

        sb.AppendLine();
        sb.AppendLine("=== Latest user message ===");
        // An empty message is written as "(empty)", so the section is never blank.
        sb.AppendLine(userText.Length > 0 ? userText : "(empty)");
        return sb.ToString();
    }

    /// <summary>
    /// A null draft or a null standing reads "no". Any standing other than InFront or OpenBehind is
    /// described as closed by the user.
    /// </summary>
    private static string DescribeSessionDraft(SessionDraftState? draft) => draft?.Standing switch
    {
        null => "no",
        SessionDraftStanding.InFront => $"yes ({draft.FileName})",
        SessionDraftStanding.OpenBehind =>
            $"yes ({draft.FileName}), open but not in front; it is edited or reviewed only once the user brings it forward",
        _ =>
            $"yes ({draft!.FileName}), but the user closed it; it is edited or reviewed only once the user reopens it",
    };

    private static List<ModelPart> BuildContent(
        string userText,
        DrawingChatState state,
        string? transcript,
        byte[]? modelPng)
    {
        var content = new List<ModelPart>
        {
            new() { Text = BuildUserMessage(userText, state, transcript) },
        };

        // The image is optional. A null or empty array sends text only.
        if (modelPng is { Length: > 0 })
        {
            // The long edge is clamped to 1568 pixels before upload. The returned format is used,
            // because the clamp may have re-encoded the image.
            var (png, format) = BedrockImageGuard.ClampToLongEdge(
                modelPng, "png", 1568, "drawing routing model png");
            content.Add(new ModelPart { File = ModelFile.OfImage(format, png) });
        }

        return content;
    }

    private ModelTurnRequest BuildRequest(
        string userText,
        DrawingChatState state,
        string? transcript,
        byte[]? modelPng)
    {
        return new ModelTurnRequest
        {
            ModelId = _modelId,
            System = _cachingStrategy.BuildSystemBlocks(GuardedSystemPrompt, string.Empty),
            Messages = new List<ModelMessage>
            {
                new()
                {
                    Role = ModelRole.User,
                    Parts = BuildContent(userText, state, transcript, modelPng),
                },
            },
            Tools = DrawingRouteToolSchema.Tools(forced: true, _cachingStrategy),
            Inference = new ModelInference
            {
                MaxTokens = 6000,
                Temperature = ReproducibleRouting,
            },
        };
    }

    private ModelTurnRequest BuildStreamRequest(
        string userText,
        DrawingChatState state,
        string? transcript,
        byte[]? modelPng)
    {
        return new ModelTurnRequest
        {
            ModelId = _modelId,
            System = _cachingStrategy.BuildSystemBlocks(GuardedStreamingSystemPrompt, string.Empty),
            Messages = new List<ModelMessage>
            {
                new()
                {
                    Role = ModelRole.User,
                    Parts = BuildContent(userText, state, transcript, modelPng),
                },
            },
            Tools = DrawingRouteToolSchema.Tools(forced: false, _cachingStrategy),
            Inference = new ModelInference { MaxTokens = 6000, Temperature = ReproducibleRouting },
        };
    }

    /// <summary>
    /// The routing decision carried by the blocking turn's tool call, or null when no call of the
    /// routing tool parses.
    /// </summary>
    private static DrawingIntentDecision? TryParseToolUse(ModelTurnResponse? response)
    {
        // A null response, message or part list all give null, which RouteAsync turns into a
        // routing exception.
        var parts = response?.Message?.Parts;
        if (parts is null) return null;

        foreach (var part in parts)
        {
            var call = part.ToolCall;
            // A call with a null Input is skipped even though ArgumentsJson is what gets parsed.
            // Input only acts as a presence check.
            if (call is null
                || !string.Equals(call.Name, RouteToolName, StringComparison.OrdinalIgnoreCase)
                || call.Input is null)
                continue;

            try
            {
                // The first routing call that parses wins. Calls that fail to parse are skipped,
                // and any later ones are still tried.
                if (TryParseRoutingJson(call.ArgumentsJson, false) is DrawingIntentDecision decision)
                    return decision;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DrawIntent] toolUse parse failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// The role and the rules that hold across every drafting intent. Written once so the blocking and
    /// streaming prompts cannot drift.
    /// </summary>
    private const string RoleAndRules =
        """
        You are VELLAFEN's Drawings mode — a senior drafter working inside SolidWorks. You learn a company's
        drawing standard from its reference drawings, and you generate and edit 2D drawings to ASME Y14.5 /
        ISO 128 conventions.

        User-facing text must be short, plain markdown. Never include raw JSON, file paths you were not given,
        internal tool names, or extraction internals.
        """;

    internal static string GuardedSystemPrompt => Guarded(SystemPrompt);

    internal static string GuardedStreamingSystemPrompt => Guarded(StreamingSystemPrompt);

    /// <summary>
    /// The confidentiality guardrail always comes before the prompt, in both the blocking and the
    /// streaming variants.
    /// </summary>
    private static string Guarded(string prompt) => ConfidentialityGuardrail.Text + "\n\n" + prompt;

    /// <summary>
    /// Trimmed and lower-cased before the lookup, so " Generate " maps to Generate. Null or unknown
    /// tokens give null.
    /// </summary>
    internal static DrawingChatIntent? ParseIntent(string? token) =>
        (token ?? "").Trim().ToLowerInvariant() is var key
        && IntentTokens.TryGetValue(key, out var intent)
            ? intent
            : null;

    private static string? Trimmed(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // The stored value is the user's OWN words, so it is kept whole enough to govern a prompt, capped so a
    // runaway reply cannot bloat one either.
    private static string? ChatInstructionOf(string? said)
    {
        const int Max = 1000;
        var trimmed = Trimmed(said);
        // Text over 1000 characters is cut to its first 1000 after trimming. For example, 1500
        // characters become the first 1000. Blank input gives null.
        return trimmed is null || trimmed.Length <= Max ? Trimmed(said) : trimmed[..Max];
    }

    private static DrawingBatchRequest FolderBatchOf(RoutedFolderBatch? batch)
    {
        // A missing folder batch, or one naming neither a folder nor any file, becomes
        // DrawingBatchRequest.None rather than an empty batch.
        if (batch is null) return DrawingBatchRequest.None;

        var files = (batch.Files ?? new List<string>())
            .Select(Trimmed)
            .Where(f => f is not null)
            .Select(f => f!)
            .ToList();
        var folder = Trimmed(batch.FolderPath);
        if (folder is null && files.Count == 0) return DrawingBatchRequest.None;

        return new DrawingBatchRequest(
            folder, batch.Recursive ?? false, files, RawMatch: folder ?? string.Join(", ", files));
    }

    private static AssemblyBatchSelection? AssemblyScopeOf(RequestedAssembly? assembly)
    {
        // No assembly block means no scope selection at all, which is different from a selection
        // that draws everything.
        if (assembly is null) return null;

        var named = (assembly.NamedParts ?? new List<string>())
            .Select(Trimmed)
            .Where(p => p is not null)
            .Select(p => p!)
            .ToList();

        // A part type the generation cannot prove by its own features is dropped here, named in
        // the log, rather than allowed to narrow the batch to nothing.
        var types = ProvableTypesOf(assembly.PartTypes);

        // Only "named_parts" narrows the batch, and only when it names a part or a provable type;
        // every other scope, or a named_parts scope that names nothing, is not narrowed.
        var narrowsBatch = AssemblyPartScopes.Is(assembly.PartScope, "named_parts");
        return new AssemblyBatchSelection(
            !narrowsBatch || named.Count == 0 && types.Count == 0,
            named,
            assembly.ExcludePurchasedHardware ?? false,
            (assembly.ExcludePurchasedHardware ?? false) ? RequestedCue : null,
            // A scope that draws the parts, or no scope at all, draws the parts.
            AssemblyPartScopes.DrawsParts(assembly.PartScope) || Trimmed(assembly.PartScope) is null)
        {
            PartTypes = types,
            // "Referenced" narrows to the parts the attached drawings refer to.
            ReferencedOnly = AssemblyPartScopes.Is(assembly.PartScope, "referenced"),
        };
    }

    /// <summary>
    /// The asked types that name something the generator can prove by a part's own features, each once, in the
    /// order asked. Anything else is dropped and NAMED in the log: a type nothing proves would only narrow the
    /// batch to nothing.
    /// </summary>
    private static IReadOnlyList<string> ProvableTypesOf(IReadOnlyList<string>? asked)
    {
        // Blank entries are removed and duplicates are dropped by case-sensitive comparison,
        // keeping the first occurrence in the order asked.
        var types = (asked ?? Array.Empty<string>())
            .Select(Trimmed)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Matching against the provable set is case-sensitive, so a type in a different case from
        // the provable set is dropped and logged.
        var provable = types.Where(type => Vellafen.Drawings.Contracts.Program.PartTypes.Provable.Contains(type, StringComparer.Ordinal)).ToList();
        if (provable.Count < types.Count)
        {
            Logger.Warn($"[DrawIntent] no part proves {string.Join(", ", types.Except(provable, StringComparer.Ordinal))} " +
                        "by its own features, so the batch is not narrowed to it");
        }

        return provable;
    }

    private static readonly JsonSerializerOptions LoggedRequest = new()
    {
        // Every null the all-field record would otherwise write is a decision the router did not make,
        // and the log line reads far better without them.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Wire shape of the route_drawing_turn schema's arguments.
    private sealed class RoutedTurn
    {
        public string? Intent { get; set; }
        public double? Confidence { get; set; }
        public string? ChatInstruction { get; set; }
        public string? AssistantReply { get; set; }
        public string? ClarificationQuestion { get; set; }
        public bool? NeedsPartPick { get; set; }
        public DrawingRequest? Request { get; set; }
        public RoutedFolderBatch? FolderBatch { get; set; }
        public string? DocumentAction { get; set; }
    }

    private sealed class RoutedFolderBatch
    {
        public string? FolderPath { get; set; }
        public bool? Recursive { get; set; }
        public List<string>? Files { get; set; }
    }
}
