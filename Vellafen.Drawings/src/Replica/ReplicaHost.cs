using System;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>An open replica host: the view the scene is written in, the scope that
/// keeps the scene's view active, and the reason it was refused, if any.</summary>
internal sealed record ReplicaHost(IView View, ActiveViewScope Scope, string Refusal) : IDisposable
{
    /// <summary>
    /// The scope may be null, so disposing a host with no scope does nothing; the view is not
    /// disposed here.
    /// </summary>
    public void Dispose() => Scope?.Dispose();
}
