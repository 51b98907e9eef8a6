using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>
/// The one wire form of a lineup, in both directions. Snapshots, candidate lineups and bare
/// row documents are all written and read through the one function per row, so a field
/// added to a row can be added in exactly one place and every consumer picks it up.
///
/// Tokens are spelled out rather than taken from <c>ToString()</c>: the name of a field is a
/// compatibility surface, and renaming a C# identifier must never be able to rename the wire.
/// </summary>
public static class ModelLineupWire
{
    // --- row fields ---
    public const string Version = "version";
    public const string Source = "source";
    public const string LoadedAt = "loadedAt";
    public const string Models = "models";
    public const string Services = "services";
    public const string Service = "service";
    public const string Tier = "tier";
    public const string ModelId = "modelId";
    public const string Deployment = "deployment";
    public const string Failover = "failover";
    public const string RetiredFallbackDeployment = "fallbackDeployment";
    public const string InferenceProfile = "inferenceProfile";
    public const string EffortByHop = "effortByHop";
    public const string Protocol = "protocol";
    public const string Endpoint = "endpoint";
    public const string Kind = "kind";
    public const string BaseUrl = "baseUrl";
    public const string SecretName = "secretName";
    public const string MinPlanRank = "minPlanRank";
    public const string Billing = "billing";
    public const string Capabilities = "capabilities";
    public const string ContextWindowTokens = "contextWindowTokens";
    public const string MaxOutputTokens = "maxOutputTokens";
    public const string Reasoning = "reasoning";
    public const string EffortFloor = "effortFloor";
    public const string EffortCeiling = "effortCeiling";
    public const string Caching = "caching";
    public const string Documents = "documents";
    public const string Images = "images";
    public const string ParallelToolCalls = "parallelToolCalls";
    public const string NativeStructuredOutput = "nativeStructuredOutput";
    public const string ServerSideWebSearch = "serverSideWebSearch";
    public const string DefersColdTools = "defersColdTools";
    public const string MaxTools = "maxTools";
    public const string ExtendedCacheTtl = "extendedCacheTtl";
    public const string SearchesDeferredTools = "searchesDeferredTools";
    public const string ImagesPerRequest = "imagesPerRequest";
    public const string ImagesVoidTrailingCheckpoint = "imagesVoidTrailingCheckpoint";
    public const string PrewarmShortensFirstToken = "prewarmShortensFirstToken";
    public const string RequestTokenCeiling = "requestTokenCeiling";
    public const string Probe = "probe";
    public const string Latency = "latency";
    public const string Effort = "effort";
    public const string FirstTextMs = "firstTextMs";
    public const string TextGapMs = "textGapMs";
    public const string Rates = "rates";
    public const string Input = "input";
    public const string Output = "output";
    public const string CacheRead = "cacheRead";
    public const string CacheWrite = "cacheWrite";
    public const string CacheWrite1h = "cacheWrite1h";
    public const string PerImage = "perImage";
    public const string PerCall = "perCall";
    public const string LongContext = "longContext";
    public const string ThresholdPromptTokens = "thresholdPromptTokens";

    // --- snapshot ---

    /// <summary>
    /// A whole snapshot: its <c>source</c> and <c>loadedAt</c> beside the rows, and the
    /// services section.
    /// </summary>
    public static JsonObject Write(LineupSnapshot snapshot)
    {
        var document = WriteLevels(snapshot);
        document[Services] = WriteServices(snapshot.Services);
        return document;
    }

    /// <summary>
    /// A snapshot's version, source, load time and level rows, without its services section.
    /// </summary>
    public static JsonObject WriteLevels(LineupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new JsonObject
        {
            [Version] = snapshot.Version,
            [Source] = LineupVersions.Token(snapshot.Source),
            [LoadedAt] = snapshot.LoadedAt.ToUnixTimeMilliseconds(),
            [Models] = WriteRows(snapshot.Rows),
        };
    }

    /// <summary>The services section: one entry per service registration.</summary>
    public static JsonArray WriteServices(IReadOnlyList<ServiceRegistration> services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new JsonArray([.. services.Select(WriteService)]);
    }

