using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One sanctioned way to mutate an assembly component from the assembly: enter Edit Part on the live
/// COMPONENT, make the change, leave, and read it back fresh in assembly context.
/// </summary>
/// <remarks>
/// The target is a <see cref="CadResolvedTarget"/>; read-back resolution goes through
/// <see cref="CadTargetResolver"/>.
/// </remarks>
public sealed class AssemblyMutationContext : IDisposable
{
    private readonly AssemblyEditPartScope _scope;
    private readonly CadResolvedTarget _target;
    /// <summary>
    /// Set only once EditSketch has produced an active sketch, so closing and disposing toggle the
    /// sketch off only when one is really open.
    /// </summary>
    private bool _sketchOpen;
    /// <summary>
    /// Once TryExitAndVerify has disposed the scope, this makes Dispose a no-op, so this class
    /// never disposes the scope twice.
    /// </summary>
    private bool _exited;

    private AssemblyMutationContext(AssemblyEditPartScope scope, CadResolvedTarget target)
    {
        _scope = scope;
        _target = target;
    }

    /// <summary>The top document of the resolved target; sketch and selection calls go through it.</summary>
    public IModelDoc2 TopDocument => _target.TopDocument;

    /// <summary>The document the owning feature and its geometry live in: the live component's
    /// document for a component target, the plain part for a part target.</summary>
    public IModelDoc2 TargetDocument => _target.TargetDocument;

    public IComponent2? Component => _target.Component;

    /// <summary>The feature to execute: the assembly-context feature when there is one, otherwise
    /// the target's own feature.</summary>
    public IFeature? ExecutionFeature => _target.AssemblyFeature ?? _target.Feature;

