/*
 * Three grades of geometry consistency: consistent, soft inconsistency, or hard inconsistency.
 */
namespace Vellafen.FeatureEngine.Base;

public enum GeometryConsistency
{
    Consistent,
    SoftInconsistency,
    HardInconsistency
}
