using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The SolidWorks feature tree as a generic dependency graph, so shared graph
/// code can walk it instead of every caller re-reading
/// <c>GetChildren()</c>/<c>GetParents()</c> itself.
///
/// <para><c>GetParents()</c>/<c>GetChildren()</c> hand back fresh RCWs on each
/// call, so reference equality finds nothing. The native interface identity is
/// the stable name; each queried object is pinned for the scope's lifetime
/// because the address is only meaningful while something still owns it.</para>
/// </summary>
internal sealed class ComFeatureGraphSource : IFeatureGraphSource<IFeature>, System.IDisposable
{
    /// <summary>
    /// Owns the AddRef'd pointers behind every identity handed out; disposing the source releases
    /// them, after which earlier identities may be reused.
    /// </summary>
    private readonly ComIdentityScope _identities = new();

    public FeatureGraphNodeInfo Describe(IFeature node)
    {
        string name;
        // Each COM read is guarded on its own so one failing property blanks only that field
        // instead of dropping the node.
        try { name = node.Name ?? ""; }
        catch { name = ""; }

        string typeName;
        try { typeName = node.GetTypeName2() ?? ""; }
        catch { typeName = ""; }

        bool hasSketch;
        try { hasSketch = node.GetSpecificFeature2() is ISketch; }
        catch { hasSketch = false; }

        // The identity is taken on every Describe, so the same feature described twice adds two
        // pinned references, both released on Dispose.
        return new FeatureGraphNodeInfo(name, typeName, hasSketch, _identities.IdentityOf(node));
    }

    public IReadOnlyList<IFeature> Adjacent(IFeature node, FeatureGraphDirection direction)
    {
        object raw;
        try { raw = direction == FeatureGraphDirection.Downstream ? node.GetChildren() : node.GetParents(); }
        catch { return System.Array.Empty<IFeature>(); }

        // A null or non-array answer (no parents or children) reads as no neighbours, not as an
        // error.
        if (raw is not object[] entries) return System.Array.Empty<IFeature>();

        var features = new List<IFeature>(entries.Length);
        foreach (var entry in entries)
            if (entry is IFeature feature) features.Add(feature);
        return features;
    }

    public void Dispose() => _identities.Dispose();
}

/// <summary>
/// Native interface identity for COM objects whose library offers no stable
/// accessor.
///
/// <para><c>GetParents()</c>/<c>GetChildren()</c> hand back fresh runtime
/// callable wrappers on each call, so reference equality finds nothing.
/// Identity is the native interface pointer, <b>held alive for the scope's
/// lifetime</b> because the address is only meaningful while something still
/// owns it — once the wrapper is collected the number can be handed to an
/// unrelated object.</para>
/// </summary>
internal sealed class ComIdentityScope : System.IDisposable
{
    private readonly List<System.IntPtr> _references = new();

    public long IdentityOf(object instance)
    {
        // 0 is the "no identity" value for null and for objects whose IUnknown cannot be obtained;
        // callers should not treat two zeros as the same node.
        if (instance is null) return 0;
        try
        {
            // GetIUnknownForObject adds a reference; keeping it in the list is what stops the
            // address being reused until Dispose.
            var unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(instance);
            _references.Add(unknown);
            return unknown.ToInt64();
        }
        catch { return 0; }
    }

    public void Dispose()
    {
        // Exactly one Release per stored pointer balances the AddRef from IdentityOf.
        foreach (var unknown in _references)
            System.Runtime.InteropServices.Marshal.Release(unknown);
        _references.Clear();
    }
}
