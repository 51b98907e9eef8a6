using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Composes the two model-bound turns of the concept flow: the gallery payload the webview
/// renders, and the build turn a user pick sends.
/// </summary>
public static class ConceptTurnComposer
{
    /// <summary>
    /// The largest options payload, in characters of compact JSON, that is handed to the bridge.
    /// A larger payload has its renders shrunk, then render-bearing cards are shed one by one,
    /// largest render first, until it fits.
    /// </summary>
    public const int MaxConceptOptionsPayloadChars = 1_700_000;

    /// <summary>
    /// The largest render, in characters, a single arriving card may carry. A larger render is
    /// shrunk, and a render still too large is dropped and the card marked render-unavailable.
    /// </summary>
    public const int MaxArrivingCardRenderChars = 425_000;

    // The JSON literal null, as JToken.ToString renders it.
    private const int NullLiteralChars = 4;

    // The two JSON string quotes around a JValue's rendered text.
    private const int QuoteCharsAroundAStringValue = 2;

    /// <summary>
    /// This suffix is appended per line, only in a set where some renders are still present.
    /// </summary>
    private const string MissingRenderSuffix = " (render unavailable)";

    /// <summary>
    /// What the user is told when every option is render-unavailable.
    /// </summary>
    private const string AllRendersUnavailableLine =
        "The renders are unavailable for this set — the concepts themselves are unaffected.";

    /// <summary>
    /// These prefixes are used both to recognise a render and to rebuild a shrunk one.
    /// </summary>
    private const string DataUrlPrefix = "data:";
    private const string ImageContentTypePrefix = "image/";

    /// <summary>
    /// The render's longest side once it is handed to the clamp to shrink it.
    /// </summary>
    private const int CardRenderLongEdgePx = 640;

    /// <summary>
    /// What a picked concept's render is called when it is attached to the build turn.
    /// </summary>
    private const string SelectedConceptFileName = "selected-concept.jpg";

    /// <summary>
    /// Asks for the plan and the setup it already decides to be sent in the same response.
    /// </summary>
    internal const string SetupRidesInThePlanningRound =
        "Send update_plan and the setup it already decides in ONE response: create_new_document and a "
        + "set_equation for every global variable the plan names. Neither needs the other's result, so each one sent "
        + "in a later response costs a round for nothing.";

    internal const string ThePickIsTheInstructionToBuild =
        "The user picked this concept to have it built, so this turn builds; it does not end on a question. Only the "
        + "design brief at the top is the user's own words: every figure in the concept was written by VELLAFEN's "
        + "concept author. A stated value the geometry cannot accept is reported and left unbuilt only when the user "
        + "stated it. Where the concept's figures contradict one another or the geometry, or disagree with an earlier "
        + "plan in this chat, the selected concept outranks the earlier plan and you settle the contradiction: keep "
        + "every figure the brief states and the concept's architecture, change the fewest concept figures that make "
        + "it buildable, build it, and name each changed figure, from what to what, in your answer.";

    private const string TheListIsAFloor =
        "That list is the FLOOR, not the ceiling — the build contract above says what a floor obliges you to add. ";

    private const string HandBuiltCopiesDrift =
        ": hand-building each copy is how one side of a symmetric object ends up different from the other.";

    /// <summary>
    /// What hangs off the end of the build strategy listing: repeated parts or features are built
    /// once and mirrored or patterned rather than copied by hand.
    /// </summary>
    internal static string StrategyIsAFloor(MultiPartRoute route) =>
        TheListIsAFloor + (route == MultiPartRoute.Assembly
            ? "Where it names N identical or mirrored parts, build ONE part file and place it N times with "
              + "insert_component, or its opposite hand with mirror_component"
            : "Where it names N identical or mirrored features or bodies, plan ONE seed and a mirror or pattern "
              + "rather than N hand-placed copies") + HandBuiltCopiesDrift;

