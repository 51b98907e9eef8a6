/*
 * Holds one optional, process-wide trace-id resolver. CurrentTraceId returns null when no resolver
 * is set. If the resolver throws, it counts the failure through AuditSinkFailure and also returns
 * null, so an audit row is still written.
 */
using System;

namespace Vellafen.FeatureEngine.Audit;

public static class AuditTraceCorrelation
{
    private static Func<string?>? _resolver;

    public static void UseResolver(Func<string?> resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static string? CurrentTraceId()
    {
        try
        {
            return _resolver?.Invoke();
        }
        catch (Exception ex)
        {
            AuditSinkFailure.Note(nameof(AuditTraceCorrelation), ex);
            return null;
        }
    }
}
