using Vellafen.ContextPipeline;
using Vellafen.FeatureEngine;

namespace Vellafen.Shared;

/// <summary>
/// The correspondence between a tier (what the user picks) and a model (what
/// answers), as data instead of a switch in code.
///
/// <para>This is the control surface for swapping a model: a change here is a
/// rule change, and the compiler has nothing to say about whether the
/// consequences were thought through. Two things follow from rows being data:</para>
/// <list type="number">
///   <item>Removing a model cannot silently shrink every level on it, because
///   <see cref="Validated"/> refuses a lineup that leaves a level unserved or
///   one that has no floor under it.</item>
///   <item>The cost of a turn is defined by what the model actually is, not by
///   which level it claims to belong to.</item>
/// </list>
///
/// <para>Rows are a runtime lineup, resolved once per process at first use and
/// served through <see cref="Current"/> until <see cref="Swap"/> publishes
/// another.</para>
/// </summary>
public static partial class ModelRegistry
{
    /// <summary>
    /// Environment variable that replaces the lineup wholesale with a JSON
    /// array of rows (<see cref="ModelLineupWire"/>). There is no file on disk:
    /// configuration arrives by environment.
    /// </summary>
    public const string OverrideEnvKey = "VELLAFEN_MODEL_REGISTRY";

    /// <summary>
    /// This table must stay declared above Default and DefaultServices. Static initializers run in
    /// textual order, and both of those are validated while they initialize, which reads this table
    /// through ProtocolsFor. Moved below them, it would still be null when they are validated.
    /// </summary>
    private static readonly IReadOnlyDictionary<ModelEndpoint, ModelProtocol[]> ProtocolsByEndpoint =
        new Dictionary<ModelEndpoint, ModelProtocol[]>
        {
            [ModelEndpoint.AzureFoundry] = [ModelProtocol.OpenAiResponses],
            [ModelEndpoint.AwsBedrock] = [ModelProtocol.AnthropicMessages],
            // Anthropic's own Messages API. ModelVendor sanctions Anthropic on
            // exactly this host and Bedrock, and lists no other — so a row
            // declaring AnthropicMessages anywhere else is refused.
            [ModelEndpoint.AnthropicDirect] = [ModelProtocol.AnthropicMessages],
            [ModelEndpoint.OpenAiDirect] = [ModelProtocol.OpenAiResponses],
            // Chat Completions — the de-facto open standard. Deliberately open:
            // which host actually serves it is the operator's whole point, so
            // no vendor constraint applies on this wire.
            [ModelEndpoint.OpenAiCompatible] = [ModelProtocol.OpenAiChatCompletions],
            // Also Chat Completions, and never reaching any Vellafen backend.
            // The customer's own toolchain makes the request to a model
            // serving on their machine. This is the first value that changes
            // what Vellafen will do rather than what it will let reach it.
            [ModelEndpoint.CustomerLocal] = [ModelProtocol.OpenAiChatCompletions],
        };

    /// <summary>
    /// Environment variable naming the endpoints this environment may reach;
    /// a lineup with a row on any other is refused.
    /// </summary>
    public const string AllowedEndpointsEnvKey = "VELLAFEN_ALLOWED_ENDPOINTS";

    /// <summary>
    /// Every endpoint the protocol is sanctioned for, derived from
    /// <see cref="ProtocolsByEndpoint"/> — the same table the lineup validator
    /// reads, so the two cannot disagree about a host being sanctioned,
    /// including the client-served one.
    /// </summary>
    public static IReadOnlyList<ModelEndpoint> SanctionedEndpointsFor(ModelProtocol protocol) =>
        ProtocolsByEndpoint
            .Where(pair => pair.Value.Contains(protocol))
            .Select(pair => pair.Key)
            .ToArray();