    /// <summary>
    /// Convert raw concept options into the webview's gallery payload.
    /// Operates on already-fetched data; never touches SolidWorks.
    /// </summary>
    /// <param name="withheldRenderIds">
    /// When given, receives the id of every card whose render is unavailable or was shed to fit.
    /// </param>
    /// <param name="rendersAlreadyOnScreen">
    /// Ids of cards whose render is already on screen; those cards carry no render of their own
    /// and are neither withheld nor shed.
    /// </param>
    public static JObject BuildConceptOptionsPayload(
        string requestId,
        string brief,
        IReadOnlyList<ConceptsApiClient.ConceptOption> concepts,
        ICollection<string>? withheldRenderIds = null,
        IReadOnlyCollection<string>? rendersAlreadyOnScreen = null)
    {
        var serialized = new JArray();

        // Render-bearing cards are collated as they are written: the shrink below and the shed
        // after it each walk exactly these.
        var shrinkable = new List<(JObject Card, string OptionsId, string Title)>();

        foreach (var concept in concepts)
        {
            // Cards whose render is already on screen are told apart by concept id. Duplicate ids
            // in the input would all be treated the same way.
            var renderAlreadyOnScreen = rendersAlreadyOnScreen is not null && rendersAlreadyOnScreen.Contains(concept.Id);
            var card = BuildCard(concept, renderAlreadyOnScreen);
            serialized.Add(card);

            // A card whose render is already on screen carries none here.
            if (renderAlreadyOnScreen) continue;

            // BuildCard always writes imageDataUrl, so the null-forgiving index holds here. A null
            // value means the render was missing or undecodable. That card is reported as withheld
            // and kept out of the shrink and shed passes.
            if (card["imageDataUrl"]!.Type == JTokenType.Null) withheldRenderIds?.Add(concept.Id);
            else shrinkable.Add((card, concept.Id, concept.Title));
        }

        var payload = new JObject { ["requestId"] = requestId, ["brief"] = brief, ["concepts"] = serialized };

        // Measured as the compact JSON the bridge carries.
        var size = payload.ToString(Formatting.None).Length;
        // Shrinking decodes and re-encodes every render, so it only runs once the compact payload
        // is over budget. A payload that fits is sent with its renders untouched.
        if (size > MaxConceptOptionsPayloadChars)
        {
            // Every render-bearing card is shrunk, not just enough of them to fit, and the size is
            // measured once more afterwards. The shed loop below starts from that measured size.
            foreach (var (card, optionsId, title) in shrinkable) ShrinkRenderToCardSize(card, title);
            size = payload.ToString(Formatting.None).Length;
        }

        // Shrinking was not enough: shed render-bearing cards in descending render size until it
        // fits. The card stays, render-unavailable, and its render is reported as withheld.
        foreach (var (card, optionsId, title) in shrinkable.OrderByDescending(entry => RenderChars(entry.Card)))
        {
            // The check comes first, so a payload that already fits after shrinking sheds nothing.
            // The descending order then sheds as few cards as possible.
            if (size <= MaxConceptOptionsPayloadChars) break;

            var shed = RenderChars(card);
            // Shedding swaps the quoted render string for the null literal, so the compact JSON
            // loses the render's characters plus its two quotes and gains the four characters of
            // null. For example, a 300,000-char render shrinks the estimate by 300,000 + 2 − 4 =
            // 299,998. The size is then re-estimated arithmetically, with no reserialization on
            // each pass.
            size -= shed - NullLiteralChars + QuoteCharsAroundAStringValue;
            card["imageDataUrl"] = JValue.CreateNull();
            card["renderUnavailable"] = true;
            withheldRenderIds?.Add(optionsId);
            Logger.Warn(
                $"[Concepts] Shed the render for '{title}' ({shed} chars) — the options payload still exceeded "
                + $"the {MaxConceptOptionsPayloadChars} char bridge budget after shrinking every render. That "
                + "card reaches the user marked render-unavailable.");
        }

        return payload;
    }

