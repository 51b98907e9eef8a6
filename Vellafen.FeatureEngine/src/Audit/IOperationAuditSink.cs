/*
 * Accepts operation audit entries one at a time through Append.
 */
namespace Vellafen.FeatureEngine.Audit;

public interface IOperationAuditSink
{
    void Append(OperationAuditEntry entry);
}
