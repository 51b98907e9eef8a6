namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Why a concept request did not come back, in words the host and the model can act on. A new service code is one
/// arm of <see cref="ConceptFailureReasons.ForServiceCode"/>.
/// </summary>
public sealed record ConceptFailure(string Reason, string Diagnostic)
{
    /// <summary>The failure for an error code the service returned, carrying its server message as the diagnostic.</summary>
    public static ConceptFailure FromServiceCode(string code, string diagnostic) =>
        new(ConceptFailureReasons.ForServiceCode(code), diagnostic);
}

/// <summary>The values of <see cref="ConceptFailure.Reason"/>, one constant so no two classifications can spell one differently.</summary>
public static class ConceptFailureReasons
{
    /// <summary>
    /// The wire spellings of a reason; the host and the model match on these exact strings, so
    /// renaming one changes what every reader of a failure sees.
    /// </summary>
    public const string RateLimited = "rateLimited";
    public const string Unavailable = "unavailable";
    public const string TimedOut = "timedOut";
    public const string Interrupted = "interrupted";
    public const string Unreadable = "unreadable";
    /// <summary>
    /// Refused and signed-out are never produced by the default arm: an unknown service code always
    /// reads as failed.
    /// </summary>
    public const string SignedOut = "signedOut";
    public const string Refused = "refused";
    public const string Failed = "failed";

    /// <summary>What a service error code means on this seam.</summary>
    public static string ForServiceCode(string code) => code switch
    {
        "rate_limited" => RateLimited,
        "concepts_unavailable" => Unavailable,
        "concepts_deadline" => TimedOut,
        "concepts_refused" => Refused,
        _ => Failed,
    };
}