    /// <summary>
    /// The envelope of a single arriving card: the request it belongs to and its brief.
    /// </summary>
    private static JObject BuildArrivingSetPayload(string requestId, string brief) =>
        new() { ["requestId"] = requestId, ["brief"] = brief };

    /// <summary>
    /// The payload for one card arriving on its own, at <paramref name="index"/> of its set.
    /// <paramref name="renderStillComing"/> marks the card as render-pending.
    /// </summary>
    public static JObject BuildArrivingCardPayload(
        string requestId,
        string brief,
        int index,
        ConceptsApiClient.ConceptOption concept,
        bool renderAlreadyOnScreen,
        bool renderStillComing)
    {
        // A pending render and one already on screen are handled alike here: the card is built
        // without a render of its own. The pending flag is added below.
        var card = BuildCard(concept, renderAlreadyOnScreen || renderStillComing);

        // A card without a render carries an explicit null; a render still coming is marked
        // pending so it does not read as one that will never carry an image.
        if (card["imageDataUrl"] is null) card["imageDataUrl"] = JValue.CreateNull();
        if (renderStillComing) card["renderPending"] = true;

        // The per-card cap is checked twice. The first check decides whether to try shrinking. The
        // second catches a render the clamp left unchanged or could not bring under 425,000 chars.
        if (RenderChars(card) > MaxArrivingCardRenderChars) ShrinkRenderToCardSize(card, concept.Title);
        if (RenderChars(card) > MaxArrivingCardRenderChars)
        {
            Logger.Warn(
                $"[Concepts] The render for '{concept.Title}' is {RenderChars(card)} chars after shrinking, over "
                + $"the {MaxArrivingCardRenderChars} char per-card bridge budget. That card reaches the user "
                + "marked render-unavailable.");
            // The render is dropped but the card still goes out, so the user sees the concept
            // marked render-unavailable rather than losing it.
            card["imageDataUrl"] = JValue.CreateNull();
            card["renderUnavailable"] = true;
        }

        // The set envelope carries requestId and brief, so each arriving card can be matched to
        // the set it belongs to.
        var payload = BuildArrivingSetPayload(requestId, brief);
        payload["index"] = index;
        payload["concept"] = card;
        return payload;
    }

    /// <summary>
    /// renderUnavailable starts false, so a card whose render rides another delivery never reads as
    /// unavailable.
    /// </summary>
    private static JObject BuildCard(ConceptsApiClient.ConceptOption concept, bool theRenderRidesAnotherCard)
    {
        var card = BuildCardWithoutARender(concept);
        card["renderUnavailable"] = false;

        // A card whose render travels with another delivery carries none of its own.
        if (theRenderRidesAnotherCard) return card;

        // A missing or undecodable render is an explicit null and marks the card render-unavailable.
        var deliverable = DeliverableRender(concept);
        // A concept with no render at all is a normal state and logs nothing. Only a render that
        // is present but cannot be decoded is warned about.
        if (deliverable is null && concept.ImageDataUrl != null)
            Logger.Warn($"[Concepts] The render for '{concept.Title}' is not a decodable image data URL — that card reaches the user marked render-unavailable.");
        // The explicit null, rather than an absent key, is what the size checks and the withheld
        // test in BuildConceptOptionsPayload rely on.
        card["imageDataUrl"] = deliverable is null ? JValue.CreateNull() : (JToken)deliverable;
        card["renderUnavailable"] = deliverable is null;
        return card;
    }

    /// <summary>The renderless content of each option.</summary>
    public static JArray BuildCardsWithoutRenders(IReadOnlyList<ConceptsApiClient.ConceptOption> concepts) =>
        [.. concepts.Select(BuildCardWithoutARender)];

