using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Enters in-place editing of an assembly component for the life of the scope. Dispose commits open
/// sketches, returns to assembly editing and rebuilds, only when edit mode was actually entered.
/// </summary>
public sealed class AssemblyEditPartScope : IDisposable
{
    private readonly bool _success;

    [MemberNotNullWhen(true, nameof(TopDoc), nameof(TargetDoc))]
    public bool Success => _success;

    public IOperationResult? FailureResult { get; }

    public IModelDoc2? TopDoc { get; }

    public IModelDoc2? TargetDoc { get; }

    public IComponent2? Component { get; }

    public bool EnteredEditMode { get; }

    /// <summary>
    /// Set when the sketch edit belongs to the assembly; Dispose then skips committing a sketch on
    /// TargetDoc.
    /// </summary>
    public bool SketchEditedOnTopDoc { get; set; }

    private readonly ILogger? _logger;

    // EditPart2 status reported when the component must be resolved (suppressed or lightweight).
    private const int UnresolvedComponentStatus = -4;
    // IComponent2.SetSuppression2 result when the suppression state change was applied.
    private const int SuppressionChangeOk = 2;

    // swEditPartCommandStatus_e values reported by EditPart2.
    private const int EditPartSuccessful = 0;
    private const int EditPartWarningNotPositioned = 1;
    private const int EditPartError = -1;
    private const int EditPartErrorSaveFirst = -2;
    private const int EditPartErrorSelectComponent = -3;
    private const int EditPartErrorReadOnly = -5;

    private AssemblyEditPartScope(
        bool success,
        IOperationResult? failureResult,
        IModelDoc2? topDoc,
        IModelDoc2? targetDoc,
        IComponent2? component,
        bool enteredEditMode,
        ILogger? logger = null)
    {
        _success = success;
        FailureResult = failureResult;
        TopDoc = topDoc;
        TargetDoc = targetDoc;
        Component = component;
        EnteredEditMode = enteredEditMode;
        _logger = logger;
    }

