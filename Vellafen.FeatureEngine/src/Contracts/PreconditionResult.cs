/*
 * A met-or-unmet check outcome: Ok sets only IsMet, and Fail adds a message and optional
 * resolution, both defaulting to empty strings rather than null.
 */
namespace Vellafen.FeatureEngine.Contracts;

public sealed record PreconditionResult
{
    public bool IsMet { get; init; }
    public string UserFacingMessage { get; init; } = "";
    public string Resolution { get; init; } = "";

    public static PreconditionResult Ok() => new() { IsMet = true };
    public static PreconditionResult Fail(string message, string resolution = "") => new()
    {
        IsMet = false,
        UserFacingMessage = message,
        Resolution = resolution
    };
}