    /// <summary>
    /// This holds the card's fields without any render state. BuildCard layers imageDataUrl and
    /// renderUnavailable on top of it, and BuildCardsWithoutRenders uses it as it is.
    /// </summary>
    private static JObject BuildCardWithoutARender(ConceptsApiClient.ConceptOption concept)
    {
        return new JObject
        {
            ["id"] = concept.Id,
            ["title"] = concept.Title,
            ["summary"] = concept.Summary,
            ["rationale"] = concept.Rationale,
            ["keySpecs"] = new JArray(concept.KeySpecs.ToArray()),
            ["buildStrategy"] = concept.BuildStrategy
        };
    }

    /// <summary>
    /// Does this card's payload carry a render of its own?
    /// </summary>
    public static bool CardCarriesARender(JObject cardPayload) =>
        cardPayload["concept"] is JObject card && RenderChars(card) > 0;

    /// <summary>
    /// The inline render riding a card, as written: 0 when there is none — null or a
    /// render-unavailable card.
    /// </summary>
    private static int RenderChars(JObject card) =>
        card["imageDataUrl"] is JValue { Type: JTokenType.String } value ? value.ToString().Length : 0;

    /// <summary>
    /// Shrinks the card's render to <see cref="CardRenderLongEdgePx"/> on its longest side with
    /// <see cref="BedrockImageGuard.ClampToLongEdge"/>. The render is left as it is when it is not a
    /// decodable image data URL or when the clamp does not make it smaller.
    /// </summary>
    private static void ShrinkRenderToCardSize(JObject card, string title)
    {
        // Only a string render can be shrunk. A null or missing render leaves the card as it is.
        if (card["imageDataUrl"] is not JValue { Type: JTokenType.String } urlToken) return;
        var url = urlToken.ToString();
        // A URL that is not an image data URL, or has nothing after the comma, is left untouched
        // rather than failing.
        if (!TryLocateImageData(url, out var contentType, out var base64Start)) return;

        byte[] original;
        // The payload is assumed to be base64, whatever parameters the metadata carries. Text that
        // is not valid base64 leaves the card unchanged.
        try { original = System.Convert.FromBase64String(url[base64Start..]); }
        catch (FormatException) { return; }

        var (clamped, outContentType) = BedrockImageGuard.ClampToLongEdge(
            original, contentType[ImageContentTypePrefix.Length..], CardRenderLongEdgePx, $"concept render for '{title}'");
        // A clamp result that is the same size or larger is thrown away, so shrinking never grows
        // the payload.
        if (clamped.Length >= original.Length) return;
        // The rebuilt URL always uses a base64 image form with the subtype the clamp returned,
        // whatever the original metadata carried.
        card["imageDataUrl"] = $"{DataUrlPrefix}{ImageContentTypePrefix}{outContentType};base64,{System.Convert.ToBase64String(clamped)}";
    }

    /// <param name="concept">
    /// The option the user picked. Its render rides the turn as an attachment and its
    /// architecture rides the prompt.
    /// </param>
    internal static TurnStart ComposeSelectedConceptTurn(
        TurnStart parked,
        string brief,
        ObjectToBuild briefAsks,
        ConceptsApiClient.ConceptOption concept)
        => parked.Building(SelectedConceptRequest(brief, briefAsks, concept), command =>
        {
            // The picked concept is sent to be built in agent mode. The selection fields are
            // written onto the same command.
            command["mode"] = "agent";
            ConceptTurnPayload.WriteSelection(command, concept);
        }, RenderAttachmentOf(concept));

    public static TurnRequest SelectedConceptRequest(string brief, ObjectToBuild briefAsks, ConceptsApiClient.ConceptOption concept)
        => TurnRequest.ComposedByTheHost(brief, BuildConceptBuildPrompt(brief, briefAsks, concept));

    /// <summary>
    /// The concept's render as the turn's reference, or nothing when the options carry none
    /// (render-unavailable is a first-class state, not an error).
    /// </summary>
    private static IEnumerable<FileAttachment> RenderAttachmentOf(ConceptsApiClient.ConceptOption concept)
    {
        var render = DeliverableRender(concept);
        // The image is attached only when the concept's render decodes as an image data URL. The
        // prompt mentions an attached image only in that same case, so the two always agree.
        if (render is null || !TrySplitDataUrl(render, out var contentType, out var base64))
            return [];

        return
        [
            new FileAttachment
            {
                // The file name is fixed whatever image subtype the render has. Only ContentType
                // carries the real type.
                FileName = SelectedConceptFileName,
                ContentType = contentType,
                Data = base64
            }
        ];
    }