    /// <summary>
    /// The service registry a snapshot is checked against before it may serve.
    /// <para>A service is one model reached on the platform's behalf, wired
    /// through its own row rather than a user-picked level. It is checked on
    /// the same terms a level is: a row on a host this environment may not
    /// reach or the protocol is not sanctioned for, a row with no deployment
    /// to address, a row priced at zero, and a row declaring what its service
    /// cannot honour are all refused before the registry serves.</para>
    /// </summary>
    public static IReadOnlyList<ServiceRegistration> ValidatedServices(
        IReadOnlyList<ServiceRegistration> services, AllowedEndpoints? allowed = null)
    {
        // Duplicates are refused before any row is inspected. Because of that, the later
        // FirstOrDefault lookups for a service can never pick one of two rows.
        ArgumentNullException.ThrowIfNull(services);
        var allowedEndpoints = allowed ?? AllowedEndpoints.FromEnvironment();

        // A second row of a service is not a choice an edge may make. Edges ask
        // for a service by name and follow whatever the lineup answers (see
        // ModelServices), and the registry is the one layer that already knows
        // which rows exist.
        foreach (var duplicated in services
            .GroupBy(row => row.Service)
            .Where(group => group.Count() > 1))
        {
            throw new LineupRefused(
                $"The lineup declares {duplicated.Count()} {ModelServices.Token(duplicated.Key)} rows " +
                $"([{string.Join(", ", duplicated.Select(row => row.Deployment))}]). An edge asks the lineup for its " +
                "service by name and takes the answer, so a second row is a model that would be served on some turns and not others with nothing naming which.");
        }

        // The checks run in a fixed order, and the first failing one throws. A row with several
        // faults reports only the earliest of them.
        foreach (var row in services)
        {
            if (!allowedEndpoints.Permits(row.Endpoint))
            {
                throw new LineupRefused(
                    $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' is declared on {row.Endpoint}, " +
                    $"which this environment may not reach: {AllowedEndpointsEnvKey} permits {allowedEndpoints.Describe()}. " +
                    "An edge reaches a host on the same terms a level does.");
            }

            if (string.IsNullOrWhiteSpace(row.Deployment))
            {
                throw new LineupRefused(
                    $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' declares no deployment name, so " +
                    "its endpoint has nothing to address.");
            }

            // Web search is checked before the general endpoint-and-protocol check. A web-search
            // row on another wire therefore gets this specific reason, even if its endpoint would
            // also reject that wire.
            if (row.Service is ModelService.WebSearch && row.Protocol != ModelProtocol.OpenAiResponses)
            {
                throw new LineupRefused(
                    $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' is declared on {row.Protocol}. Web " +
                    "search runs as the provider's server-side web_search tool, and only the " +
                    $"{ModelProtocol.OpenAiResponses} wire carries it.");
            }

            if (!ProtocolsFor(row.Endpoint).Contains(row.Protocol))
            {
                throw new LineupRefused(
                    $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' is declared on {row.Endpoint} " +
                    $"speaking {row.Protocol}, which that endpoint does not serve. {row.Protocol} is served " +
                    $"from [{string.Join(", ", SanctionedEndpointsFor(row.Protocol))}] and nowhere else.");
            }

            // The vendor is detected from either the model id or the deployment name. A row that
            // hides the vendor behind a neutral id but a vendor-named deployment is still held to
            // the vendor's hosts.
            if (ModelVendor.NamesAnthropic(row.ModelId) || ModelVendor.NamesAnthropic(row.Deployment))
            {
                if (row.Protocol != ModelProtocol.AnthropicMessages ||
                    !ModelVendor.AnthropicEndpoints.Contains(row.Endpoint))
                {
                    throw new LineupRefused(
                        $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' names the Anthropic vendor " +
                        $"but is declared as {row.Protocol} on {row.Endpoint}. Which host may serve a vendor is " +
                        $"a standing platform constraint, and an edge is not an exemption from it.");
                }
            }

            // A service bills per call, and an edge meters a request for
            // nothing at all when its row carries no positive rate on the axis
            // it bills on. A service is binding in the snapshot like a tier, so
            // it is priced before it may be published rather than after.
            if (row.BilledRate <= 0)
            {
                throw new LineupRefused(
                    $"The {ModelServices.Token(row.Service)} row '{row.ModelId}' publishes no '{row.BilledAxis}' " +
                    "rate, so every call it serves would be metered at zero. A service is priced on the axis it " +
                    "bills on before it may be published.");
            }

            // Latency and effort are checked only once endpoint, protocol, deployment and price
            // have passed.
            RejectALatencyTheServiceCannotHonour(row);
        }

        // This runs after the loop because it compares two rows against each other. By then, each
        // row on its own has already passed.
        RejectAFailoverThatIsNotAnotherRoute(services);

        return services;
    }

    /// <summary>
    /// What a row may not declare about latency and reasoning effort that the
    /// service being served could not have honoured.
    /// <para>A row states the latency the edge may wait for each of the
    /// service's text events, and the effort its stream is sent at — refused
    /// here rather than filled in, because a default that quietly becomes live
    /// is how a regression hides. A service that streams no text is refused a
    /// latency and an effort it could not be checked against.</para>
    /// </summary>
    private static void RejectALatencyTheServiceCannotHonour(ServiceRegistration row)
    {
        var label = ModelServices.Token(row.Service);

        // A service that streams no text may declare neither latency nor effort, and it returns
        // before the effort and wire checks below. That is why the image and embedding rows pass
        // with both left null.
        if (!ModelServices.StreamsText(row.Service))
        {
            if (row.Latency is not null || row.Effort is not null)
            {
                throw new LineupRefused(
                    $"The {label} row '{row.ModelId}' declares a text latency or reasoning effort, and this service " +
                    "streams no text that a deadline could be measured on or a rung could be spent writing.");
            }

            return;
        }

        // The effort must rank among ModelEffortPolicy.Bounds. The refusal message treats a row
        // that names no rung the same as one naming an unknown rung.
        if (ModelEffortPolicy.BoundRank(row.Effort) < 0)
        {
            throw new LineupRefused(
                $"The {label} row '{row.ModelId}' declares effort '{row.Effort}', and a rung must be one of " +
                $"[{string.Join(", ", ModelEffortPolicy.Bounds)}]. Its latency and its graded sets were measured " +
                "at one rung the provider can be sent; a row that names none runs at a rung nothing measured.");
        }

        // The edge's deadline is a contract with the edge that serves the
        // service, so a model on any other wire could not keep it.
        if (row.Protocol != ModelProtocol.OpenAiResponses)
        {
            throw new LineupRefused(
                $"The {label} row '{row.ModelId}' is declared on {row.Protocol}. Concept authoring streams each " +
                $"concept over {ModelProtocol.OpenAiResponses} so its render starts when its image prompt " +
                "closes and a silent stream is cut at its declared latency; no other wire carries either.");
        }

        var latency = row.Latency;
        // Both durations must be strictly positive. A zero or negative value is refused the same
        // way as a missing latency.
        if (latency is null || latency.FirstText <= TimeSpan.Zero || latency.TextGap <= TimeSpan.Zero)
        {
            throw new LineupRefused(
                $"The {label} row '{row.ModelId}' declares no positive first-text and text-gap latency. The " +
                "edge cuts a stream that says nothing for that long and re-issues it on the failover route, so a " +
                "row with no measured latency either never fails over or fails over every stream.");
        }

        // The cut must come while there is still a turn left to re-issue into.
        // A row that declared its first text at or past the deadline would
        // resolve to a deadline no stall reaches: the stream would never be
        // cut and the failover route would never be taken.
        if (ConceptTurnBudget.StreamDeadline(latency.FirstText) >= ConceptTurnBudget.TurnDeadline)
        {
            throw new LineupRefused(
                $"The {label} row '{row.ModelId}' declares {latency.FirstText.TotalSeconds:0.#} s to its first text, " +
                $"so its stream is cut at {ConceptTurnBudget.StreamDeadline(latency.FirstText).TotalSeconds:0.#} s, " +
                $"at or past the {ConceptTurnBudget.TurnDeadline.TotalSeconds:0} s turn deadline. A stall there is " +
                "never cut in time to be re-issued, so the set ends empty instead of failing over.");
        }
    }

