using System.Globalization;

namespace Vellafen.Shared;

/// <summary>
/// A row a customer brought themselves, served at a loopback address (see <see cref="LocalModelPolicy"/>)
/// </summary>
public sealed record LocalModelGrant(
    ModelTier Tier,
    string ModelId,
    string BaseUrl,
    int MinPlanRank,
    long IssuedAtMs,
    long ExpiresAtMs,
    IReadOnlyList<string> Modes,
    IReadOnlyList<PlanCapability> ToolCapabilities,
    string Signature)
{
    /// <summary>
    /// The grant as a customer-local chat-completions row of the lineup
    /// </summary>
    public ModelRegistration AsRow()
        => new(
            Tier,
            ModelId, ModelId,
            ModelProtocol.OpenAiChatCompletions,
            ModelEndpoint.CustomerLocal,
            MinPlanRank,
            LocalModelPolicy.Capabilities,
            QuotaBasis.CustomerRun,
            BillingMode.Subscription,
            BaseUrl);

    /// <summary>
    /// The snapshot with this row standing where the lineup has its tier
    /// </summary>
    public LineupSnapshot SubstitutedInto(LineupSnapshot snapshot)
    {
        // Every row of the grant's tier is replaced, and rows of other tiers are kept as they are.
        ArgumentNullException.ThrowIfNull(snapshot);

        var local = AsRow();
        return snapshot with
        {
            Rows = snapshot.Rows.Select(row => row.Tier == Tier ? local : row).ToArray()
        };
    }

    /// <summary>
    /// Whether the grant covers the mode, compared in its canonical spelling
    /// </summary>
    public bool Serves(string mode)
        => VellafenModes.TryParse(mode, out var canonical) && Modes.Contains(canonical, StringComparer.Ordinal);

    /// <summary>
    /// A tool that requires no capability is allowed; any other needs its capability in the grant
    /// </summary>
    public bool Allows(string tool)
    {
        PlanCapability? required = ToolEntitlements.RequiredFor(tool);
        // A tool with no required capability is always allowed, whatever the grant lists.
        return required is not { } capability || ToolCapabilities.Contains(capability);
    }

    /// <summary>
    /// Expiry is checked here rather than trusted to whoever hands the grant over: a cached grant must
    /// lapse on its own.
    /// </summary>
    public bool ExpiredAt(long nowMs)
        => nowMs >= ExpiresAtMs;

    /// <summary>
    /// The string covered by <see cref="Signature"/>, one field per line.
    /// </summary>
    public string SignedContent(string sub)
        => string.Join('\n',
        [
            LocalModelPolicy.SignatureVersion,
            sub,
            VellafenModelIds.TierToken(Tier),
            ModelId,
            BaseUrl,
            MinPlanRank.ToString(CultureInfo.InvariantCulture),
            IssuedAtMs.ToString(CultureInfo.InvariantCulture),
            ExpiresAtMs.ToString(CultureInfo.InvariantCulture),
            string.Join(",", Modes),
            string.Join(",", ToolCapabilities.Select(capability => capability.ToString())),
        ]);
}