    /// <param name="briefAsks">
    /// The object the brief names, and what the brief fixes about it — see
    /// <see cref="ConceptAcceptanceCriteria.OfTheRequest"/>.
    /// </param>
    /// <param name="concept">
    /// The option the user picked: its declaration and its build strategy shape the build.
    /// </param>
    public static string BuildConceptBuildPrompt(string brief, ObjectToBuild briefAsks, ConceptsApiClient.ConceptOption concept)
    {
        var prompt = new System.Text.StringBuilder();
        prompt.Append("Build the design concept the user selected. Original design brief:")
              .Append('\n');
        // The brief is trimmed, so the prompt text that says the brief is "at the top" finds it
        // directly under the header line.
        prompt.Append(brief.Trim()).Append('\n');
        prompt.Append('\n');
        prompt.Append($"Selected concept: {concept.Title}").Append('\n');
        if (!string.IsNullOrWhiteSpace(concept.Summary))
        {
            prompt.Append($"Summary: {concept.Summary}").Append('\n');
        }

        // The concept's declared facts come first, stated flat.
        AppendDeclaredFacts(prompt, concept.Declaration);

        if (concept.KeySpecs.Count > 0)
        {
            prompt.Append("Key specifications:").Append('\n');
            foreach (var spec in concept.KeySpecs)
            {
                prompt.Append($"- {spec}").Append('\n');
            }
        }

        // When the strategy splits into steps, they are listed and numbered. A strategy that
        // yields no steps but still has text is passed through as one paragraph in the else
        // branch.
        var steps = ConceptBuildStrategy.SplitSteps(concept.BuildStrategy);
        if (steps.Count > 0)
        {
            // Numbered so the plan can cite each step and it reads as a sequence.
            prompt.Append($"Modeling approach to follow — {steps.Count} steps, ALL of them:")
                  .Append('\n');
            for (var i = 0; i < steps.Count; i++)
            {
                prompt.Append($"  {i + 1}. {steps[i]}").Append('\n');
            }

            prompt.Append(
                    "Your update_plan MUST carry a step for every one of these " + $"{steps.Count} items. The " +
                    "steps AFTER the base feature are what turn a block into the product, and dropping them is " +
                    "the most common way a build fails while every criterion passes. If one is genuinely "
                    + "impossible with the native tools, KEEP IT IN THE PLAN, mark it blocked with the reason, "
                    + "and report it to the user as unmet.")
              .Append('\n');
            prompt.Append(StrategyIsAFloor(concept.Declaration.Route)).Append('\n');
        }
        else if (!string.IsNullOrWhiteSpace(concept.BuildStrategy))
        {
            prompt.Append($"Modeling approach to follow: {concept.BuildStrategy}")
                  .Append('\n');
            prompt.Append(
                    "Carry that approach through to its LAST step — the steps after the base feature are what "
                    + "give the part its shape. Deviate only if a step proves impossible, and say so if you do.")
                  .Append('\n');
            prompt.Append(StrategyIsAFloor(concept.Declaration.Route)).Append('\n');
        }

        prompt.Append('\n');
        // Criteria from the user's brief come before the concept's own, so the figures the user
        // stated lead the list.
        AppendAcceptanceCriteria(prompt, [
            ..ConceptAcceptanceCriteria.OfTheRequest(brief, briefAsks, RequestIntentKind.OpenBrief),
            ..ConceptAcceptanceCriteria.ParseConcept(concept.Title, concept.Summary, concept.KeySpecs, concept.Declaration)]);
        // The architecture note follows the criteria. Both stay silent when the concept declares
        // nothing.
        AppendArchitecture(prompt, concept.Declaration);
        prompt.Append("The concept is already chosen — do NOT propose concepts again. "
            + SetupRidesInThePlanningRound + " Match the concept's architecture in ALL THREE dimensions and its part count, not "
            + "just the one silhouette that is easiest to sketch. The design brief at the top is what the "
            + "user asked for and it governs: the concept, its key specifications and its render are one "
            + "proposal for meeting that brief, so where any of them pulls away from what the user asked for, build "
            + "what the user asked for and say what you changed.").Append('\n');
        prompt.Append(
            ThePickIsTheInstructionToBuild).Append('\n');
        prompt.Append(
                "The key specifications fix the SIZE. They do not fix the SHAPE, and nothing here "
                + "licenses you to invent it. When the subject is a recognisable real thing, its proportions are facts you can look up, and "
                + "they are what make it recognisable: the angles its surfaces sit at, the ratio of one part to another, how much a "
                + "section tapers along its length, and where each feature sits as a fraction of the whole. Establish those before you "
                + "sketch — web_search is for exactly this, sent beside that setup — and write the numbers you found into the plan step "
                + "text so the build is held to them. A thing at the right overall size with the wrong angles and the wrong proportions "
                + "reads as a different thing.")
            .Append('\n');
        // Announced only because its attachment is what RenderAttachmentOf sends beside it.
        if (DeliverableRender(concept) is not null)
        {
            prompt.Append(
                    "The attached image is the selected concept render — the proposed shape, "
                    + "subordinate to the brief above. It stays in this conversation for the whole turn, so compare "
                    + "against it rather than against your memory of it. Read the form off it now — proportions, stance, angles, where "
                    + "each mass sits along the length — and write those numbers into your plan step text. The host attaches a capture of "
                    + "the model after every change to its shape; compare each one against this image.")
                .Append('\n');
        }

        return prompt.ToString();
    }