    /// <summary>
    /// Failover is the primary's own deployment in another capacity bucket, so
    /// it has a primary to name, and it may not be that primary.
    /// <para>A row naming the primary's deployment on the primary's own host
    /// speaks the same bucket by another name: the stream that stalled or was
    /// refused there would be re-issued into the same stall or the same
    /// exhausted bucket.</para>
    /// </summary>
    private static void RejectAFailoverThatIsNotAnotherRoute(IReadOnlyList<ServiceRegistration> services)
    {
        // FirstOrDefault is exact here, because duplicates of a service were already refused. A
        // lineup with no failover row is valid and needs no primary check.
        var failover = services.FirstOrDefault(row => row.Service == ModelService.ConceptAuthoringFailover);
        if (failover is null)
            return;

        var primary = services.FirstOrDefault(row => row.Service == ModelService.ConceptAuthoring)
                      ?? throw new LineupRefused(
                          $"The lineup declares a {ModelServices.Token(ModelService.ConceptAuthoringFailover)} row " +
                          $"'{failover.ModelId}' and no {ModelServices.Token(ModelService.ConceptAuthoring)} row " +
                          "for it to take over from.");

        // Deployments are compared ignoring case, and bindings by equality. The same deployment
        // name on a different binding is accepted as a separate route.
        if (string.Equals(primary.Deployment, failover.Deployment, StringComparison.OrdinalIgnoreCase) &&
            primary.Binding == failover.Binding)
        {
            throw new LineupRefused(
                $"The {ModelServices.Token(ModelService.ConceptAuthoringFailover)} row names the same deployment " +
                $"'{failover.Deployment}' on the same endpoint as the route it fails over from, so a stream that " +
                "stalls or is refused there is re-issued into the same stall or the same exhausted bucket.");
        }
    }

    /// <summary>
    /// Reads the lineup every resolution in this process is served from.
    /// <para>Never null and never a gap: this getter is total.</para>
    /// <para>The lineup resolved at process start (<see cref="Bootstrap"/>)
    /// stands until <see cref="Swap"/> publishes a valid candidate. A swap is
    /// refused before anything is published, never one resolution halfway.</para>
    /// </summary>
    public static LineupSnapshot Current => Pinned.Value ?? Volatile.Read(ref _current);

    /// <summary>
    /// The lineup served globally right now, ignoring any per-turn pin.
    /// <para>Exists for the layer that pins and for reporting that must not
    /// reflect the pinned turn it is reporting on.</para>
    /// </summary>
    public static LineupSnapshot Serving => Volatile.Read(ref _current);

    /// <summary>
    /// Holds <paramref name="snapshot"/> as <see cref="Current"/> for the rest
    /// of the asynchronous flow on which it was called, and puts the previous
    /// pin back when the returned scope is disposed.
    /// <para>Disposing must happen on the same flow.</para>
    /// </summary>
    public static IDisposable PinTo(LineupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The previous pin is captured before the new one is set, so pins nest. Disposing the
        // inner scope restores the outer snapshot, not null. Scopes disposed out of order would
        // restore a stale pin.
        var restore = Pinned.Value;
        // AsyncLocal writes flow down into child tasks started after this point, but never back up
        // to the caller's flow. A pin taken inside an awaited callee does not outlive that callee.
        Pinned.Value = snapshot;
        return new Pin(restore);
    }

    /// <summary>
    /// The active rows, read from <see cref="Current"/>: at process start the
    /// environment override when present, otherwise <see cref="Default"/>,
    /// until <see cref="Swap"/> publishes another lineup.
    /// </summary>
    public static IReadOnlyList<ModelRegistration> Rows => Current.Rows;

    /// <summary>
    /// The active services — the same lineup <see cref="Rows"/> is read from.
    /// <see cref="RequireService"/> is the resolution over it.
    /// </summary>
    public static IReadOnlyList<ServiceRegistration> Services => Current.Services;

    /// <summary>
    /// What an edge asks for a service, resolved against the process lineup.
    /// <para>Throws when none is declared: the call this serves has no model to
    /// send, so running it against a guess would silently serve a model the
    /// server did not choose.</para>
    /// </summary>
    public static ServiceRegistration RequireService(ModelService service) => Current.RequireService(service);

