using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// A rule's kind, read off its path and channel with no file edit: a copy-channel rule is `copy`;
/// on the learn channel, a typography path is `typography` and every other path is `policy`.
/// </summary>
public static class RuleKinds
{
    public const string Policy = "policy";
    public const string Typography = "typography";
    public const string Copy = "copy";

    private const string TypographyPathPrefix = "learn.typography.";
    private const string DimensionTextHeightPath = "learn.dimensions.textHeightMm";

    /// <summary>The kind a path and channel carry.</summary>
    public static string Of(string path, string channel)
    {
        if (string.Equals(channel, RuleKinds.Copy, StringComparison.Ordinal)) return RuleKinds.Copy;
        return path is not null
               && (path.StartsWith(RuleKinds.TypographyPathPrefix, StringComparison.Ordinal)
                   || string.Equals(path, RuleKinds.DimensionTextHeightPath, StringComparison.Ordinal))
            ? RuleKinds.Typography
            : RuleKinds.Policy;
    }

    public static string Of(StandardRule rule) => Of(rule?.Path, rule?.Channel);

    /// <summary>
    /// True for a kind the `any` scope may stand in for when no scope's own rule exists (RE21a). A
    /// policy rule is the exception: it falls back to nothing — a verdict that would not have been
    /// the standard's, given to a part type it was never written for.
    /// </summary>
    public static bool FallsBackToAny(string kind) => !string.Equals(kind, Policy, StringComparison.Ordinal);

}
