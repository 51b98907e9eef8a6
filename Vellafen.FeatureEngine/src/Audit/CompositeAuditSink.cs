/*
 * Sends each audit entry to every sink it was built with, in the order given. A sink that throws
 * is recorded under its type name, and the remaining sinks still receive the entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Audit;

public sealed class CompositeAuditSink : IOperationAuditSink
{
    private readonly IReadOnlyList<IOperationAuditSink> _sinks;

    public CompositeAuditSink(params IOperationAuditSink?[] sinks)
    {
        // A null array gives an empty composite, and null entries are dropped so Append never has
        // to check for them.
        _sinks = (sinks ?? System.Array.Empty<IOperationAuditSink?>())
            .Where(s => s is not null)
            .Cast<IOperationAuditSink>()
            .ToArray();
    }

    public void Append(OperationAuditEntry entry)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                sink.Append(entry);
            }
            catch (System.Exception exception)
            {
                AuditSinkFailure.Note(sink.GetType().Name, exception);
            }
        }
    }
}