    /// <summary>
    /// The serving lineup at process start: the environment override when set,
    /// else <see cref="Compiled"/>.
    /// <para>An override that is set but malformed surfaces from
    /// <see cref="Resolve"/> on first access.</para>
    /// </summary>
    public static LineupSnapshot Bootstrap()
    {
        // An override that is empty or only whitespace counts as unset, and the compiled lineup
        // serves.
        var overrideJson = Environment.GetEnvironmentVariable(OverrideEnvKey);
        return string.IsNullOrWhiteSpace(overrideJson)
            ? Compiled
            : new LineupSnapshot(0, Resolve(overrideJson), LineupSource.Bootstrap, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Validates <paramref name="candidate"/> and, only on success, publishes it
    /// as <see cref="Current"/>. Returns the published snapshot.
    /// <para>The one revision path. A lineup is replaced whole and never
    /// partially; a refused candidate leaves the running one serving and
    /// surfaces the violation. Validation is the same <see cref="Validated"/>
    /// the loader uses, so a lineup resolved at process start and one swapped in
    /// later cannot disagree about what is servable — including the agentic
    /// floor. The lineup override is <b>not</b> consulted when revising.</para>
    /// </summary>
    public static LineupSnapshot Swap(LineupSnapshot candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // Throws on a violation — the running snapshot stays in force. Both
        // halves are re-proven against the lineup about to serve, so a row and
        // a service that only agree with each other still do not publish.
        Validated(candidate.Rows);
        // This is checked against the environment's allowed endpoints, so a swap cannot reach a
        // host that bootstrap validation would refuse. Default and DefaultServices, by contrast,
        // were validated as Unrestricted.
        ValidatedServices(candidate.Services);

        // Validation has already passed on both halves, so this is the only line that changes what
        // serves. Readers going through Volatile.Read see either the old snapshot or the new one
        // whole. The write is a plain replacement, so when two swaps race, the later write stands.
        Volatile.Write(ref _current, candidate);
        return candidate;
    }

    /// <summary>
    /// The protocols a deployment serves, exhaustively. Every
    /// <see cref="ModelEndpoint"/> <b>must</b> appear here, because the compiled
    /// lineup is validated at static initialization and an endpoint missing
    /// from this table would make <i>Vellafen.Shared.dll fail to load</i> — which
    /// in Vellafen.AddIn takes down the addin, the task pane and the auth
    /// protocol handler together.
    /// <para><b>This throws rather than returning a default</b>, deliberately:
    /// an endpoint validated against a guessed wire would receive a turn the
    /// serving edge refuses, a failure that surfaces nowhere as a configuration
    /// problem. Adding the member without an entry here is therefore rejected
    /// at startup instead of being served.</para>
    /// </summary>
    public static IReadOnlyList<ModelProtocol> ProtocolsFor(ModelEndpoint endpoint)
    {
        // Any endpoint missing from the table throws here, rather than being treated as serving
        // nothing.
        if (!ProtocolsByEndpoint.TryGetValue(endpoint, out var protocols))
        {
            throw new InvalidOperationException(
                $"Endpoint {endpoint} declares no protocol, so nothing could be sent to it. Every endpoint names " +
                $"the dialects it speaks before a level may point at it.");
        }

        return protocols;
    }

    /// <summary>
    /// The rows an override names, validated; <see cref="Default"/> when there
    /// is no override.
    /// </summary>
    public static IReadOnlyList<ModelRegistration> Resolve(string? overrideJson) =>
        string.IsNullOrWhiteSpace(overrideJson)
            ? Default
            : Validated(ModelLineupWire.ReadRows(overrideJson, OverrideEnvKey));

    /// <summary>
    /// Refuses a lineup with no row or whose levels leave a gap: the levels served must run
    /// without a hole from the weakest, so every level above the floor has one under it.
    /// </summary>
    private static void ContiguousFromTheWeakestLevel(IReadOnlyList<ModelRegistration> rows)
    {
        var served = rows.Select(row => row.Tier).Distinct().OrderBy(tier => tier).ToList();
        if (served.Count == 0)
        {
            throw new LineupRefused("The lineup serves no level, so no turn could run on it.");
        }
        var expected = ModelTier.Low;
        foreach (var tier in served)
        {
            if (tier != expected)
            {
                throw new LineupRefused(
                    $"The lineup serves the {tier} level but not the {expected} level under it. Levels run " +
                    "contiguously from the weakest, so a level left unserved must take every level above it along.");
            }
            expected = tier + 1;
        }
    }

    /// <summary>
    /// Refuses a lineup any host, vendor, wire, price, effort, floor or
    /// failover rule forbids, and one whose levels get harder to reach as they
    /// get cheaper. A lineup is refused whole rather than served partially.
    /// </summary>
    public static IReadOnlyList<ModelRegistration> Validated(
        IReadOnlyList<ModelRegistration> rows, AllowedEndpoints? allowed = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var allowedEndpoints = allowed ?? AllowedEndpoints.FromEnvironment();

        // The contiguity check runs over the whole lineup before any single row is examined. A
        // lineup missing a level is therefore refused for that reason, whatever its rows'
        // individual faults are.
        ContiguousFromTheWeakestLevel(rows);

        foreach (var row in rows)
        {
            if (!allowedEndpoints.Permits(row.Endpoint))
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' is declared on {row.Endpoint}, which this environment may not reach: " +
                    $"{AllowedEndpointsEnvKey} permits {allowedEndpoints.Describe()}. A lineup is refused rather than " +
                    "served partially, because a level whose host is unreachable resolves to a turn that fails at the wire instead of a level the picker never offers.");
            }

            if (ModelVendor.NamesAnthropic(row.ModelId) || ModelVendor.NamesAnthropic(row.Deployment))
            {
                if (row.Protocol != ModelProtocol.AnthropicMessages ||
                    !ModelVendor.AnthropicEndpoints.Contains(row.Endpoint))
                {
                    throw new LineupRefused(
                        $"'{row.ModelId}' (deployment '{row.Deployment}') names the Anthropic vendor but is " +
                        $"declared as {row.Protocol} on {row.Endpoint}. Anthropic models are served from " +
                        $"[{string.Join(", ", ModelVendor.AnthropicEndpoints)}] over {ModelProtocol.AnthropicMessages} and from nowhere " +
                        "else, with no exemption: declaring one on another host routes a vendor's model somewhere the platform never sends it, and every downstream wire check reads the declared protocol rather than the vendor, so nothing else would catch it. Which host may serve a vendor is a standing platform constraint.");
                }
            }

            RejectAnAddressTheEndpointCannotCarry(row.ModelId, row.Binding);
            RejectAFailoverTheRowCannotTake(row);

            if (!ProtocolsFor(row.Endpoint).Contains(row.Protocol))
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' is declared on {row.Endpoint} speaking {row.Protocol}, which that endpoint " +
                    $"does not serve. {row.Protocol} is served from " +
                    $"[{string.Join(", ", SanctionedEndpointsFor(row.Protocol))}] and nowhere else. Which host " +
                    "may serve a vendor is a standing platform constraint, not a per-row choice: swap the model behind a level freely, but route it to the host sanctioned for its protocol.");
            }