    /// <summary>One service as the wire spells it: the service, the model that runs on it, its deployment, protocol, endpoint and rates, and its latency and effort when declared.</summary>
    public static JsonObject WriteService(ServiceRegistration row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var node = new JsonObject
        {
            [Service] = ModelServices.Token(row.Service),
            [ModelId] = row.ModelId,
            [Deployment] = row.Deployment,
            [Protocol] = row.Protocol.ToString(),
            [Endpoint] = WriteEndpoint(row.Binding),
            [Rates] = WriteRates(row.Rates),
        };
        // A declared latency is written in whole milliseconds; an undeclared one is omitted.
        if (row.Latency is { } latency)
        {
            node[Latency] = new JsonObject
            {
                [FirstTextMs] = (long)latency.FirstText.TotalMilliseconds,
                [TextGapMs] = (long)latency.TextGap.TotalMilliseconds,
            };
        }
        if (row.Effort is { } effort)
        {
            node[Effort] = effort;
        }
        // Effort is written verbatim and read back through Text, which trims it, so surrounding
        // whitespace doesn't survive a round trip.
        return node;
    }

    /// <summary>
    /// Reads a snapshot's services section, validated. A document that omits the section
    /// answers <see cref="ModelRegistry.DefaultServices"/>, so a cached lineup written
    /// before a snapshot shipped it still boots.
    /// </summary>
    public static IReadOnlyList<ServiceRegistration> ReadServices(JsonNode? node, string origin) =>
        node is JsonArray array
            ? ModelRegistry.ValidatedServices([.. array.Select((row, index) => ReadService(row, origin, index))])
            : ModelRegistry.DefaultServices;

    private static ServiceRegistration ReadService(JsonNode? node, string origin, int index)
    {
        if (node is not JsonObject row)
        {
            throw new LineupWireFault(origin, $"{At(index)} is not an object, and each entry is one service row");
        }
        ModelService service = ModelServices.Parse(Text(row, Service, origin, index));
        string modelId = Text(row, ModelId, origin, index)
            ?? throw new LineupWireFault(origin, $"{At(index)} declares no modelId");
        EndpointBinding binding = ReadEndpoint(row, origin, index);
        return new ServiceRegistration(
            service,
            modelId,
            Text(row, Deployment, origin, index) ?? modelId,
            ParseEnum<ModelProtocol>(Text(row, Protocol, origin, index), Protocol, origin, index),
            binding.Kind,
            ReadRates(row[Rates] as JsonObject, modelId, origin, index)
                ?? throw new LineupWireFault(origin, $"{At(index)} publishes no 'rates', and a service row is priced on the axis it bills on before it may be published"),
            binding.BaseUrl,
            binding.SecretName,
            ReadLatency(row[Latency] as JsonObject, origin, index),
            Text(row, Effort, origin, index));
    }

    private static ServiceLatency? ReadLatency(JsonObject? node, string origin, int index)
    {
        if (node is null)
        {
            return null;
        }
        TimeSpan Measured(string key) => TimeSpan.FromMilliseconds(
            Number(node, key, origin, index)
                ?? throw new LineupWireFault(origin,
                    $"{At(index)}.latency.{key} is required: a declared latency names both how long the route takes to its first text and the longest gap between texts, in milliseconds"));
        // Both measures are required once a latency object is present; only the whole object may
        // be omitted.
        return new ServiceLatency(Measured(FirstTextMs), Measured(TextGapMs));
    }

    public static JsonArray WriteRows(IReadOnlyList<ModelRegistration> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return new JsonArray([.. rows.Select(WriteRow)]);
    }

    public static JsonObject WriteRow(ModelRegistration row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var node = new JsonObject
        {
            [Tier] = VellafenModelIds.TierToken(row.Tier),
            [ModelId] = row.ModelId,
            [Deployment] = row.Deployment,
            [Protocol] = row.Protocol.ToString(),
            [Endpoint] = WriteEndpoint(row.Binding),
            [MinPlanRank] = row.MinPlanRank,
            [Billing] = row.Billing.ToString(),
            [Capabilities] = WriteCapabilities(row.Capabilities),
            // Always present: a row with no card of its own writes the card its model id
            // requires.
            [Rates] = WriteRates(row.Rates ?? QuotaBasis.RequiredFor(row.ModelId)),
        };
        if (row.Failover is { Count: > 0 } list)
        {
            node[Failover] = WriteFailover(list);
        }
        if (row.InferenceProfile is { Length: > 0 } profile)
        {
            node[InferenceProfile] = profile;
        }
        if (WriteEffortByHop(row.EffortByHop) is { } hops)
        {
            node[EffortByHop] = hops;
        }
        return node;
    }

