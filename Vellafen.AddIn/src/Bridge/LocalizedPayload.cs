using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Builds payloads that carry a localization code, and optional interpolation
/// parameters, beside the rendered display string.
/// </summary>
internal static class LocalizedPayload
{
    /// <summary>The localization-key sibling beside a rendered display string.</summary>
    public const string CodeKey = "code";

    /// <summary>The interpolation sibling beside it ("is a {extension} file.").</summary>
    public const string ParamsKey = "params";

    /// <summary>
    /// Mutates and returns the same payload; params is written only when args has entries, so an
    /// empty object adds no key.
    /// </summary>
    internal static JObject Stamp(JObject payload, string code, JObject args = null)
    {
        payload[CodeKey] = code;
        if (args is { Count: > 0 })
            payload[ParamsKey] = args;

        return payload;
    }

    /// <summary>
    /// Null becomes an empty string so the detail key is always present.
    /// </summary>
    internal static JObject Detail(string value) => new() { ["detail"] = value ?? string.Empty };

    internal static JObject Count(int count) => new() { ["count"] = count };

    internal static JObject FileName(string fileName) => new() { ["fileName"] = fileName };

    internal static JObject Text(string code, string transcript, JObject args = null)
        => Stamp(new JObject { ["text"] = transcript }, code, args);

    internal static JObject Error(string code, string transcript, JObject args = null)
        => Stamp(new JObject { ["message"] = transcript }, code, args);

    internal static JObject Failure(string code, string transcript, JObject args = null)
        => Stamp(new JObject { ["error"] = transcript, ["success"] = false }, code, args);

    /// <summary>
    /// Stamps the protected-path approval tag, with the pattern as its detail, onto a
    /// payload; returns false and leaves the payload untouched when the pattern is empty.
    /// </summary>
    internal static bool StampProtectedPathApproval(JObject payload, string pattern)
    {
        // Throws on a null pattern; only an empty one is treated as absent.
        if (pattern.Length == 0)
            return false;

        Stamp(payload, "agent.protectedPathApproval", Detail(pattern));
        return true;
    }
}
