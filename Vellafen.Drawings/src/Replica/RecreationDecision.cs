using Vellafen.FeatureEngine.Base;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Replica;

/// <summary>User-authorized replica safety decision; execution may only recreate in this state.</summary>
public abstract record RecreationDecision
{
    /// <summary>
    /// The private constructor keeps other derivations out, so Recreate and Follow are the only
    /// decisions.
    /// </summary>
    private RecreationDecision()
    {
    }

    public static RecreationDecision Recreated { get; } = new Recreate();

    public sealed record Recreate : RecreationDecision;

    public sealed record Follow(StandardFollowedBecause Because, string Why) : RecreationDecision;
}

/// <summary>The recreation authorization gate.</summary>
public static class ReplicaPolicy
{
    public const string EnvVarName = "VELLAFEN_DRAWINGS_REPLICA";

    // Policy toggle: on by default.
    // Delegated to the shared FeatureEngine contract.
    public static bool IsEnabled() => FeatureEngineEnvKeys.IsEnabled(EnvVarName, true);

    /// <summary>
    /// True when the user's current request asks for SolidWorks to redraw — the switch is on and the user's words are a
    /// request rather than a negative.
    /// </summary>
    public static bool AskedToRecreate(DrawingRequest? request, string? userWords) =>
        IsEnabled() && (request?.AsksToRecreate(userWords) ?? false);

    /// <summary>
    /// The authorization for <paramref name="request"/>, told only the text the user's current request is made of:
    /// a request for other than a copy follows the standard.
    /// </summary>
    public static RecreationDecision Decide(DrawingRequest? request, string? userWords, bool referenceOfTheModel)
    {
        // The switch is checked first, so switching it off overrides the model and the user's
        // words.
        if (!IsEnabled())
        {
            return new RecreationDecision.Follow(
                StandardFollowedBecause.RecreationSwitchedOff,
                $"{EnvVarName} is off");
        }

        // Nothing being drawn that the reference belongs to, so there is nothing to recreate.
        if (!referenceOfTheModel)
        {
            return new RecreationDecision.Follow(StandardFollowedBecause.NoReferenceOfTheModel, "no drawing of it is in play");
        }

        // If the request is null, this comparison is not true, so a missing request does not block
        // recreation.
        if (request?.AsksForOtherThanACopy(userWords) == true)
        {
            return new RecreationDecision.Follow(
                StandardFollowedBecause.TheUsersWords,
                $"the user asked for other than a copy ('{request.NotACopySaid}')");
        }

        // Recreation is the default once all three checks pass: the switch is on, a reference
        // drawing exists and nothing says otherwise.
        return RecreationDecision.Recreated;
    }
}