    /// <summary>
    /// The rows with every rate card that equals the card published for the row's model id
    /// emptied, so only cards that differ from the published one are written. An emptied
    /// row answers to the published card again on read.
    /// </summary>
    public static IReadOnlyList<ModelRegistration> WithoutRatesTheCardAlreadyPublishes(
        IReadOnlyList<ModelRegistration> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Compared by value against the published card; a row whose card matches is written with
        // rates emptied, and ReadRow fills the published card back in, so the round trip restores
        // the same card while the document carries only overrides.
        return [.. rows.Select(row => row.Rates is { } rates && rates == QuotaBasis.Published(row.ModelId)
            ? row with { Rates = null }
            : row)];
    }

    private static JsonObject? WriteEffortByHop(IReadOnlyDictionary<ModelHop, string>? effortByHop)
    {
        // Null and empty both omit the key, matching the reader, which answers null for either.
        if (effortByHop is null || effortByHop.Count == 0)
        {
            return null;
        }
        var node = new JsonObject();
        // Walked in declared hop order, so the document is byte-stable across machines.
        foreach (var hop in Enum.GetValues<ModelHop>())
        {
            if (effortByHop.TryGetValue(hop, out var rung))
            {
                node[HopPolicy.TokenOf(hop)] = rung;
            }
        }
        return node;
    }

    private static IReadOnlyDictionary<ModelHop, string>? ReadEffortByHop(JsonObject? node, string origin, int index)
    {
        if (node is null)
        {
            return null;
        }
        var parsed = new Dictionary<ModelHop, string>();
        foreach (var (token, value) in node)
        {
            if (!HopPolicy.TryReadToken(token, out var hop))
            {
                throw new LineupWireFault(origin,
                    $"{At(index)}.effortByHop names '{token}', which is not a hop this product takes. "
                    + $"Known hops: {HopPolicy.KnownTokens}. An override on a hop nothing runs is an override that silently never applies.");
            }
            // GetValue throws for a non-string value rather than raising a LineupWireFault, so a
            // numeric rung surfaces as a different exception. A repeated hop token keeps the last
            // value.
            parsed[hop] = value?.GetValue<string>()
                ?? throw new LineupWireFault(origin, $"{At(index)}.effortByHop.{token} declares no rung.");
        }
        // An empty object reads as no overrides at all, the same as the writer's omission of an
        // empty map.
        return parsed.Count == 0 ? null : parsed;
    }

    private static string HopToken(ModelHop hop) => hop.ToString();

    private static JsonArray WriteFailover(IReadOnlyList<ModelRoute> failover) => new([
        .. failover.Select(route => (JsonNode)new JsonObject
        {
            [Deployment] = route.Deployment,
            [Endpoint] = WriteEndpoint(route.Binding),
        }),
    ]);

    private static IReadOnlyList<ModelRoute>? ReadFailover(JsonObject row, string origin, int index)
    {
        // The retired key is refused even when failover is also present, so an old document can't
        // have its single fallback silently dropped.
        if (row[RetiredFallbackDeployment] is not null)
        {
            throw new LineupWireFault(origin,
                $"{At(index)}.{RetiredFallbackDeployment} is retired: a level lists every deployment "
                + $"it fails over to, in order, under '{Failover}', each with its own "
                + $"{Deployment} and {Endpoint}, so a backup on another account is expressible and "
                + "one this build cannot honour is refused rather than ignored");
        }
        return row[Failover] is null
            ? null
            : row[Failover] is JsonArray array
                ? [.. array.Select((route, _) => ReadRoute(route, origin, index))]
                : throw new LineupWireFault(origin,
                    $"{At(index)}.{Failover} must be an array of routes, tried in the order listed");
    }

    private static ModelRoute ReadRoute(JsonNode? node, string origin, int index)
    {
        if (node is not JsonObject route)
        {
            throw new LineupWireFault(origin, $"{At(index)}.{Failover} holds an entry that is not a route");
        }
        string deployment = Text(route, Deployment, origin, index)
            ?? throw new LineupWireFault(origin, $"{At(index)}.{Failover} names a route with no {Deployment}");
        // A route must name its endpoint; one without is a fault rather than a default.
        if (route[Endpoint] is null)
        {
            throw new LineupWireFault(origin,
                $"{At(index)}.{Failover} names '{deployment}' with no {Endpoint}");
        }
        return new ModelRoute(deployment, ReadEndpoint(route, origin, index));
    }

