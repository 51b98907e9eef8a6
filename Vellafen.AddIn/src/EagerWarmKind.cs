/*
 * Two kinds of eager warm-up; BaselineMetadata is the default value.
 */
namespace Vellafen.AddIn.Core;

public enum EagerWarmKind
{
    BaselineMetadata,
    RagFeatureIndex,
}
