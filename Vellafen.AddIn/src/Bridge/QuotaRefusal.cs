using System;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// word-stable: the 90% warning and the limit-hit message are the add-in's words, not a model's,
/// so they read the same whichever model is in use.
/// </summary>
internal static class QuotaRefusal
{
    private const string ResetDateFormat = "MMM d, yyyy";
    private const string CreditCountFormat = "N0";
    /// <summary>
    /// Upper bound for reset times; values above it would make FromUnixTimeMilliseconds throw.
    /// </summary>
    private static readonly long LatestResetMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
    public const string PlanUnconfirmedTranscript =
        "VELLAFEN couldn't confirm your plan. Try again in a moment.";

    /// <summary>
    /// Sidecar, not <c>Transcript</c>: a panel built before the localization was externalized
    /// renders the transcript alone, and English there is a readable fallback rather than a gap.
    /// </summary>
    public static JObject Payload(UsageLimitInfo? info, string transcript, string fallbackDashboardUrl)
    {
        // The localized args carry the normalized plan for picking text, while the top-level plan
        // field below keeps the raw value the panel reads.
        var payload = LocalizedPayload.Text("quota.limitReached", transcript, new JObject
        {
            ["plan"] = VellafenPlans.Normalize(info?.Plan),
            ["resetAtMs"] = info?.ResetAtMs ?? 0L,
        });

        // The panel reads these fields, not the transcript.
        payload["limitReached"] = true;
        // A missing plan becomes an empty string, so the panel always finds a string field.
        payload["plan"] = info?.Plan ?? "";
        // The account's own dashboard link wins; the caller's fallback is used only when info or
        // its link is null.
        payload["dashboardUrl"] = info?.DashboardUrl ?? fallbackDashboardUrl;
        return payload;
    }

    /// <remarks>
    /// Kept apart from <see cref="Transcript"/>: that one is for a refusal the model utters into a
    /// reply, while this one goes straight to the panel and must fit a dialog.
    /// </remarks>
    public static CodedRefusal Unconfirmed(CapabilityWithholding because) => because switch
    {
        CapabilityWithholding.AccountUnreachable => new CodedRefusal(
            "quota.planUnconfirmed",
            PlanUnconfirmedTranscript, null),
        CapabilityWithholding.SessionExpired => new CodedRefusal(
            "chat.sessionExpired",
            "Your session expired. Sign in again, then retry.", null),
        CapabilityWithholding.SignedOut => new CodedRefusal(
            "chat.notSignedIn",
            "Not signed in. Please sign in to VELLAFEN.", null),
        _ => throw new ArgumentOutOfRangeException(nameof(because), because, null),
    };

    /// <summary>
    /// Null info gives the generic limit text with no reset date.
    /// </summary>
    public static string Transcript(UsageLimitInfo? info)
    {
        // Credits keep their own text.
        if (info?.CreditsRequired == true) return CreditsRequiredTranscript(info);

        var resets = "";
        // Zero or negative means no known reset, so the sentence is left out rather than naming
        // the Unix epoch.
        if (info != null && info.ResetAtMs > 0 && info.ResetAtMs <= QuotaRefusal.LatestResetMs)
        {
            // Guarded by the bound above: an absurd millisecond value would otherwise throw.
            var resetAt = DateTimeOffset.FromUnixTimeMilliseconds(info.ResetAtMs).ToLocalTime();
            // Invariant culture keeps the English month name in an English sentence, e.g. "Mar 4,
            // 2025" whatever the user's locale.
            resets = " Your limit resets on " + resetAt.ToString(
                QuotaRefusal.ResetDateFormat, CultureInfo.InvariantCulture) + ".";
        }

        // Plans not listed, including a null plan, fall to the last arm, which names no upgrade.
        return VellafenPlans.Normalize(info?.Plan) switch
        {
            // Checkout has no monthly option for Free, so there is no upgrade name to recommend.
            "free" => "You've reached your free credit limit. Upgrade to a paid plan in your dashboard to keep going.",
            "student" => "You've reached your credit limit on the Student plan. Upgrade to Standard, or turn on extra usage in your dashboard to buy more.",
            "standard" => "You've reached your credit limit on the Standard plan. Upgrade to Professional, or turn on extra usage in your dashboard to buy more.",
            "professional" => "You've reached your credit limit on the Professional plan. Turn on extra usage in your dashboard to buy more.",
            _ => "You've reached your credit limit. Manage your plan, or turn on extra usage in your dashboard to buy more.",
        } + resets;
    }

    private static string CreditsRequiredTranscript(UsageLimitInfo info)
    {
        // Zero or negative means no credits were ever bought, so the text is about switching Max
        // on rather than topping up.
        if (info.CreditsPurchased <= 0)
        {
            return "The Max level is billed separately from your plan and runs on usage credits you "
                + "buy up front. Add usage credits in your dashboard to switch it on, or pick another "
                + "level — those are covered by your plan.";
        }

        // N0 with invariant culture gives a whole number with comma grouping, e.g. 1234.5 shows as
        // "1,235".
        return "The Max level runs on usage credits, and this turn needs more than the "
            + info.CreditsRemaining.ToString(QuotaRefusal.CreditCountFormat, CultureInfo.InvariantCulture)
            + " you have left. Buy more usage credits in your dashboard to keep using it, or pick"
            + " another level — your plan's monthly allowance is untouched.";
    }
}
