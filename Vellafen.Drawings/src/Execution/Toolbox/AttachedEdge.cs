using System.Runtime.ExceptionServices;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The one entity a call named, selected — or the reason it could not be — and the
/// <see cref="ActiveViewScope"/> that selected it.
///
/// <para>
/// <b>Disposing this disposes the scope</b>, whether the selection succeeded or was blocked after the view
/// was activated.
/// </para>
/// </summary>
internal sealed class AttachedEdge : IDisposable
{
	readonly ActiveViewScope _scope;
	readonly VisibleEntity? _edge;

	/// <summary>
	/// A blocked result may carry a null scope, which is why Dispose uses a null-conditional call.
	/// </summary>
	AttachedEdge(ActiveViewScope scope, VisibleEntity? edge, ToolReceipt? stop, List<string> warnings)
	{
		_scope = scope;
		_edge = edge;
		Stop = stop;
		Warnings = warnings;
	}

	/// <summary>The selected edge — read only when <see cref="Stop"/> is null.</summary>
	public VisibleEntity Edge => _edge ??
		throw new InvalidOperationException("the selection was blocked; its Stop receipt is the outcome");

	/// <summary>Non-null when the selection was refused or failed.</summary>
	public ToolReceipt? Stop { get; }

	public List<string> Warnings { get; }

	/// <summary>
	/// The scope is null when the block came before activation; the null-forgiving operator only
	/// silences the compiler.
	/// </summary>
	public static AttachedEdge Blocked(ToolReceipt stop, List<string> warnings, ActiveViewScope? scope = null) =>
		new(scope!, null, stop, warnings);

	public static AttachedEdge Selected(ActiveViewScope scope, VisibleEntity edge, List<string> warnings) => new(scope, edge, null, warnings);

	/// <summary>
	/// Dispose is safe to call on every result, blocked or selected, so callers can always wrap it
	/// in using.
	/// </summary>
	public void Dispose() => _scope?.Dispose();
}

/// <summary>
/// What an annotation finished up attached to, read from the annotation itself: <c>Unverified</c> says what
/// could not be proven, <c>Attached</c> describes the hit when it was.
/// </summary>
internal sealed record AttachmentCheck(string? Unverified, string? Attached);
