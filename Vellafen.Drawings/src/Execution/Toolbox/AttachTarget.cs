using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// What an attachment resolved to — the view, the component and the entity in it —
/// or the reason it was refused.
/// </summary>
internal sealed record AttachTarget(IView? View, IComponent2? Component, EntityHandle? Entity, string? Refusal);