    /// <summary>
    /// Says what the concept declared, and is silent where it did not: structure, form, envelope,
    /// mass, materials and mating interfaces, as flat statements.
    /// </summary>
    private static void AppendDeclaredFacts(System.Text.StringBuilder prompt, ConceptDeclaration declaration)
    {
        // A concept that declares nothing adds no fact lines at all, not even the default
        // one-solid-body sentence.
        if (!declaration.Stated) return;

        prompt.Append("Structure: " + StructureSentence(declaration)).Append('\n');
        if (declaration.IsSculpted) prompt.Append("Form: sculpted — the cross-section varies along the length").Append('\n');
        // Dimensions are written with invariant culture and up to three decimals, so 120.5 prints
        // as "120.5" on any locale. An envelope of 120, 80.25 and 40 reads "120 × 80.25 × 40 mm".
        if (declaration.EnvelopeMm.Count > 0)
            prompt.Append("Envelope: " + string.Join(" × ", declaration.EnvelopeMm.Select(d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))) + " mm").Append('\n');
        if (declaration.MassKg is { } mass)
            prompt.Append("Mass: " + mass.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " kg").Append('\n');
        if (declaration.Materials.Count > 0)
            prompt.Append("Materials: " + string.Join("; ", declaration.Materials.Select(m => string.IsNullOrWhiteSpace(m.Part) ? m.Designation : m.Part + " — " + m.Designation))).Append('\n');
        foreach (var mating in declaration.MatingInterfaces)
            prompt.Append("Interface: " + mating).Append('\n');
    }

    /// <summary>
    /// Any route other than Assembly or OnePartFile is described as one solid body, and its part
    /// count is not printed.
    /// </summary>
    private static string StructureSentence(ConceptDeclaration declaration) => declaration.Route switch
    {
        MultiPartRoute.Assembly => $"{declaration.PartCount} separate part files mated into an assembly",
        MultiPartRoute.OnePartFile => $"{declaration.PartCount} separate bodies in one part file",
        _ => "one solid body"
    };

    /// <summary>
    /// Names the build route for the declared structure: an assembly of part files, or one part
    /// file of several bodies, and a lofted, swept or revolved base feature for a sculpted form.
    /// </summary>
    private static void AppendArchitecture(System.Text.StringBuilder prompt, ConceptDeclaration declaration)
    {
        if (!declaration.Stated) return;

        // A single-body route adds no structure sentence here. Only the two multi-part routes get
        // one.
        if (declaration.Route == MultiPartRoute.Assembly)
        {
            prompt.Append(
                $"This concept is {declaration.PartCount} separate FILES in one assembly: build it by the build "
                + "contract's MULTI-PART PRODUCTS route, inserting each part by name with insert_component and "
                + "mating it before the next part starts.").Append('\n');
        }
        else if (declaration.Route == MultiPartRoute.OnePartFile)
        {
            prompt.Append(
                $"This concept is ONE part file of {declaration.PartCount} separate BODIES: build them by the build "
                + "contract's MULTI-BODY RULES. One monolithic solid is a FAILED build, and so is a set of "
                + "bodies that never touch.").Append('\n');
        }

        if (declaration.IsSculpted)
        {
            prompt.Append(
                "Its cross-section varies along its length, so the base feature is create_loft over section profiles "
                + "on reference planes, create_sweep, or create_revolve_boss — a single constant-section extrude is "
                + "a flat slab from every direction but the one you drew.").Append('\n');
        }
    }

    /// <summary>
    /// Machine-checkable restatement of the concept's measurable figures, with a standing
    /// instruction not to down-scope. Nothing is written when there are no criteria.
    /// </summary>
    private static void AppendAcceptanceCriteria(System.Text.StringBuilder prompt, IReadOnlyList<ConceptCriterion> criteria)
    {
        // With no criteria, both the criteria header and the no-downscoping warning are left out.
        if (criteria.Count == 0) return;

        prompt.Append(
            "ACCEPTANCE CRITERIA — the machine-checked MINIMUM FLOOR, not the whole job. Building the complete "
            + "concept above — every component, joint, and shaping step — is the job; these are the subset the "
            + "host measures against the finished model and REFUSES a success claim that contradicts. Checked for "
            + "real: mass, material, overall size/envelope, and distinct-part STRUCTURE (from get_mass_properties "
            + "/ get_body_topology), plus required features (from this run's own tool ledger). A different alloy "
            + "than specified, a part at the wrong overall size, or ONE monolithic body where the concept is "
            + "articulated / multi-body / an assembly is a hard FAILURE, not a footnote. Anything the host could "
            + "not measure is reported to the user as unverified, never as passed. Build to them, prove each with a probe, "
            + "and state the value you MEASURED — not the one you intended:")
          .Append('\n');

        foreach (var criterion in criteria)
        {
            prompt.Append($"- {criterion.Requirement}").Append('\n');
        }

        prompt.Append(
            "DO NOT SILENTLY DOWNSCOPE. A build that passes every criterion below but is not the concept the user "
            + "picked is a FAILED build, not a pass — a sculpted form flattened to a constant-section slab that "
            + "happens to fit the envelope is exactly that. Passing this floor is NOT permission to drop the rest "
            + "of the concept. If the concept is multi-part, build each part as its own part file — or its own "
            + "body when the concept is one part file — do not decide the full structure \"isn't feasible\" and "
            + "substitute a single representative solid; that is a failed build, not a simplification. If one "
            + "specific element genuinely cannot be built with the native tools (e.g. a motion study), build every "
            + "part that can be built, then report that exact element to the user as unmet. A criterion you "
            + "cannot satisfy must be reported as unmet — never substitute a different value and never claim "
            + "success without measuring.")
          .Append('\n');
        prompt.Append('\n');
    }

    /// <summary>
    /// Render-unavailable is a first-class state, not an error. A set whose every option lost its
    /// render says so exactly once, as a trailing sentence, and its listing shows no
    /// "(render unavailable)" suffix on any line. A mixed set keeps the per-option suffix, since
    /// the titles there must report which of them is missing.
    /// </summary>
    /// <param name="withheldRenderIds">
    /// When given, the ids of options whose render was withheld; those are listed as
    /// render-unavailable.
    /// </param>
    public static string BuildConceptTranscriptSummary(IReadOnlyList<ConceptsApiClient.ConceptOption> concepts, IReadOnlyCollection<string>? withheldRenderIds = null)
    {
        // An empty set is never "all unavailable", so it gets no trailing sentence. A render
        // counts as missing when it cannot be delivered or its id was withheld.
        var allRendersUnavailable = concepts.Count > 0 && !concepts.Any(concept =>
            DeliverableRender(concept) is not null && withheldRenderIds?.Contains(concept.Id) != true);

        var plain = new StringBuilder();
        plain.Append($"I generated {concepts.Count} design concepts:").Append('\n');
        for (var i = 0; i < concepts.Count; i++)
        {
            var concept = concepts[i];
            var line = string.IsNullOrWhiteSpace(concept.Summary)
                ? $"{i + 1}. **{concept.Title}**"
                : $"{i + 1}. **{concept.Title}** — {concept.Summary}";
            // The per-line test uses the same condition as allRendersUnavailable. That way the
            // summary line and the suffixes cannot disagree about a given option.
            var suffix = allRendersUnavailable
                || (DeliverableRender(concept) is not null && withheldRenderIds?.Contains(concept.Id) != true)
                ? ""
                : MissingRenderSuffix;
            plain.Append(line + suffix).Append('\n');
        }
        if (allRendersUnavailable)
            plain.Append(AllRendersUnavailableLine).Append('\n');
        // No newline follows the closing sentence, so the summary ends on it.
        plain.Append("Pick one to build it, or tell me more to refine the concepts.");
        return plain.ToString();
    }

    /// <summary>
    /// Splits <c>data:&lt;contentType&gt;;base64,&lt;data&gt;</c>. Callers guard against a null
    /// URL; this also rejects malformed or non-image input so it is safe to call directly.
    /// </summary>
    public static bool TrySplitDataUrl(string dataUrl, out string contentType, out string base64)
    {
        // base64 is cleared before the check so it is empty whenever the method returns false.
        base64 = "";
        if (!TryLocateImageData(dataUrl, out contentType, out var base64Start)) return false;
        base64 = dataUrl[base64Start..];
        return true;
    }

    /// <summary>
    /// The render that can be handed to any consumer: only a decodable image data URL is kept,
    /// everything else is dropped.
    /// </summary>
    private static string? DeliverableRender(ConceptsApiClient.ConceptOption concept) =>
        concept.ImageDataUrl is not null && TryLocateImageData(concept.ImageDataUrl, out _, out _)
            ? concept.ImageDataUrl
            : null;

    /// <summary>
    /// Finds the content type of an image data URL and the index where its payload starts;
    /// false when the URL is not a non-empty image data URL.
    /// </summary>
    private static bool TryLocateImageData(string dataUrl, out string contentType, out int base64Start)
    {
        contentType = "";
        base64Start = 0;
        // The first comma ends the metadata. A comma at or right after "data:" means the content
        // type is empty, and the URL is rejected.
        var separator = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith(DataUrlPrefix, StringComparison.Ordinal) || separator <= DataUrlPrefix.Length)
            return false;

        var metadata = dataUrl[DataUrlPrefix.Length..separator];
        var paramStart = metadata.IndexOf(';');
        // Without a ';', the whole metadata is the content type, so an image data URL that is not
        // base64 still passes. The decode in ShrinkRenderToCardSize catches that case.
        contentType = paramStart > 0 ? metadata[..paramStart] : metadata;
        base64Start = separator + 1;
        // The image prefix is matched without regard to case. The URL must also have at least one
        // character after the comma.
        return contentType.StartsWith(ImageContentTypePrefix, StringComparison.OrdinalIgnoreCase)
               && base64Start < dataUrl.Length;
    }
}
