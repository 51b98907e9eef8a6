using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;

using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The acquire + access + commit + release sequence over one feature's
/// definition, made <see cref="IDisposable"/> so the lease is released
/// deterministically.
/// </summary>
/// <remarks>
/// <para>
/// The definition object is owned by a <see cref="ComReleaseScope"/>.
/// <see cref="IDisposable.Dispose"/> releases the selection access and then
/// exits the part edit context (<see cref="AssemblyEditPartScope"/>).
/// </para>
/// <para>
/// <see cref="Release"/> is the sole place that calls
/// <c>ReleaseSelectionAccess</c>. <see cref="Commit"/> calls it only when
/// <c>ModifyDefinition</c> returns false; a thrown <c>ModifyDefinition</c>
/// releases before propagating.
/// </para>
/// </remarks>
public sealed class FeatureDefinitionLease : IDisposable
{
    private readonly IFeatureDefinitionAccessor _accessor;
    private readonly IModelDoc2 _topDoc;
    private readonly IComponent2 _component;
    /// <summary>
    /// Set once selection access is released or handed back by a successful ModifyDefinition, so
    /// ReleaseSelectionAccess runs at most once.
    /// </summary>
    private bool _released;

    private FeatureDefinitionLease(
        object definition,
        IFeatureDefinitionAccessor accessor,
        IModelDoc2 topDoc,
        IComponent2 component)
    {
        Definition = definition;
        _accessor = accessor;
        _topDoc = topDoc;
        _component = component;
    }

    /// <summary>
    /// The accessed definition object; mutate it, then <see cref="Commit"/>.
    /// </summary>
    public object Definition { get; }

    /// <summary>
    /// Pulls the feature's definition object, checks that the accessor can
    /// handle it, and accesses its selections.
    /// </summary>
    /// <param name="lease">The accessed lease, or <see langword="null"/>.</param>
    /// <param name="failure">
    /// <see cref="OperationResult.Error"/> when there is no definition, when it
    /// does not match the accessor, or when <c>AccessSelections</c> throws.
    /// </param>
    public static bool TryAcquire(
        IFeature feature,
        IFeatureDefinitionAccessor accessor,
        IModelDoc2 topDoc,
        IComponent2 component,
        string featureName,
        out FeatureDefinitionLease? lease,
        out IOperationResult? failure)
    {
        lease = null;
        failure = null;

        // The definition is owned by the release scope, so the lease never frees the COM object
        // itself.
        object? definition = ComReleaseScope.Own(feature.GetDefinition());
        if (definition is null)
        {
            failure = OperationResult.Error(
                $"'{featureName}' has no definition object, so it is not a " +
                $"{accessor.DefinitionTypeName} feature.",
                durationMs: 0);
            return false;
        }

        // Checked before Access, because Access casts the definition without a type test and would
        // throw InvalidCastException.
        if (!accessor.CanAccess(definition))
        {
            failure = OperationResult.Error(
                $"'{featureName}' does not expose {accessor.DefinitionTypeName}, so it is not the " +
                $"feature family this tool edits.",
                durationMs: 0);
            return false;
        }

        try
        {
            accessor.Access(
                definition,
                topDoc,
                component);
        }
        catch (Exception exception)
        {
            // No lease exists on this path, so nothing needs releasing; the access call did not
            // complete.
            failure = OperationResult.Error(
                $"Could not lock '{featureName}' for editing ({accessor.DefinitionTypeName}." +
                $"AccessSelections): {exception.Message}",
                durationMs: 0);
            return false;
        }

        // The lease is built only after access succeeded, so every lease holds locked selections.
        lease = new FeatureDefinitionLease(definition, accessor, topDoc, component);
        return true;
    }

    public bool Commit(IFeature feature)
    {
        bool committed;
        try
        {
            // A true return means the feature took the definition, which ends the access, so no
            // release follows.
            committed = feature.ModifyDefinition(Definition, _topDoc, _component);
        }
        catch (Exception)
        {
            // Release before rethrowing so a throwing ModifyDefinition never leaves the selections
            // locked.
            Release();
            throw;
        }

        if (committed)
            _released = true;
        else
            Release();
        return committed;
    }

    /// <summary>
    /// Releases the selection access once; later calls, and calls after a
    /// successful <see cref="Commit"/>, do nothing.
    /// </summary>
    public void Release()
    {
        if (_released)
            return;

        _released = true;
        try
        {
            // The flag is set before this call, so a throwing release is not retried.
            _accessor.Release(Definition);
        }
        catch
        {
            // A failed release must not mask the caller's outcome.
        }
    }

    public void Dispose()
    {
        // Selection access is released before leaving the in-place edit context, the order the
        // class remarks describe.
        Release();

        AssemblyEditPartScope.ExitInPlaceEditContext(_topDoc, _component);
        }
}
