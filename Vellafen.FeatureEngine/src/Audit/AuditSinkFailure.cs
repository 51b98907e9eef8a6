/*
 * Process-wide tally of audit writes that were swallowed instead of thrown. Note increments the
 * count atomically and keeps a "where: ExceptionType" label for the latest one. Describe turns
 * both into one status line.
 */
using System;
using System.Threading;

namespace Vellafen.FeatureEngine.Audit;

public static class AuditSinkFailure
{
    private static long _count;

    public static long Count => Interlocked.Read(ref _count);

    public static string Last => _last;

    public static void Note(string where, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Interlocked.Increment(ref _count);
        // Keeps only the exception type name, not its message.
        _last = where + ": " + exception.GetType().Name;
    }

    public static string Describe()
        => Count == 0
            ? "every operation reached the audit trail"
            : $"{Count} audit write(s) failed this session; last={Last}";

    private static volatile string _last = "";
}
