using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Opens and closes selection access on one kind of feature definition, so a
/// <see cref="FeatureDefinitionLease"/> can edit it and commit it back.
/// </summary>
public interface IFeatureDefinitionAccessor
{
    /// <summary>The definition interface this accessor handles, named in refusals.</summary>
    string DefinitionTypeName { get; }

    bool CanAccess(object definition);

    /// <summary>Opens selection access; paired with <see cref="Release"/> on the same definition.</summary>
    void Access(object definition, IModelDoc2 topDoc, IComponent2 component);

    void Release(object definition);
}
