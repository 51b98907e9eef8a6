namespace Vellafen.Shared;

/// <summary>
/// The environment names an installed config may carry, the channels a user can select,
/// and the build stamp each channel publishes. One table here keeps every reader
/// accepting exactly the same set.
/// </summary>
public static class VellafenEnvironments
{
    public const string Production = "prod";
    public const string Development = "dev";

    /// <summary>
    /// The two settings a user can select. Stable is the default every install starts on.
    /// </summary>
    public const string StableChannel = "stable";
    public const string EarlyChannel = "early";

    /// <summary>
    /// Which environment a stable install reaches. The <see cref="Served"/> row is the one
    /// place the pairing lives and <see cref="EachChannelReachesOneEnvironment"/> refuses a
    /// table where no channel reaches it.
    /// </summary>
    public const string Default = Production;

    /// <summary>The build-channel labels each channel is stamped with.</summary>
    public const string StableBuildChannel = "release";
    public const string EarlyBuildChannel = "early";

    /// <summary>
    /// Matching trims the candidate and ignores case, so " PROD " counts as known.
    /// </summary>
    public static bool IsKnown(string environment) => All.Any((known) => Same(known, environment));

    public static bool IsChannel(string channel) => Channels.Any((known) => Same(known, channel));

    /// <summary>
    /// An unknown or blank environment falls back to the fallback's known spelling, and an unknown
    /// fallback lands on production, so the result is always one of All.
    /// </summary>
    public static string Normalize(string environment, string fallback = Production)
        => All.FirstOrDefault((known) => Same(known, environment)) ?? Normalized(fallback);

    /// <summary>
    /// Tries the input, then the fallback, then stable, so a garbled fallback still yields a
    /// selectable channel.
    /// </summary>
    public static string NormalizeChannel(string channel, string fallback = StableChannel)
        => Channels.FirstOrDefault((known) => Same(known, channel))
            ?? Channels.FirstOrDefault((known) => Same(known, fallback))
            ?? StableChannel;

    /// <summary>The environment a channel reaches.</summary>
    public static string ForChannel(string channel) =>
        Served.First((row) => Same(row.Channel, NormalizeChannel(channel))).Environment;

    /// <summary>The channel an environment reaches; an unlisted environment counts as production.</summary>
    public static string? ChannelOf(string environment) =>
        Served.First((row) => Same(row.Environment, Normalized(environment))).Channel;

    /// <summary>
    /// The build channel a channel publishes.
    /// </summary>
    public static string BuildChannelOf(string channel) =>
        Stamped.First((row) => Same(row.Channel, NormalizeChannel(channel))).Build;

    /// <summary>The channel a build is stamped with, or null for an unlisted one.</summary>
    public static string? ChannelOfBuild(string buildChannel)
    {
        // Build stamps are matched by exact value after trimming the candidate only; "Release "
        // matches "release".
        foreach (var row in Stamped)
            if (Same(row.Build, buildChannel))
                return row.Channel;
        return null;
    }

    /// <summary>
    /// Each channel and the environment it reaches.
    /// </summary>
    private static readonly (string Channel, string Environment)[] Served =
        EachChannelReachesOneEnvironment([(StableChannel, Production), (EarlyChannel, Development)]);

    /// <summary>
    /// Each channel and the build stamp it publishes.
    /// </summary>
    private static readonly (string Channel, string Build)[] Stamped =
        EveryChannelIsStampedOnItsOwnBuild([(StableChannel, StableBuildChannel), (EarlyChannel, EarlyBuildChannel)]);

    /// <summary>Everything the stamp may put in config.json.</summary>
    public static readonly IReadOnlyList<string> All = Served.Select((row) => row.Environment).ToArray();

    /// <summary>
    /// Channels and All are built from Served after its checks run, so both lists hold distinct
    /// names in the same row order.
    /// </summary>
    public static readonly IReadOnlyList<string> Channels = Served.Select((row) => row.Channel).ToArray();

    /// <summary>
    /// A channel that names no build stamp can never be confirmed on any installed
    /// build, so the toggle would claim a state it can't reach.
    /// </summary>
    private static (string Channel, string Build)[] EveryChannelIsStampedOnItsOwnBuild((string Channel, string Build)[] rows)
    {
        // Reads Served, so Stamped must stay declared after it; static fields initialise in
        // textual order and a reordered Served would still be null here.
        foreach (var (channel, _) in Served)
            if (!rows.Any((row) => Same(row.Channel, channel)))
                throw new InvalidOperationException(
                    $"Channel '{channel}' names no build stamp, so an installed build could never be told " +
                    $"apart from the channel the user selected.");

        // Compared ignoring case, matching how Same compares stamps on lookup.
        if (rows.Select((row) => row.Build).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new InvalidOperationException(
                $"Two channels share a build stamp: {string.Join(", ", rows.Select((row) => row.Build))}. " +
                $"A build could then belong to either channel.");

        return rows;
    }

    /// <summary>
    /// Two rows naming the same channel would make <see cref="ForChannel"/> answer with
    /// whichever came first and the toggle would publish a choice that doesn't take. Two
    /// channels aimed at one environment would do the same in the other direction.
    /// </summary>
    private static (string Channel, string Environment)[] EachChannelReachesOneEnvironment(
        (string Channel, string Environment)[] rows)
    {
        // Each check counts distinct values ignoring case against the row count, so "Early" and
        // "early" count as one duplicate.
        var channels = rows.Select((row) => row.Channel).ToArray();
        var environments = rows.Select((row) => row.Environment).ToArray();

        if (channels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new InvalidOperationException(
                $"Two channels share a name: {string.Join(", ", channels)}. A channel names exactly one environment.");

        if (environments.Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new InvalidOperationException(
                $"Two channels reach the same environment: {string.Join(", ", environments)}. " +
                $"The settings toggle could then never move the client.");

        // A fresh install may never have a user setting at all, so the default
        // environment has to be reachable from the first launch.
        if (!environments.Contains(Production, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"No channel reaches the default environment '{Production}', so a fresh install would have nowhere to go.");

        return rows;
    }

    /// <summary>
    /// Unlike Normalize this has no caller-supplied fallback, which is what lets ChannelOf map an
    /// unlisted environment to production's channel.
    /// </summary>
    private static string Normalized(string environment) =>
        All.FirstOrDefault((known) => Same(known, environment)) ?? Production;

    /// <summary>
    /// Only the candidate is trimmed; the known side is a constant from the tables.
    /// </summary>
    private static bool Same(string known, string? candidate) =>
        string.Equals(known, candidate?.Trim(), StringComparison.OrdinalIgnoreCase);
}
