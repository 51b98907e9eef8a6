/*
 * Where a rebuild error came from: a part feature, an assembly mate, or AssemblyRef.
 */
namespace Vellafen.FeatureEngine.Base;

public enum RebuildErrorOrigin
{
    PartFeature,
    AssemblyMate,
    AssemblyRef,
}
