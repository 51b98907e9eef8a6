namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// The timings of a polled turn job: how long one submit or poll request may take, how long to
/// wait between polls, and how long a 404 right after acceptance is read as a replica that has
/// not seen the job yet.
/// </summary>
internal static class TurnJobBudget
{
    /// <summary>One submit request, body upload included.</summary>
    public static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>One poll request; a poll only reads the job's state.</summary>
    public static readonly TimeSpan PollRequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The default wait before the next poll or submit.</summary>
    public static readonly TimeSpan PollAfter = TimeSpan.FromSeconds(1);

    /// <summary>The longest wait a Retry-After is followed for.</summary>
    public static readonly TimeSpan LongestPollWait = TimeSpan.FromSeconds(30);

    /// <summary>How long after acceptance a 404 may still be a replica behind the one that accepted.</summary>
    public static readonly TimeSpan CrossReplicaReadLag = TimeSpan.FromSeconds(10);

    /// <summary>The wait before the next poll: the server's Retry-After when it gave one, within
    /// <see cref="PollAfter"/> and <see cref="LongestPollWait"/>, else <see cref="PollAfter"/>.</summary>
    public static TimeSpan NextPoll(TimeSpan? retryAfter)
    {
        if (retryAfter is not { } asked || asked <= PollAfter)
            return PollAfter;
        return asked > LongestPollWait ? LongestPollWait : asked;
    }
}

/// <summary>Wire details of turn jobs.</summary>
internal static class TurnJobWire
{
    /// <summary>A fresh id for one submission; the gateway keys the job and its sealed result by it.</summary>
    public static string NewJobId() => Guid.NewGuid().ToString("N");
}