    /// <summary>
    /// COM errors are swallowed and read as null, so a sketch manager that cannot be read counts as
    /// "no active sketch".
    /// </summary>
    public ISketch? ActiveSketch
    {
        get
        {
            try { return ((ISketchManager?)TopDocument.SketchManager)?.ActiveSketch; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Enters Edit Part on the component-owned target. The caller guarantees nothing else is open.
    /// </summary>
    public static bool TryEnter(
        CadResolvedTarget target,
        out AssemblyMutationContext? context,
        out OperationResult? failure)
    {
        context = null;
        failure = null;

        var scope = AssemblyEditPartScope.Enter(target.TopDocument, target.Reference.ComponentPath);
        if (!scope.Success)
        {
            // The scope's own failure result is preferred. Otherwise its message is wrapped, with
            // a fixed message when it has none.
            failure = scope.FailureResult as OperationResult
                      ?? OperationResult.Error(scope.FailureResult?.UserFacingMessage ?? "Could not enter mutation context.", 0);
            // No context will own this scope, so it has to be released here before returning.
            scope.Dispose();
            return false;
        }

        // A component target must land IN that component. If SolidWorks edits a different one,
        // refuse rather than mutate the wrong part.
        if (target.Component != null && !EditTargetMatches(scope.TargetDoc, target.TopDocument))
        {
            // Leave Edit Part before reporting, so the wrong component's edit session is not left
            // open.
            scope.Dispose();
            failure = OperationResult.TargetFailure(
                "TARGET_CONTEXT_CHANGED",
                "SolidWorks entered Edit Part mode on a different component document than the durable target.",
                "Exit Edit Part, reactivate the assembly, and capture a fresh targetRef.");
            return false;
        }

        context = new AssemblyMutationContext(scope, target);
        return true;
    }

    /// <summary>
    /// Attaches to the assembly for editing the target's sketch in assembly context, without
    /// entering Edit Part.
    /// </summary>
    /// <param name="target">Must be a component target carrying the assembly-context handle.</param>
    public static bool TryAttachForSketchEdit(
        CadResolvedTarget target,
        out AssemblyMutationContext? context,
        out OperationResult? failure)
    {
        context = null;
        failure = null;
        if (target.Component == null)
        {
            failure = OperationResult.TargetFailure(
                "TARGET_CONTEXT_CHANGED",
                "Assembly sketch editing requires a resolved component target.", "");
            return false;
        }
        // A component alone is not enough: OpenSketch selects through the top document, which
        // needs the sketch mapped into assembly context.
        if (target.AssemblySketchFeature == null)
        {
            failure = OperationResult.TargetFailure(
                "TARGET_STALE",
                "SolidWorks could not map the target sketch into assembly context.",
                "Rebuild the assembly and capture a fresh targetRef.");
            return false;
        }

        // Edit Part is not entered here, so there is no edit target to check against the component
        // document.
        context = new AssemblyMutationContext(
            AssemblyEditPartScope.AttachForAssemblySketchEdit(
                target.TopDocument, target.TargetDocument, target.Component),
            target);
        return true;
    }

    /// <summary>Selects this target's sketch and opens it for editing, then proves the active sketch.</summary>
    public OperationResult? OpenSketch()
    {
        // The assembly-context sketch comes first because selection and EditSketch run on the top
        // document.
        var sketch = _target.AssemblySketchFeature ?? _target.SketchFeature;
        if (sketch == null)
        {
            return OperationResult.TargetFailure(
                "TARGET_STALE", "The durable target no longer resolves to an owning sketch.", "");
        }
        try
        {
            // Clearing first, together with append=false below, leaves this sketch as the only
            // selection that EditSketch acts on.
            TopDocument.ClearSelection2(true);
            if (!sketch.Select2(false, -1))
            {
                return OperationResult.TargetFailure(
                    "TARGET_STALE",
                    $"Could not select sketch '{_target.Reference.OwningSketch}' in assembly context.", "");
            }
            TopDocument.EditSketch();
            _sketchOpen = true;
            // This is recorded on the scope before the active-sketch check, so it stays set even
            // if that check fails.
            _scope.SketchEditedOnTopDoc = true;
            if (ActiveSketch == null)
            {
                // EditSketch reports nothing, so an active sketch is the only proof it opened. The
                // flag is cleared so nothing later tries to close a sketch that never opened.
                _sketchOpen = false;
                return OperationResult.Error(
                    $"EditSketch opened no active sketch for '{_target.Reference.OwningSketch}'.", 0);
            }
            return null;
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"Could not open sketch '{_target.Reference.OwningSketch}' in assembly context: {ex.Message}", 0);
        }
    }

    public void CloseSketchAndRebuild()
    {
        if (_sketchOpen)
        {
            // The argument true closes the sketch with a rebuild. Dispose passes false to abandon
            // the sketch instead.
            TopDocument.InsertSketch2(true);
            _sketchOpen = false;
        }
        TopDocument.ClearSelection2(true);
    }

    /// <summary>Whether SolidWorks is in Edit Part on <paramref name="assemblyDoc"/>. Thin wrapper
    /// over <see cref="AssemblyEditPartScope.IsComponentEditActive"/>.</summary>
    public static bool IsEditPartActive(IModelDoc2 assemblyDoc) => IsComponentEditActive(assemblyDoc);

    /// <summary>Read-back target: the freshly re-resolved target after the mutation. Set by
    /// <see cref="TryExitAndVerify"/>. Null until then.</summary>
    public CadResolvedTarget? Refreshed { get; private set; }

    /// <summary>
    /// Exits Edit Part, re-resolves the target's feature from the top document, rebuilds for
    /// read-back, and runs <paramref name="verify"/> against that fresh read-back. Only if
    /// verification passes is the edit considered committed; otherwise the caller rolls back.
    /// </summary>
    public bool TryExitAndVerify(
        Func<CadResolvedTarget, bool> verify,
        out CadTargetRef? refreshedTarget,
        out OperationResult? failure)
    {
        refreshedTarget = null;
        failure = null;

        // The name is read while the edit session is still live. It falls back to the stored
        // feature name, then the sketch name, then an empty string.
        var featureName = SafeFeatureName(ExecutionFeature) ?? _target.Reference.OwningFeature
                          ?? _target.Reference.OwningSketch ?? "";

        try { CloseSketchAndRebuild(); }
        catch (Exception ex)
        {
            failure = OperationResult.Error($"Failed to commit the assembly-context sketch edit: {ex.Message}", 0);
            return false;
        }
        finally
        {
            // This runs even when the commit throws, so Edit Part is always left and a later
            // Dispose does nothing.
            _scope.Dispose();
            _exited = true;
        }

        // Re-resolving while SolidWorks is still editing another document would read the feature
        // from the wrong context, so stop first.
        if (!AssemblyEditPartScope.IsKnownToBeInAssemblyContext(TopDocument))
        {
            failure = OperationResult.TargetFailure(
                "TARGET_CONTEXT_CHANGED",
                AssemblyEditPartScope.ReadEditContext(TopDocument) == AssemblyEditPartScope.EditContextRead.Unreadable
                    ? "SolidWorks would not say which document it is editing after the mutation, so whether the original assembly editing context was restored could not be established."
                    : "SolidWorks did not restore the original assembly editing context after the mutation.",
                "Click Edit Assembly to recover, rebuild, and retry.");
            return false;
        }

        // Re-resolve from the TOP document with the unchanged component path.
        if (!CadTargetResolver.TryResolveFeature(
                TopDocument, null, featureName, _target.Reference.ComponentPath,
                null,
                out var fresh, out failure))
        {
            return false;
        }

        // Rebuild the owning model before measuring.
        Vellafen.FeatureEngine.Base.RebuildDeferral.RebuildForReadBack(fresh.TargetDocument);

        // This is published before verify runs, so the caller still has the fresh target when
        // verification fails or throws.
        Refreshed = fresh;
        refreshedTarget = fresh.Reference;

        bool passed;
        try { passed = verify(fresh); }
        catch (Exception ex)
        {
            failure = OperationResult.Error($"Assembly mutation read-back threw: {ex.Message}", 0);
            return false;
        }

        if (!passed)
        {
            // A false verdict is kept apart from thrown errors: the edit was accepted but did not
            // persist, and the caller must roll back.
            failure = OperationResult.SilentFailure(
                "SolidWorks accepted the assembly-context edit, but fresh read-back after Edit Assembly showed that it did not persist. The operation was failed closed and rollback was requested.", 0);
            return false;
        }

        return true;
    }

    public void Dispose()
    {
        if (_exited) return;
        try
        {
            // Leave the sketch without rebuilding. Errors are ignored so the scope below is still
            // released.
            if (_sketchOpen) { TopDocument.InsertSketch2(false); _sketchOpen = false; }
        }
        catch { }
        _scope.Dispose();
        _exited = true;
    }

    private static bool EditTargetMatches(IModelDoc2 expectedTarget, IModelDoc2 assemblyDoc)
    {
        // A null expected document or an unreadable edit target counts as a mismatch, so TryEnter
        // refuses.
        if (expectedTarget == null) return false;
        var editTarget = AssemblyEditPartScope.TryGetEditTargetDocument(assemblyDoc);
        if (editTarget == null) return false;

        // Compare by path (or title), falling back to reference identity if the documents can't be read.
        try
        {
            // The comparison ignores case, and the title is used when the path name is null.
            var expectedPath = expectedTarget.GetPathName() ?? expectedTarget.GetTitle() ?? "";
            var actualPath = editTarget.GetPathName() ?? editTarget.GetTitle() ?? "";
            return string.Equals(expectedPath, actualPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return ReferenceEquals(expectedTarget, editTarget);
        }
    }

    private static bool IsComponentEditActive(IModelDoc2 assemblyDoc)
        => AssemblyEditPartScope.IsComponentEditActive(assemblyDoc);

    private static string? SafeFeatureName(IFeature? feature)
    {
        // A blank or throwing name gives null, so the caller falls back to the names stored on the
        // reference.
        try { return string.IsNullOrWhiteSpace(feature?.Name) ? null : feature!.Name; }
        catch { return null; }
    }
}