    /// <summary>
    /// An endpoint as a bare kind when the binding is the environment's default, as an
    /// object when a base URL or a secret name is attached.
    /// </summary>
    private static JsonNode WriteEndpoint(EndpointBinding binding)
    {
        if (binding.IsEnvironmentDefault)
        {
            // The bare string form is chosen only for the environment default, so the reader's
            // bare-kind path always gives back a default binding.
            return JsonValue.Create(binding.Kind.ToString())!;
        }
        var node = new JsonObject { [Kind] = binding.Kind.ToString() };
        if (binding.BaseUrl is { Length: > 0 } baseUrl)
        {
            node[BaseUrl] = baseUrl;
        }
        if (binding.SecretName is { Length: > 0 } secretName)
        {
            node[SecretName] = secretName;
        }
        return node;
    }

    /// <summary>
    /// An endpoint as either spelling of it, the bare kind or the object. The base URL and
    /// the secret name of the object form are each optional.
    /// </summary>
    private static EndpointBinding ReadEndpoint(JsonObject row, string origin, int index)
    {
        if (row[Endpoint] is not JsonObject node)
        {
            return EndpointBinding.Default(ParseEnum<ModelEndpoint>(Text(row, Endpoint, origin, index), Endpoint, origin, index));
        }
        var kind = ParseEnum<ModelEndpoint>(
            Text(node, Kind, origin, index),
            "endpoint.kind",
            origin,
            index);
        string? baseUrl = Text(node, BaseUrl, origin, index);
        string? secretName = Text(node, SecretName, origin, index);
        // Only a non-empty base URL is checked. Text already turns a blank string into a fault, so
        // an empty URL never reaches this point.
        if (baseUrl is { Length: > 0 } url)
        {
            // Checked cheaply here so a typo is reported once, as a fault on this document,
            // rather than as a transport error from every turn the lineup served afterwards.
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                throw new LineupWireFault(origin,
                    $"{At(index)}.endpoint.baseUrl is not an absolute URL, so nothing could be sent to it and every turn on this level would fail at the wire rather than at the lineup");
            }
        }
        return new EndpointBinding(kind, baseUrl, secretName);
    }

    /// <summary>
    /// Writes <see cref="ModelCapabilities"/> as facts, with the request token ceiling only
    /// when one is set.
    /// </summary>
    private static JsonObject WriteCapabilities(ModelCapabilities capabilities)
    {
        var node = new JsonObject
        {
            [ContextWindowTokens] = capabilities.ContextWindowTokens,
            [MaxOutputTokens] = capabilities.MaxOutputTokens,
            [Reasoning] = capabilities.Reasoning.ToString(),
            [EffortFloor] = capabilities.EffortFloor,
            [EffortCeiling] = capabilities.EffortCeiling,
            [Caching] = capabilities.Caching.ToString(),
            [Documents] = capabilities.Documents.ToString(),
            [Images] = capabilities.Images,
            [ParallelToolCalls] = capabilities.ParallelToolCalls,
            [NativeStructuredOutput] = capabilities.NativeStructuredOutput,
            [ServerSideWebSearch] = capabilities.ServerSideWebSearch,
            [DefersColdTools] = capabilities.DefersColdTools,
            [MaxTools] = capabilities.MaxTools,
            [ExtendedCacheTtl] = capabilities.ExtendedCacheTtl,
            [SearchesDeferredTools] = capabilities.SearchesDeferredTools,
            [ImagesPerRequest] = capabilities.ImagesPerRequest,
            [ImagesVoidTrailingCheckpoint] = capabilities.ImagesVoidTrailingCheckpoint,
            [PrewarmShortensFirstToken] = capabilities.PrewarmShortensFirstToken,
        };
        if (capabilities.RequestTokenCeiling is { } ceiling)
        {
            node[RequestTokenCeiling] = ceiling;
        }
        return node;
    }

    /// <summary>
    /// A rate card as the catalog publishes it: every axis in dollars per million tokens
    /// (per image and per call for those two axes), with the long-context tier when the
    /// card has one.
    /// </summary>
    private static JsonObject WriteRates(ModelRates rates)
    {
        var node = new JsonObject
        {
            [Input] = Dollars(rates.InputPerMillion),
            [Output] = Dollars(rates.OutputPerMillion),
            [CacheRead] = Dollars(rates.CacheReadPerMillion),
            [CacheWrite] = Dollars(rates.CacheWritePerMillion),
            [CacheWrite1h] = Dollars(rates.CacheWrite1hPerMillion),
            [PerImage] = Dollars(rates.PerImage),
            [PerCall] = Dollars(rates.PerCall),
        };
        if (rates.LongContext is { } longContext)
        {
            node[LongContext] = new JsonObject
            {
                [ThresholdPromptTokens] = longContext.ThresholdPromptTokens,
                [Rates] = WriteRates(longContext.Rates),
            };
        }
        return node;
    }

    /// <summary>
    /// Cards hold whole microdollars per unit, so 3_000_000 is written as 3 dollars and 250_000 as
    /// 0.25.
    /// </summary>
    private static decimal Dollars(long microdollars) => microdollars / 1_000_000m;

    /// <summary>
    /// Reads the full snapshot envelope back, the other direction of
    /// <see cref="Write(LineupSnapshot)"/>. Rows are validated, so what comes back holds
    /// only what the compiled registry proved safe to submit.
    /// </summary>
    public static LineupSnapshot ReadSnapshot(string json, string origin)
    {
        if (Parse(json, origin) is not JsonObject node)
        {
            throw new LineupWireFault(origin, "the document is not a JSON object");
        }
        if (Number(node, Version, origin, index: -1) is not { } version)
        {
            throw new LineupWireFault(origin, "it names no lineup version");
        }
        var source = ParseSource(Text(node, Source, origin, index: -1), origin);
        if (node[Models] is not JsonArray rows)
        {
            throw new LineupWireFault(origin, "it names no array of level rows");
        }
        // A missing, zero or negative load time falls back to the moment of reading, so a snapshot
        // written without one reads as freshly loaded rather than as loaded at the Unix epoch.
        var loadedAt = Number(node, LoadedAt, origin, index: -1) is { } millis && millis > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(millis)
            : DateTimeOffset.UtcNow;
        return new LineupSnapshot(
            (int)version,
            ModelRegistry.Validated([.. rows.Select((row, index) => ReadRow(row, origin, index))]),
            source,
            loadedAt,
            ReadServices(node[Services], origin));
    }

    /// <summary>
    /// Reads a candidate lineup document: its level rows, its services section and its
    /// optional <c>probe</c> flag. The rows are not validated here.
    /// </summary>
    public static (IReadOnlyList<ModelRegistration> Rows, IReadOnlyList<ServiceRegistration> Services, bool Probe)
        ReadCandidate(string json, string origin)
    {
        if (Parse(json, origin) is not JsonObject node)
        {
            throw new LineupWireFault(origin, "the candidate is not a JSON object");
        }
        if (node[Models] is not JsonArray rows)
        {
            throw new LineupWireFault(origin, $"it declares no '{Models}' array of level rows");
        }
        return (
            [.. rows.Select((row, index) => ReadRow(row, origin, index))],
            ReadServices(node[Services], origin),
            Flag(node, Probe, origin, index: -1) ?? false);
    }

    /// <summary>
    /// Reads a document that is just the rows: no version, no source, no load time.
    /// </summary>
    public static IReadOnlyList<ModelRegistration> ReadRows(string json, string origin)
    {
        if (Parse(json, origin) is not JsonArray rows)
        {
            throw new LineupWireFault(origin,
                "it must be a JSON array of level rows, one per level the picker can show");
        }
        return [.. rows.Select((row, index) => ReadRow(row, origin, index))];
    }

    private static JsonNode? Parse(string json, string origin)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new LineupWireFault(origin, "it is empty");
        }
        try
        {
            return JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new LineupWireFault(origin, "it is not valid JSON", error);
        }
    }

    private static ModelRegistration ReadRow(JsonNode? node, string origin, int index)
    {
        if (node is not JsonObject row)
        {
            throw new LineupWireFault(origin, $"{At(index)} is not an object, and each entry is one level row");
        }
        // ParseTier answers null for an unknown or missing tier, and the message lists every token
        // the writer could have produced.
        var tier = VellafenModelIds.ParseTier(Text(row, Tier, origin, index))
            ?? throw new LineupWireFault(origin,
                $"{At(index)} names no known level in {Tier}. Use one of: "
                + string.Join(", ", Enum.GetValues<ModelTier>().Select(VellafenModelIds.TierToken)));
        string modelId = Text(row, ModelId, origin, index)
            ?? throw new LineupWireFault(origin, $"{At(index)} declares no modelId");
        var protocol = ParseEnum<ModelProtocol>(Text(row, Protocol, origin, index), Protocol, origin, index);
        // The plan floor, the capability set and the billing mode a row leaves out are taken
        // from the compiled registry's template for the row; with no template, the row must
        // declare them itself.
        var template = TemplateFor(tier, protocol);
        // The binding rides on the row either as a bare kind or as an object; both spellings
        // are read through ReadEndpoint so the bare form can never drift from the object form.
        var binding = ReadEndpoint(row, origin, index);
        int minPlanRank = Number(row, MinPlanRank, origin, index) is { } rank
            ? (int)rank
            : template?.MinPlanRank ?? throw UnshippedField(tier, modelId, MinPlanRank, origin, index);
        // A row that omits a single fact with no template faults, naming that fact, not the whole
        // capabilities block.
        ModelCapabilities capabilities = ReadCapabilities(row[Capabilities] as JsonObject, template?.Capabilities, tier, modelId, origin, index);
        // A row with no card of its own bills what is published for its model id.
        ModelRates? rates = row[Rates] is JsonObject rateNode
            ? ReadRates(rateNode, modelId, origin, index)
            : QuotaBasis.Published(modelId);
        var billing = row[Billing] is not null
            ? ParseEnum<BillingMode>(Text(row, Billing, origin, index), Billing, origin, index)
            : (template?.Billing ?? throw UnshippedField(tier, modelId, Billing, origin, index));
        return new ModelRegistration(
            tier,
            modelId,
            // A level that serves under its own name omits the deployment.
            Text(row, Deployment, origin, index) ?? modelId,
            protocol,
            binding.Kind,
            minPlanRank,
            capabilities,
            rates,
            billing,
            binding.BaseUrl,
            binding.SecretName,
            ReadFailover(row, origin, index),
            Text(row, InferenceProfile, origin, index),
            ReadEffortByHop(row[EffortByHop] as JsonObject, origin, index));
    }

    private static ModelRegistration? TemplateFor(ModelTier tier, ModelProtocol protocol) =>
        ModelRegistry.Default.FirstOrDefault(row => row.Tier == tier && row.Protocol == protocol);

    private static LineupWireFault UnshippedField(
        ModelTier tier, string modelId, string field, string origin, int index) =>
        new(origin,
            $"{At(index)} declares '{modelId}' at the {VellafenModelIds.TierToken(tier)} level, which the "
            + "compiled lineup serves on that wire, and leaves out '" + field + "'. A level the code has "
            + "never shipped on a wire it has never spoken declares every field itself: inheriting "
            + "from a level on another wire would give it that wire's caching and reasoning control, and "
            + "send a request the model rejects");

    /// <summary>
    /// A <c>rates</c> block as the wire spells it, in dollars per million tokens. Input and
    /// output are required; any other axis left out charges nothing. Omitting <c>rates</c>
    /// entirely answers the card published for the model id, which may be <c>null</c>.
    /// </summary>
    private static ModelRates? ReadRates(JsonObject? node, string modelId, string origin, int index)
    {
        if (node is null)
        {
            return QuotaBasis.Published(modelId);
        }
        // FromDollars is handed the dollars the wire spells. Axes left out cost zero, while input
        // and output must be present.
        var rates = QuotaBasis.FromDollars(
            RequiredRate(node, Input, origin, index),
            RequiredRate(node, Output, origin, index),
            Rate(node, CacheRead, origin, index) ?? 0m,
            Rate(node, CacheWrite, origin, index) ?? 0m,
            Rate(node, CacheWrite1h, origin, index) ?? 0m,
            Rate(node, PerImage, origin, index) ?? 0m,
            Rate(node, PerCall, origin, index) ?? 0m);
        return node[LongContext] is JsonObject longNode
            ? rates with { LongContext = ReadLongContext(longNode, modelId, origin, index) }
            : rates;
    }

    private static LongContextRates ReadLongContext(JsonObject node, string modelId, string origin, int index)
    {
        long threshold = Number(node, ThresholdPromptTokens, origin, index)
            ?? throw new LineupWireFault(origin,
                $"{At(index)}.rates.{LongContext}.{ThresholdPromptTokens} is required: a second rate tier "
                + "prices a turn only above a prompt size, and a tier with no threshold would either "
                + "price every turn dearer or none of them");
        // Zero is refused as well, because a threshold of 0 would price every turn at the dearer
        // tier.
        if (threshold <= 0)
        {
            throw new LineupWireFault(origin,
                $"{At(index)}.rates.{LongContext}.{ThresholdPromptTokens} must be a positive number of prompt tokens");
        }
        var rates = ReadRates(node[Rates] as JsonObject, modelId, origin, index)
            ?? throw new LineupWireFault(origin,
                $"{At(index)}.rates.{LongContext}.{Rates} is required: the dearer tier names every axis it charges");
        // Nesting is refused so a card holds exactly one threshold, the depth that WriteRates
        // writes.
        if (rates.LongContext != null)
        {
            throw new LineupWireFault(origin,
                $"{At(index)}.rates.{LongContext} declares a tier of its own, and a rate card has one threshold per level");
        }
        return new LongContextRates(threshold, rates);
    }

    // A level that names its own rate card names both the input and the output axis.
    private static decimal RequiredRate(JsonObject node, string key, string origin, int index) =>
        Rate(node, key, origin, index)
        ?? throw new LineupWireFault(origin,
            $"{At(index)}.rates.{key} is required: a level that names its own rates names what a "
            + "token costs on both axes, in dollars per million tokens");

    private static decimal? Rate(JsonObject node, string key, string origin, int index)
    {
        if (node[key] is not JsonValue value)
        {
            return null;
        }
        // TryGetValue fails for strings and for numbers outside decimal, and both become this
        // fault, as a negative rate does.
        return value.TryGetValue<decimal>(out var rate) && rate >= 0m
            ? rate
            : throw new LineupWireFault(origin,
                $"{At(index)}.rates.{key} must be a non-negative number of dollars per million tokens");
    }

    private static ModelCapabilities ReadCapabilities(JsonObject? node, ModelCapabilities? inherited, ModelTier tier, string modelId, string origin, int index)
    {
        // `inherited` is the template's capability set; a fact the row leaves out is taken
        // from it, and with no template every such fact must be declared.
        if (node is null)
        {
            if (inherited is null)
            {
                throw UnshippedField(tier, modelId, Capabilities, origin, index);
            }
            // An inherited set never carries the template's request token ceiling.
            return inherited with { RequestTokenCeiling = null };
        }
        int ReadNumber(string key, Func<ModelCapabilities, int> declared) =>
            Number(node, key, origin, index) is { } number
                ? (int)number
                : inherited is not null
                    ? declared(inherited)
                    : throw UnshippedField(tier, modelId, key, origin, index);
        TEnum ReadEnum<TEnum>(string key, Func<ModelCapabilities, TEnum> declared) where TEnum : struct, Enum =>
            node[key] is null
                ? inherited is not null
                    ? declared(inherited)
                    : throw UnshippedField(tier, modelId, key, origin, index)
                : ParseEnum<TEnum>(Text(node, key, origin, index), key, origin, index);
        string ReadString(string key, Func<ModelCapabilities, string> declared) =>
            Text(node, key, origin, index)
                ?? (inherited is not null
                    ? declared(inherited)
                    : throw UnshippedField(tier, modelId, key, origin, index));
        bool ReadFlag(string key, Func<ModelCapabilities, bool> declared) =>
            Flag(node, key, origin, index)
            ?? (inherited is not null
                ? declared(inherited)
                : throw UnshippedField(tier, modelId, key, origin, index));
        return new ModelCapabilities(
            ReadNumber(ContextWindowTokens, caps => caps.ContextWindowTokens),
            ReadNumber(MaxOutputTokens, caps => caps.MaxOutputTokens),
            ReadEnum<ReasoningControl>(Reasoning, caps => caps.Reasoning),
            ReadString(EffortFloor, caps => caps.EffortFloor),
            ReadString(EffortCeiling, caps => caps.EffortCeiling),
            ReadEnum<CachingControl>(Caching, caps => caps.Caching),
            ReadEnum<DocumentSupport>(Documents, caps => caps.Documents),
            ReadFlag(Images, caps => caps.Images),
            ReadFlag(ParallelToolCalls, caps => caps.ParallelToolCalls),
            ReadFlag(NativeStructuredOutput, caps => caps.NativeStructuredOutput),
            ReadFlag(ServerSideWebSearch, caps => caps.ServerSideWebSearch),
            ReadFlag(DefersColdTools, caps => caps.DefersColdTools),
            ReadNumber(MaxTools, caps => caps.MaxTools),
            ReadFlag(ExtendedCacheTtl, caps => caps.ExtendedCacheTtl),
            Flag(node, SearchesDeferredTools, origin, index) ?? false,
            (int)(Number(node, ImagesPerRequest, origin, index)
                ?? inherited?.ImagesPerRequest ?? 20),
            Flag(node, ImagesVoidTrailingCheckpoint, origin, index) ?? false,
            Flag(node, PrewarmShortensFirstToken, origin, index) ?? inherited?.PrewarmShortensFirstToken ?? false,
            Number(node, RequestTokenCeiling, origin, index) is { } ceiling ? (int)ceiling : null);
    }

    /// <summary>The text a string value read as, or <c>null</c> when the key is absent; an empty or non-string value is a fault.</summary>
    private static string? Text(JsonObject row, string key, string origin, int index)
    {
        if (row[key] is not JsonValue value)
        {
            return null;
        }
        // A present value that is not a string, or is only whitespace, is a fault. An explicit
        // JSON null is not a JsonValue, so it reads as absent.
        return value.TryGetValue<string>(out var text)
            && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : throw new LineupWireFault(origin, $"{At(index)}.{key} must be a non-empty string");
    }

    /// <summary>An Int64 value as written, or <c>null</c> when the key is absent; a number that does not fit, or is not a number, is a fault.</summary>
    private static long? Number(JsonObject row, string key, string origin, int index)
    {
        if (row[key] is not JsonValue value)
        {
            return null;
        }
        // A fractional or out-of-range number fails TryGetValue, so 1.5 is a fault rather than
        // being rounded.
        return value.TryGetValue<long>(out var number)
            ? number
            : throw new LineupWireFault(origin, $"{At(index)}.{key} must be an integer");
    }

    /// <summary>A boolean value as written, or <c>null</c> when the key is absent.</summary>
    private static bool? Flag(JsonObject row, string key, string origin, int index)
    {
        if (row[key] is not JsonValue value)
        {
            return null;
        }
        return value.TryGetValue<bool>(out var flag)
            ? flag
            : throw new LineupWireFault(origin, $"{At(index)}.{key} must be true or false");
    }

    /// <summary>
    /// A negative index marks a fault on the document's top level rather than on a row.
    /// </summary>
    private static string At(int index) => index < 0 ? "the lineup" : $"row {index}";

    /// <summary>
    /// A snapshot's <c>source</c> token back to its enum, by the same spelling the wire writes
    /// (<see cref="LineupVersions.Token"/>).
    /// </summary>
    private static LineupSource ParseSource(string? token, string origin)
    {
        foreach (var source in Enum.GetValues<LineupSource>())
        {
            // Matched case-insensitively against the writer's own token, so reading and writing
            // can't disagree on spelling. A null token matches no source and reports as empty.
            if (string.Equals(LineupVersions.Token(source), token, StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }
        }
        throw new LineupWireFault(origin, $"it names {token}, which is no lineup source");
    }

    /// <summary>
    /// Parses a wire token into the catalog's enum. Case-insensitive and ignoring hyphens and
    /// underscores, so a document may write <c>anthropic</c>, <c>Anthropic</c> or the enum's
    /// own spelling, but an unknown token is a fault naming the accepted values rather than a
    /// default.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? token, string key, string origin, int index)
        where TEnum : struct, Enum
    {
        // A null token normalizes to an empty string, which no enum name matches, so a missing
        // value is a fault here rather than a default. Hyphens and underscores are dropped before
        // the match, so "cache-read" and "cache_read" both match a member spelled CacheRead.
        var normalized = (token ?? "").Replace("-", "").Replace("_", "");
        // Enum.TryParse also accepts numeric strings such as "7"; the IsDefined check refuses
        // numbers that name no member, so a bare integer can't slip in an undefined value.
        return Enum.TryParse<TEnum>(normalized, ignoreCase: true, out var value) && Enum.IsDefined(value)
            ? value
            : throw new LineupWireFault(
                origin,
                $"{At(index)}.{key} is {token}, which is not one of: "
                + string.Join(", ", Enum.GetNames<TEnum>()));
    }
}