    /// <summary>
    /// A part document becomes a successful scope with no edit mode, so Dispose does nothing. An
    /// assembly needs componentPath unless allowTopLevelAssembly is set.
    /// </summary>
    public static AssemblyEditPartScope Enter(IModelDoc2 doc, string componentPath, bool allowTopLevelAssembly = false, ILogger? logger = null)
    {
        if (doc is null) {
            return Failed(OperationResult.Error("No SolidWorks document is currently open."));
        }

        if (DocumentContext.IsPart(doc)) {
            return new AssemblyEditPartScope(true, null, doc, doc, null, false, logger);
        }

        if (!DocumentContext.IsAssembly(doc)) {
            return Failed(OperationResult.PreconditionFailed(
                "This operation requires an open Part or Assembly document.",
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again."));
        }

        // With a blank path and top-level editing allowed, the assembly itself is the target and
        // no component edit is entered.
        if (string.IsNullOrWhiteSpace(componentPath) & allowTopLevelAssembly) {
            return new AssemblyEditPartScope(true, null, doc, doc, null, false, logger);
        }

        if (string.IsNullOrWhiteSpace(componentPath)) {
            return Failed(OperationResult.PreconditionFailed(
                "componentPath is required when the active document is an Assembly. "
                + "Provide the component instance name (e.g. 'Crank Shaft final-1') so the tool can route the new "
                + "feature into the correct component.",
                "Call list_components() first, then retry with componentPath='<instance name>'."));
        }

        var (component, document, resolveError) = AssemblyComponentResolver.Resolve(doc, componentPath);
        if (resolveError is not null) {
            return Failed(resolveError);
        }

        if (component is null || document is null) {
            return Failed(OperationResult.PreconditionFailed(
                $"Failed to resolve component '{componentPath}'.",
                "Verify the instance name with list_components() and retry."));
        }

        // Prior feature may have left components selected. Selecting our target while another is
        // still selected causes EditPart2 to fail with status -3.
        try { doc.ClearSelection2(true); } catch { }

        // Every failure after the selection is made clears it again, so a failed entry leaves no
        // selection for the next operation.
        bool selected;
        try {
            // IComponent2.Select4 selects the component instance so that EditPart2 in the next step
            // recognises the selection.
            selected = component.Select4(false, null, false);
        } catch (Exception ex) {
            try { doc.ClearSelection2(true); } catch { }
            return Failed(OperationResult.Error(
                $"IComponent2.Select4 threw while selecting '{componentPath}' for Edit Part: " + ex.Message));
        }

        if (!selected) {
            try { doc.ClearSelection2(true); } catch { }
            return Failed(OperationResult.PreconditionFailed(
                $"IComponent2.Select4 returned false for component '{componentPath}'. "
                    + "The component may be hidden, suppressed, or in a state that prevents selection.",
                "Right-click the component in the feature tree, choose 'Set to Resolved' (if lightweight) or "
                + "'Show Component' (if hidden), then retry."));
        }

        var asmDoc = (IAssemblyDoc)doc;
        var (editInfo, editError) = TryEnterEditPart(asmDoc, doc, componentPath);
        if (editError is not null) {
            return Failed(editError);
        }

        // The component must be resolved first. Resolve it, select the component again (resolving invalidates the
        // selection) and retry the entry once.
        if (editInfo == UnresolvedComponentStatus && TryResolveComponent(component)) {
            try { component.Select4(false, null, false); } catch { }
            (editInfo, editError) = TryEnterEditPart(asmDoc, doc, componentPath);
            if (editError is not null) {
                return Failed(editError);
            }
        }

        // A positive status, such as "not positioned" (1), is only a warning and still enters edit
        // mode.
        if (editInfo < 0) {
            try { doc.ClearSelection2(true); } catch { }
            return Failed(OperationResult.PreconditionFailed(
                $"Could not enter Edit Part mode on component '{componentPath}' "
                    + $"(EditPart2 status={editInfo}: {DecodeStatus(editInfo)}). "
                    + "The component may be virtual, suppressed, or read-only.",
                ResolutionFor(editInfo)));
        }

        return new AssemblyEditPartScope(true, null, doc, document, component, true, logger);
    }

    // Attaches a scope to a sketch entered in assembly edit mode. The sketch edit is owned by the top document.
    internal static AssemblyEditPartScope AttachForAssemblySketchEdit(IModelDoc2 topDoc, IModelDoc2 targetDoc, IComponent2 component, ILogger? logger = null)
    {
        return new AssemblyEditPartScope(
            success: true, failureResult: null, topDoc: topDoc, targetDoc: targetDoc, component: component, enteredEditMode: true,
            logger: logger)
        {
            SketchEditedOnTopDoc = true,
        };
    }

    /// <summary>
    /// Order matters: sketches are committed and selections cleared before the assembly is
    /// activated and EditAssembly is called, and the rebuild runs last. Each step swallows its own
    /// failure so the later ones still run.
    /// </summary>
    public void Dispose()
    {
        if (!EnteredEditMode) {
            return;
        }

        // On the part we were editing: if a sketch is still open, insert it and clear the selection before control
        // returns to the pipeline. When the sketch was entered through an assembly edit, TopDoc owns the edit.
        if (TargetDoc is not null && !SketchEditedOnTopDoc) {
            var partActive = false;
            try {
                var sm = (ISketchManager)TargetDoc.SketchManager;
                partActive = sm?.ActiveSketch is not null;
            } catch (Exception ex) {
                _logger?.LogDebug(ex, "Reading ActiveSketch threw during scope dispose — assuming no open sketch");
            }

            if (partActive) {
                try {
                    TargetDoc.InsertSketch2(true);
                } catch (Exception ex) {
                    _logger?.LogDebug(ex, "InsertSketch2(true) threw during scope dispose while saving an open part sketch");
                }
            }

            try {
                TargetDoc.ClearSelection2(true);
            } catch (Exception ex) {
                _logger?.LogWarning(ex, "ClearSelection2 on TargetDoc threw during scope dispose");
            }
        }

        // Close out for the containing assembly. A sketch opened in the assembly context can still be active here
        // and needs its own commit before the assembly edit ends.
        if (TopDoc is not null) {
            var assemblyActive = false;
            try {
                assemblyActive = ((ISketchManager)TopDoc.SketchManager)?.ActiveSketch is not null;
            } catch (Exception ex) {
                _logger?.LogDebug(ex, "Reading TopDoc ActiveSketch threw during scope dispose");
            }

            if (assemblyActive) {
                try {
                    TopDoc.InsertSketch2(true);
                } catch (Exception ex) {
                    _logger?.LogDebug(ex, "InsertSketch2(true) threw while saving an open assembly-context sketch");
                }
            }

            try {
                TopDoc.ClearSelection2(true);
            } catch (Exception ex) {
                _logger?.LogWarning(ex, "ClearSelection2 on TopDoc threw during scope dispose");
            }
        }

        TryActivateAssembly(TopDoc);

        if (TopDoc is IAssemblyDoc asmDoc) {
            try {
                asmDoc.EditAssembly();
            } catch (Exception ex) {
                _logger?.LogWarning(ex,
                    "IAssemblyDoc.EditAssembly() failed during scope dispose. SolidWorks may be stuck in Edit Part mode. The user may need to manually click 'Edit Assembly' to recover.");
            }

            // A second clear-and-EditAssembly is made if the edit target still reads as a
            // component after the first attempt.
            if (IsComponentEditActive(TopDoc)) {
                try { TopDoc.ClearSelection2(true); } catch { }
                try { asmDoc.EditAssembly(); } catch { }
            }

            RebuildDeferral.Rebuild(TopDoc);
        }
    }

    // The edit context of an assembly document: editing the assembly itself, editing a component in place,
    // or not readable.
    internal enum EditContextRead { Assembly, Component, Unreadable }

    /// <summary>
    /// A non-assembly document is treated as assembly context. A throwing or non-document edit
    /// target is Unreadable, which callers must not take as assembly context.
    /// </summary>
    internal static EditContextRead ReadEditContext(IModelDoc2 assemblyDoc)
    {
        if (assemblyDoc is not IAssemblyDoc asmDoc) {
            return EditContextRead.Assembly;
        }

        object? editTarget;
        try {
            editTarget = ComReleaseScope.Own(asmDoc.GetEditTarget());
        } catch {
            return EditContextRead.Unreadable;
        }

        if (editTarget is not IModelDoc2 targetDoc) {
            return EditContextRead.Unreadable;
        }

        // An edit target other than this document means a component is being edited in place.
        if (!SameDocument(targetDoc, assemblyDoc)) {
            return EditContextRead.Component;
        }

        return EditContextRead.Assembly;
    }

    // True when the assembly is inside an in-place component edit (EditPart2), false otherwise.
    internal static bool IsComponentEditActive(IModelDoc2 assemblyDoc)
    {
        // An Unreadable context gives false here as well, so both this and
        // IsKnownToBeInAssemblyContext are false when the state cannot be read.
        return ReadEditContext(assemblyDoc) == EditContextRead.Assembly ? false : ReadEditContext(assemblyDoc) == EditContextRead.Component;
    }

    // True when the edit context is known to be the assembly itself. An unreadable edit target or a component edit
    // returns false.
    internal static bool IsKnownToBeInAssemblyContext(IModelDoc2 assemblyDoc)
    {
        return ReadEditContext(assemblyDoc) == EditContextRead.Assembly;
    }

    public static IModelDoc2? TryGetEditTargetDocument(IModelDoc2 assemblyDoc)
    {
        if (assemblyDoc is not IAssemblyDoc asmDoc) {
            return null;
        }

        try {
            return asmDoc.GetEditTarget() as IModelDoc2;
        } catch {
            return null;
        }
    }

    public static string? TryGetEditTargetComponentName(IModelDoc2 assemblyDoc)
    {
        if (assemblyDoc is not IAssemblyDoc asmDoc) {
            return null;
        }

        try {
            var name = ((IComponent2)asmDoc.GetEditTargetComponent())?.Name2;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Compares by path when either document has one; two unsaved documents with no paths fall back
    /// to title. Any exception counts as different documents.
    /// </summary>
    private static bool SameDocument(IModelDoc2 left, IModelDoc2 right)
    {
        if (ReferenceEquals(left, right)) {
            return true;
        }

        try {
            var leftPath = left.GetPathName() ?? "";
            var rightPath = right.GetPathName() ?? "";
            if (leftPath.Length > 0 || rightPath.Length > 0) {
                return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(left.GetTitle() ?? "", right.GetTitle() ?? "", StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    // Restore assembly edit-content after a component hand-edit left SolidWorks in
    // component-controlling focus. The assembly doc must be active first; clear the consumer
    // selection inside component edit, then EditAssembly.
    public static void ExitInPlaceEditContext(IModelDoc2 topDoc, IComponent2? component)
    {
        if (component is null) {
            return;
        }

        // When the rebuild deferral takes the exit it runs later as a unit; otherwise it runs
        // immediately.
        if (RebuildDeferral.TryDeferExit(topDoc, () => ExitNow(topDoc))) {
            return;
        }

        ExitNow(topDoc);
    }

    // Same as ExitInPlaceEditContext, without deferring the exit.
    public static void ExitInPlaceEditContextNow(IModelDoc2 topDoc, IComponent2? component)
    {
        if (component is null) {
            return;
        }

        ExitNow(topDoc);
    }

    // Clear selection, activate the assembly doc, EditAssembly(), EditRebuild3() — as one unit.
    private static void ExitNow(IModelDoc2 topDoc)
    {
        // Skips everything, including the rebuild, only when the assembly context is confirmed. An
        // unreadable context still goes through the exit.
        if (topDoc is IAssemblyDoc && IsKnownToBeInAssemblyContext(topDoc)) {
            return;
        }

        try { topDoc.ClearSelection2(true); } catch { }
        TryActivateAssembly(topDoc);

        if (topDoc is IAssemblyDoc asmDoc) {
            try { asmDoc.EditAssembly(); } catch { }
            if (IsComponentEditActive(topDoc)) {
                try { topDoc.ClearSelection2(true); } catch { }
                try { asmDoc.EditAssembly(); } catch { }
            }

            try { topDoc.EditRebuild3(); } catch { }
        }
    }

    // The owning SolidWorks instance can have several assemblies open; edit state is
    // document state, so the assembly doc must be the active doc before EditAssembly().
    private static void TryActivateAssembly(IModelDoc2? topDoc)
    {
        if (topDoc is null) {
            return;
        }

        var swApp = SwApplicationContext.Current;
        if (swApp is null) {
            return;
        }

        string? title = null;
        try {
            title = topDoc.GetTitle();
        } catch {
        }

        // ActivateDoc3 locates the document by title, so without a title the activation is skipped
        // and EditAssembly runs against whichever document is active.
        if (string.IsNullOrWhiteSpace(title)) {
            return;
        }

        try {
            int activateErrors = 0;
            ComReleaseScope.Own(swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swUserDecision, ref activateErrors));
        } catch {
        }
    }

    private static AssemblyEditPartScope Failed(IOperationResult error)
    {
        return new AssemblyEditPartScope(false, error, null, null, null, false);
    }

    private static string DecodeStatus(int info)
    {
        return info switch {
            EditPartSuccessful => "Successful",
            EditPartWarningNotPositioned => "Component not positioned (warning)",
            EditPartError => "Generic Edit-Part failure",
            EditPartErrorSaveFirst => "Assembly must be saved first",
            EditPartErrorSelectComponent => "Component must be selected",
            UnresolvedComponentStatus => "Component must be resolved (not suppressed/lightweight)",
            EditPartErrorReadOnly => "Component must have write access",
            _ => $"Unknown swEditPartCommandStatus_e value {info}",
        };
    }

    private static string ResolutionFor(int info)
    {
        return info switch {
            EditPartErrorSaveFirst =>
                "Save the assembly (Ctrl+S) and retry. Edit Part requires a saved assembly.",
            EditPartErrorSelectComponent =>
                "The component selection was lost. Pass componentPath again — the resolver re-selects internally.",
            UnresolvedComponentStatus =>
                "The scope already tried to resolve it and SolidWorks still refuses. Call unsuppress_component"
                + "(componentPath=...) and retry; if that also fails the component is suppressed in this configuration or its file is missing.",
            EditPartErrorReadOnly =>
                "The component file is read-only on disk. Clear the read-only flag and retry.",
            _ => "Open the component part directly in SolidWorks to verify it can be edited, then retry.",
        };
    }

    // Negative swEditPartCommandStatus_e values fail the edit. Returns the lower of the return value and the
    // reported status, and a thrown EditPart2 as a typed failure.
    private static (int Status, IOperationResult? Error) TryEnterEditPart(IAssemblyDoc asmDoc, IModelDoc2 doc, string componentPath)
    {
        int editInfo = 0;
        int hr;
        try {
            hr = asmDoc.EditPart2(true, false, ref editInfo);
        } catch (Exception ex) {
            try { doc.ClearSelection2(true); } catch { }
            return (0, OperationResult.Error($"IAssemblyDoc.EditPart2 threw while entering edit-component mode for '{componentPath}': " + ex.Message));
        }

        // The lower of the return value and the reported status is kept, so a negative value from
        // either one fails the entry. For example, a return of 0 with editInfo -2 gives -2.
        return (hr < editInfo ? hr : editInfo, null);
    }

    // Resolving a lightweight or suppressed component is the precondition repair for Edit Part. Returns whether the
    // suppression state change was applied.
    private static bool TryResolveComponent(IComponent2 component)
    {
        try {
            // Only the SetSuppression2 result that means the change was applied (2) counts as
            // success; any other value or an exception gives false.
            return component.SetSuppression2((int)swComponentSuppressionState_e.swComponentResolved) == SuppressionChangeOk;
        } catch {
            return false;
        }
    }

}