            // A row without rates of its own is priced from the rate card.
            var rates = row.Rates ?? QuotaBasis.OnTheCard(row.ModelId);
            // A row's own rates take precedence, and only a row without them falls back to the
            // rate card. A missing card entry, or a zero or negative input or output rate, is
            // refused alike, because either one would cost a turn at nothing.
            if (rates is null || rates.InputPerMillion <= 0 || rates.OutputPerMillion <= 0)
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' names no published rates, so a turn on it could not be costed. Either add it " +
                    $"to the QuotaBasis rate card or give its {OverrideEnvKey} row a 'rates' object carrying " +
                    "'input' and 'output' in dollars per million tokens.");
            }

            RejectUnknownEffortBounds(row);

            // FirstUnmetBy returns the first capability the row falls short on, or null when the
            // floor is cleared. Only that first shortfall is reported.
            var unmet = AgenticFloor.FirstUnmetBy(row.Capabilities);
            if (unmet is not null)
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' is below the agentic floor every offered model clears: {unmet}. The gateway " +
                    "carries no shims for a model under the floor, so a level bound to one would behave differently from every other level rather than merely more cheaply.");
            }

            if (string.IsNullOrWhiteSpace(row.Deployment))
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' declares no deployment name, so its endpoint has nothing to address.");
            }

            // This runs last for the row, after the deployment check, so a Bedrock row is first
            // required to have a deployment and then an inference profile as well.
            RejectAnSdkAddressWithNoInferenceProfile(row);
        }

        // This pass runs after the per-row loop, because whether a failover name is claimed by
        // another level depends on the whole lineup.
        RejectAFailoverThatNamesAnotherLevel(rows);

        // Strongest level first: no level may demand a higher plan rank than
        // the level above it.
        var ranks = rows
            .OrderByDescending(row => row.Tier)
            .Select(row => row.MinPlanRank)
            .ToArray();
        // Rows are ordered strongest tier first, so MinPlanRank must never increase down the
        // array. The compiled lineup reads Max 3, High 1, Medium 1, Low 0, which passes. If Low
        // demanded 2, the check would find ranks[3]=2 > ranks[2]=1 and refuse the lineup.
        for (var index = 1; index < ranks.Length; index++)
        {
            if (ranks[index] > ranks[index - 1])
            {
                throw new LineupRefused(
                    "Levels must not get harder to reach as they get cheaper: a lower level demanding a higher plan rank than the level above it makes AllowedTiersForRank return a gap.");
            }
        }

        return rows;
    }

    /// <summary>
    /// The endpoints reached through a vendor SDK under the platform's own
    /// credentials and addressed by inference profile rather than deployment.
    /// </summary>
    private static ModelEndpoint[] SdkAddressedEndpoints => [ModelEndpoint.AwsBedrock];

    /// <summary>True when the endpoint is reached through a vendor SDK under
    /// the platform's own credentials rather than by URL.</summary>
    public static bool CarriesItsOwnCredentials(ModelEndpoint endpoint) =>
        SdkAddressedEndpoints.Contains(endpoint);

    private static void RejectAnSdkAddressWithNoInferenceProfile(ModelRegistration row)
    {
        // The check applies only to endpoints reached through a vendor SDK. Any other endpoint, or
        // an SDK row that names a profile, passes.
        if (!CarriesItsOwnCredentials(row.Endpoint) || !string.IsNullOrWhiteSpace(row.InferenceProfile))
            return;

        throw new LineupRefused(
            $"'{row.ModelId}' is served from {row.Endpoint}, which is addressed by an inference profile rather " +
            "than by a deployment name, and the row declares none. The vendor SDK would be handed '" + row.Deployment +
            "', which names no profile in any region, so every turn on this level would fail at the wire. Give the row an 'inferenceProfile' — the regional id the account is entitled to.");
    }

    /// <summary>
    /// An address of a row's own is only meaningful on an endpoint reached by
    /// URL, and only when it names that URL.
    /// </summary>
    private static void RejectAnAddressTheEndpointCannotCarry(string modelId, EndpointBinding binding)
    {
        // A binding left at the environment default carries no address of its own, so there is
        // nothing to check.
        if (binding.IsEnvironmentDefault)
            return;

        // An explicit address on an SDK-reached host is refused even when it is well formed.
        if (CarriesItsOwnCredentials(binding.Kind))
        {
            throw new LineupRefused(
                $"'{modelId}' declares an address of its own on {binding.Kind}, which is reached through a " +
                "vendor SDK under this platform's own credentials rather than a URL. A row that names a URL for it declares a route nothing reads, so the level would be served from the platform endpoint while the lineup says otherwise.");
        }

        // An explicit binding must name a base URL. Whitespace counts as none.
        if (string.IsNullOrWhiteSpace(binding.BaseUrl))
        {
            throw new LineupRefused(
                $"'{modelId}' names a credential for its endpoint and no address to spend it at. A secret without a base URL would be read from the vault on every turn and sent to whichever endpoint the environment happens to be configured with.");
        }
    }

    /// <summary>
    /// A failover route is the same model in another capacity bucket on the
    /// same kind of host, with a deployment to address, and no route a row
    /// names twice.
    /// </summary>
    private static void RejectAFailoverTheRowCannotTake(ModelRegistration row)
    {
        var failover = row.Failover;
        // A null or empty failover list means the row has a single route, and none of the checks
        // below apply.
        if (failover is null || failover.Count <= 0)
            return;

        // SDK-addressed hosts may declare no failover at all, however well formed the routes are.
        if (CarriesItsOwnCredentials(row.Endpoint))
        {
            throw new LineupRefused(
                $"'{row.ModelId}' declares failover deployments on {row.Endpoint}, which is addressed by an " +
                "inference profile through a vendor SDK rather than by deployment, so a second deployment names a route nothing could send to.");
        }

        foreach (var route in failover)
        {
            if (string.IsNullOrWhiteSpace(route.Deployment))
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' declares a failover route on {route.Binding.Describe()} with no deployment " +
                    "name, so that endpoint has nothing to address.");
            }

            // Each route must be on the same endpoint kind as the row's own endpoint. Only the
            // deployment and the address may differ.
            if (route.Binding.Kind != row.Endpoint)
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' is served from {row.Endpoint} and fails over to {route.Describe()}. A " +
                    "failover deployment is the same model in another capacity bucket on the same kind of host; another kind of host speaks another wire under other credentials, which is another level.");
            }

            // Unlike the row check, this one looks only at the route's deployment name, since a
            // route carries no model id of its own.
            if (ModelVendor.NamesAnthropic(route.Deployment) && !ModelVendor.AnthropicEndpoints.Contains(row.Endpoint))
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' fails over to {route.Describe()}, which names the Anthropic vendor on {row.Endpoint}. Anthropic models are served from " +
                    $"[{string.Join(", ", ModelVendor.AnthropicEndpoints)}] and from nowhere else.");
            }

            RejectAnAddressTheEndpointCannotCarry(row.ModelId, route.Binding);
        }

        // Deployment names are upper-cased before grouping, so names that differ only in case
        // count as the same route on the same binding.
        var repeated = row.Routes
            .GroupBy(route => (route.Deployment.ToUpperInvariant(), route.Binding))
            .FirstOrDefault(named => named.Count() > 1);
        if (repeated is not null)
        {
            throw new LineupRefused(
                $"'{row.ModelId}' names {repeated.First().Describe()} more than once in its routes, so a request " +
                "that deployment refused would be sent straight back into the same exhausted bucket.");
        }
    }

    /// <summary>
    /// A failover moves the host, not the model: no row may fail over to a
    /// name another level claims.
    /// </summary>
    private static void RejectAFailoverThatNamesAnotherLevel(IReadOnlyList<ModelRegistration> rows)
    {
        foreach (var row in rows)
        {
            foreach (var route in row.Failover ?? Array.Empty<ModelRoute>())
            {
                // Any other row that claims the failover deployment as its own deployment or model
                // id makes the lineup fail, whichever level that row serves.
                var claimant = rows.FirstOrDefault(other => other != row && other.Claims(route.Deployment));
                if (claimant is not null)
                {
                    throw new LineupRefused(
                        $"'{row.ModelId}' fails over to {route.Describe()}, a name the {VellafenModelIds.TierToken(claimant.Tier)} level claims for '{claimant.ModelId}'. A failover moves " +
                        "the host, not the model: a turn it served would be billed and reasoned as another level.");
                }
            }
        }
    }

    /// <summary>
    /// Every effort a row declares — its floor, its ceiling and each per-hop
    /// override — must be a rung that can be ranked, and the floor may not sit
    /// above the ceiling.
    /// </summary>
    private static void RejectUnknownEffortBounds(ModelRegistration row)
    {
        // The floor may be any bound, including a rung with no reasoning, while the ceiling is
        // held to the stricter Rank below. A floor that cannot be ranked is refused here.
        var floor = ModelEffortPolicy.BoundRank(row.Capabilities.EffortFloor);
        var ceiling = ModelEffortPolicy.BoundRank(row.Capabilities.EffortCeiling);

        if (floor < 0 || ceiling < 0)
        {
            throw new LineupRefused(
                $"'{row.ModelId}' declares effort bounds " +
                $"[{row.Capabilities.EffortFloor} .. {row.Capabilities.EffortCeiling}], and a bound must be one " +
                $"of [{string.Join(", ", ModelEffortPolicy.Bounds)}]. A bound nothing can rank leaves the " +
                "effective effort for a turn undefined, and the provider decides what to do with whatever string reaches it.");
        }

        // Rank covers only the Ladder rungs a model reasons at, so a ceiling that is a valid bound
        // but no Ladder rung is refused.
        if (ModelEffortPolicy.Rank(row.Capabilities.EffortCeiling) < 0)
        {
            throw new LineupRefused(
                $"'{row.ModelId}' declares an effort ceiling of '{row.Capabilities.EffortCeiling}'. A ceiling is " +
                $"a rung the model reasons at, one of [{string.Join(", ", ModelEffortPolicy.Ladder)}]: a model " +
                "that cannot reason at all is below the agentic floor rather than a level with a ceiling of 'off'.");
        }

        // Both values have already been proved rankable, so this comparison is on real ranks and
        // never on the negative sentinel.
        if (floor > ceiling)
        {
            throw new LineupRefused(
                $"'{row.ModelId}' declares an effort floor of '{row.Capabilities.EffortFloor}' above its ceiling " +
                $"of '{row.Capabilities.EffortCeiling}', so no rung satisfies both and every turn on it would " +
                "be sent an effort one of the two bounds forbids.");
        }

        var effortByHop = row.EffortByHop;
        if (effortByHop is null)
            return;

        // Per-hop overrides must rank among Bounds. They are not checked against the row's floor
        // or ceiling.
        foreach (var (hop, effort) in effortByHop)
        {
            if (ModelEffortPolicy.BoundRank(effort) < 0)
            {
                throw new LineupRefused(
                    $"'{row.ModelId}' declares effort '{effort}' for the {hop} hop, and a rung must be one of " +
                    $"[{string.Join(", ", ModelEffortPolicy.Bounds)}]. A per-hop override nothing can rank is " +
                    "not a cheaper hop, it is a hop whose effort the provider decides.");
            }
        }
    }

    /// <summary>The row serving <paramref name="tier"/>; throws when none does.</summary>
    public static ModelRegistration For(ModelTier tier)
    {
        // The first row for the tier wins. A missing tier throws rather than falling back to a
        // neighbouring level.
        foreach (var row in Rows)
        {
            if (row.Tier == tier)
                return row;
        }

        throw new InvalidOperationException(
            $"No model serves the {tier} level. Every ModelTier needs a registry row, or the level is offered to " +
            "users with nothing behind it.");
    }

    /// <summary>The active row whose model id is <paramref name="modelId"/>, or null.</summary>
    public static ModelRegistration? Find(string? modelId) => Find(modelId, Rows);

    /// <summary>
    /// The row of <paramref name="lineup"/> whose model id is
    /// <paramref name="modelId"/>, compared without case; null for a blank id
    /// or one no row names.
    /// </summary>
    public static ModelRegistration? Find(string? modelId, IReadOnlyList<ModelRegistration> lineup)
    {
        ArgumentNullException.ThrowIfNull(lineup);

        // A null id is treated as empty and the id is trimmed. Matching ignores case, so "
        // GPT-6-SOL " finds the row gpt-6-sol.
        var id = (modelId ?? "").Trim();
        if (id.Length == 0)
            return null;

        foreach (var row in lineup)
        {
            if (string.Equals(row.ModelId, id, StringComparison.OrdinalIgnoreCase))
                return row;
        }

        return null;
    }

    /// <summary>
    /// The effort the model's row declares for <paramref name="hop"/>, falling
    /// back to the hop's own policy.
    /// </summary>
    public static string EffortFor(ModelHop hop, string? modelId) =>
        Find(modelId)?.DeclaredEffortFor(hop) ?? HopPolicy.EffortFor(hop);

    /// <summary>The active row claiming <paramref name="key"/> as its deployment or model id, or null.</summary>
    public static ModelRegistration? FindByDeploymentOrId(string? key)
    {
        // Trimming happens here, and Claims receives the trimmed key. A blank key returns null
        // without scanning the rows.
        var trimmed = (key ?? "").Trim();
        if (trimmed.Length == 0)
            return null;

        foreach (var row in Rows)
        {
            if (row.Claims(trimmed))
                return row;
        }

        return null;
    }

    /// <summary>How a model is billed; a subscription when no row names it.</summary>
    public static BillingMode BillingFor(string? deploymentOrModelId) =>
        FindByDeploymentOrId(deploymentOrModelId)?.Billing ?? BillingMode.Subscription;

    /// <summary>
    /// An id no row claims counts as a subscription and is therefore never pay-as-you-go.
    /// </summary>
    public static bool IsPayAsYouGoModel(string? deploymentOrModelId) =>
        BillingFor(deploymentOrModelId) == BillingMode.PayAsYouGo;

    /// <summary>True when the model's row declares native structured output.</summary>
    public static bool DecodesToolArgumentsUnderSchema(string? deploymentOrModelId) =>
        FindByDeploymentOrId(deploymentOrModelId)?.Capabilities.NativeStructuredOutput ?? false;

    /// <summary>The row for <paramref name="modelId"/>; throws when none names it.</summary>
    public static ModelRegistration Require(string? modelId) =>
        Find(modelId) ?? throw new InvalidOperationException(
            $"Model '{modelId}' has no registry row, so nothing declares how to reach it or what it can do. Add a row, or resolve the id to a level before asking for its registration.");

    /// <summary>
    /// This throws for an id no row names. CapabilitiesForDeploymentOrId is the lookup that also
    /// accepts deployments.
    /// </summary>
    public static ModelCapabilities CapabilitiesFor(string? modelId) => Require(modelId).Capabilities;

    /// <summary>
    /// The capabilities of the row claiming <paramref name="key"/>; throws when
    /// the lineup being served has none.
    /// </summary>
    public static ModelCapabilities CapabilitiesForDeploymentOrId(string? key) =>
        FindByDeploymentOrId(key)?.Capabilities ?? throw new InvalidOperationException(
            $"'{key}' names no row in the lineup being served, so nothing declares the effort bounds its provider accepts or the caching it understands. A request is rendered for the row a level resolved to: add the row to the lineup, or address it by the model id or deployment that row declares.");

    /// <summary>
    /// The endpoints the active lineup actually uses, in first-seen order.
    /// </summary>
    public static IReadOnlyList<ModelEndpoint> EndpointsInUse =>
        [.. Rows.Select(row => row.Endpoint).Distinct()];

    /// <summary>
    /// The protocols the active lineup actually uses, in first-seen order.
    /// <para>What the protocol catalog draws from, so the vendors on
    /// offer are derived from the very lineup the turns ride instead of from a
    /// second inventory kept by hand.</para>
    /// </summary>
    public static IReadOnlyList<ModelProtocol> ProtocolsInUse =>
        [.. Rows.Select(row => row.Protocol).Distinct()];

    /// <summary>
    /// The hosts whose traffic must never reach a Vellafen backend. One set
    /// declares it once.
    /// </summary>
    private static readonly ModelEndpoint[] ClientServedEndpoints =
    [
        ModelEndpoint.CustomerLocal,
    ];

    /// <summary>True when the endpoint is served by the customer's own
    /// toolchain — a model on their own machine.</summary>
    public static bool ServedByTheClient(ModelEndpoint endpoint) =>
        ClientServedEndpoints.Contains(endpoint);

    /// <summary>True when the model addressed by <paramref name="modelId"/>
    /// resolves to a row served by the customer's own toolchain, and so never
    /// reaches a Vellafen backend at all. An id that names no row is not.</summary>
    public static bool RunsOnTheCustomerMachine(string? modelId)
    {
        // An id that names no row returns false, so unknown models are never treated as served on
        // the customer's machine.
        var row = Find(modelId);
        return row is not null && ServedByTheClient(row.Endpoint);
    }

    /// <summary>
    /// The capabilities the hosted rows share: a 1M-token window, reasoning
    /// controlled by effort from "off" to "max", and implicit prefix caching.
    /// </summary>
    private static readonly ModelCapabilities HostedFrontier = new(
        1_000_000, 128_000, ReasoningControl.OpenAiEffort, "off", "max", CachingControl.ImplicitPrefix,
        DocumentSupport.Native, true, true, true, true, true, 512, false, true, 50, false, false, null);

    /// <summary>
    /// The compiled rows: one per level, each on Azure Foundry over the
    /// Responses wire, priced from the rate card by model id.
    /// </summary>
    public static readonly IReadOnlyList<ModelRegistration> Default = Validated([
        new ModelRegistration(
            ModelTier.Max, "gpt-6-astra", "gpt-6-astra", ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry,
            3, HostedFrontier with
            {
                ContextWindowTokens = 1_050_000, ExtendedCacheTtl = true,
                ImagesVoidTrailingCheckpoint = true,
            }),
        new ModelRegistration(
            ModelTier.High, "gpt-6-sol", "gpt-6-sol", ModelProtocol.OpenAiResponses,
            ModelEndpoint.AzureFoundry, 1, HostedFrontier),
        new ModelRegistration(
            ModelTier.Medium, "gpt-5-6-terra", "gpt-5-6-terra", ModelProtocol.OpenAiResponses,
            ModelEndpoint.AzureFoundry, 1, HostedFrontier),
        new ModelRegistration(
            ModelTier.Low, "gpt-6-luna", "gpt-6-luna", ModelProtocol.OpenAiResponses,
            ModelEndpoint.AzureFoundry, 0, HostedFrontier),
    ], AllowedEndpoints.Unrestricted);

    /// <summary>
    /// The compiled service registry, served through <see cref="LineupSnapshot"/>
    /// beside the tier rows. A service belongs to no tier to resolve it
    /// through — the failover route is a concept-authoring route that no tier
    /// points at.
    /// </summary>
    public static readonly IReadOnlyList<ServiceRegistration> DefaultServices = ValidatedServices([
        // The map system's image authoring: one concept's image per request,
        // priced per render.
        new ServiceRegistration(ModelService.ConceptImage, "gpt-image-1-5", "gpt-image-1-5",
            ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry,
            QuotaBasis.FromDollars(default, default, default, default, default, 0.024m, default)),
        // Semantic search. The row carries an input token rate so the edge
        // prices the input positive like every other service.
        new ServiceRegistration(ModelService.Embedding, "text-embedding-3-small", "text-embedding-3-small",
            ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry,
            QuotaBasis.FromDollars(0.02m, default, default, default, default, default, default)),
        // The system's own concept prose, streamed at effort "off", so the
        // latencies bound silence between visible tokens rather than reasoning
        // time. An edge derives its stream cut and its turn deadline from
        // these two numbers.
        new ServiceRegistration(ModelService.ConceptAuthoring, "gpt-5-6-sol", "gpt-5-6-sol",
            ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry,
            QuotaBasis.RequiredFor("gpt-5-6-sol"),
            Latency: new ServiceLatency(FirstText: TimeSpan.FromSeconds(5.7), TextGap: TimeSpan.FromSeconds(3.5)),
            Effort: "off"),
        // The failover route: another deployment at the same reasoning effort,
        // so a stream that stalls or is refused on the primary is re-issued
        // into a separate bucket.
        new ServiceRegistration(ModelService.ConceptAuthoringFailover, "gpt-5-6-terra", "gpt-5-6-terra",
            ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry, QuotaBasis.RequiredFor("gpt-5-6-terra"),
            Latency: new ServiceLatency(FirstText: TimeSpan.FromSeconds(8), TextGap: TimeSpan.FromSeconds(4.5)),
            Effort: "off"),
        // The provider runs the search: the row names the model that owns the
        // call and declares no latency or effort.
        new ServiceRegistration(ModelService.WebSearch, "gpt-6-sol", "gpt-6-sol",
            ModelProtocol.OpenAiResponses, ModelEndpoint.AzureFoundry, QuotaBasis.RequiredFor("gpt-6-sol")),
    ], AllowedEndpoints.Unrestricted);

    /// <summary>
    /// The lineup this build ships first-party: <see cref="Default"/> and
    /// <see cref="DefaultServices"/> at version 0, served from the instant the
    /// process starts when no override is set.
    /// </summary>
    public static readonly LineupSnapshot Compiled = new(
        Version: 0,
        Rows: Default,
        Source: LineupSource.Compiled,
        LoadedAt: DateTimeOffset.UtcNow,
        Services: DefaultServices);

    /// <summary>
    /// This initializer must stay below Default, DefaultServices and Compiled. Static fields
    /// initialize in textual order, so when no override is set, Bootstrap returns Compiled, and
    /// that field has to be assigned by then. Moved above them, _current would capture a null
    /// Compiled, and Current would return null.
    /// </summary>
    private static LineupSnapshot _current = Bootstrap();

    /// <summary>
    /// A per-flow override of <see cref="Current"/>, set by <see cref="PinTo"/>.
    /// <para><see cref="AsyncLocal{T}"/> rather than a lock around <see cref="Current"/>,
    /// because a turn that holds a lineup may run long, and a lineup that
    /// changed under it would resolve part of the turn against another.</para>
    /// </summary>
    private static readonly AsyncLocal<LineupSnapshot?> Pinned = new();

    private sealed class Pin(LineupSnapshot? restore) : IDisposable
    {
        /// <summary>
        /// Dispose writes back whatever was pinned before, including null. Calling it twice, or
        /// from another flow, sets that flow's pin to the captured value.
        /// </summary>
        public void Dispose() => Pinned.Value = restore;
    }
}
