using System;
using System.Linq;
using System.Net.Http;

namespace Vellafen.AddIn.Core.Version;

using Version = System.Version;

/// <summary>
/// Reads the update advisory headers off a server response. Reading them never costs a request.
/// </summary>
internal static class UpdateAdvisory
{
    /// <summary>The newest published version, or <see langword="null"/> when the server said none.</summary>
    public static Version? LatestVersion(HttpResponseMessage response)
    {
        var header = First(response, "X-Vellafen-Latest-Version");
        // A missing, empty or unparsable header all mean the server gave no version.
        return Version.TryParse(header, out var latest) ? latest : null;
    }

    /// <summary>
    /// The severity the server <b>stated</b>, or <see langword="null"/> when it stated none.
    /// </summary>
    public static UpdateSeverity? StatedSeverity(HttpResponseMessage response)
    {
        // Presence is checked apart from the value, so an empty header still counts as stated and
        // so as mandatory.
        if (!response.Headers.Contains("X-Vellafen-Update"))
            return null;

        // Only an exact "optional" is optional; any other stated value is mandatory.
        var value = First(response, "X-Vellafen-Update");
        return string.Equals(
            value,
            "optional",
            StringComparison.OrdinalIgnoreCase)
            ? UpdateSeverity.Optional
            : UpdateSeverity.Mandatory;
    }

    /// <summary>
    /// The severity the panel acts on: an offer that states none is treated as optional.
    /// </summary>
    public static UpdateSeverity SeverityOfOffer(HttpResponseMessage response) =>
        StatedSeverity(response) ?? UpdateSeverity.Optional;

    /// <summary>The wire spelling of a severity, for logs and the planner-input trace.</summary>
    public static string Wire(UpdateSeverity severity) =>
        severity == UpdateSeverity.Optional
            ? "optional"
            : "mandatory";

    /// <summary>
    /// The first value of a header, or <see langword="null"/>.
    /// </summary>
    private static string? First(HttpResponseMessage response, string header)
    {
        // Only response headers are read, not content headers.
        if (!response.Headers.TryGetValues(header, out var values))
            return null;

        return values.FirstOrDefault();
    }
}
