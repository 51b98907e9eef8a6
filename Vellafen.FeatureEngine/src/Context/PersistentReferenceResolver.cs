using System.Globalization;
using System.Reflection;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>The outcome of resolving a persistent-reference field. See <see cref="PersistentReferenceResolver"/>.</summary>
/// <param name="Entity">The resolved entity, or null when it did not resolve.</param>
/// <param name="Status">SOLIDWORKS's status for the lookup; -1 when the lookup was not reached or failed.</param>
/// <param name="MalformedReason">Why the id could not be decoded; null when it decoded.</param>
public sealed record PersistentReferenceResolution(object? Entity, int Status, string? MalformedReason);

/// <summary>
/// Dereferences native persistent-reference ids through
/// <c>ModelDocExtension.GetObjectByPersistReference3</c>. The method is bound by reflection on its
/// parameter signature; when no such method binds, it is invoked late-bound by name.
/// </summary>
public static class PersistentReferenceResolver
{
    private const string ResolveMethodName = "GetObjectByPersistReference3";

    private const int PersistReferenceUnknown = -1;
    private const int PersistReferenceOk = 0;

    public static readonly PersistentReferenceResolution Unresolved = new(null, PersistReferenceUnknown, null);

    /// <summary>Binding shape only: extension type plus the method bound on it.</summary>
    private sealed record BoundResolveMethod(Type ExtensionType, MethodInfo? Method);

    /// <summary>
    /// A single cached binding; a different extension type replaces it rather than adding a second
    /// entry.
    /// </summary>
    private static BoundResolveMethod? _bound;

    /// <summary>
    /// Resolves a persistent-reference field to a live entity. Returns false when the id is not
    /// well-formed or SOLIDWORKS does not resolve it.
    /// </summary>
    /// <remarks>
    /// <paramref name="malformedReason"/> is set when the id never decoded, so the lookup was never
    /// reached; when null and the result is false, SOLIDWORKS itself did not resolve the id.
    /// </remarks>
    public static bool TryResolve(IModelDoc2 doc, string pidBase64, out object? entity, out string? malformedReason)
    {
        var resolution = Resolve(doc, pidBase64);
        entity = resolution.Entity;
        malformedReason = resolution.MalformedReason;
        return entity != null;
    }

    public static PersistentReferenceResolution Resolve(IModelDoc2 doc, string pidBase64)
    {
        // No model reads while an unrequested read is running.
        if (UnrequestedRead.IsRunning)
        {
            return Unresolved;
        }

        // The reason string comes back only on this path, which is how callers tell a bad id apart
        // from a failed lookup.
        if (!EntityWireToken.TryReadPersistentId(pidBase64, out var bytes, out var malformed))
        {
            // Keep a mangled id apart from one SOLIDWORKS could not resolve.
            return new PersistentReferenceResolution(null, PersistReferenceUnknown, malformed);
        }

        try
        {
            var ext = ComReleaseScope.Own<ModelDocExtension>(doc.Extension);
            if (ext == null)
            {
                return Unresolved;
            }

            var extType = ((object)ext).GetType();
            // The second slot holds the status argument passed by reference; it starts at -1 so an
            // untouched slot reads as unknown.
            var args = new object[] { bytes, PersistReferenceUnknown };
            // A null binding means the signature did not match; the late-bound call by name is
            // then tried instead.
            var bound = BindResolveMethod(extType);
            var result = bound != null
                ? ComReleaseScope.Own<object>(bound.Invoke(ext, args))
                : ComReleaseScope.Own<object>(extType.InvokeMember(
                    ResolveMethodName,
                    BindingFlags.InvokeMethod,
                    null,
                    ext,
                    args));
            var status = ReadStatus(args);
            // The entity is returned only with status 0; a non-null result with any other status
            // is dropped.
            return new PersistentReferenceResolution(status == PersistReferenceOk ? result : null, status, null);
        }
        catch
        {
            // An exception gives status -1 with no reason, the same as an unresolved lookup.
            return Unresolved;
        }
    }

    private static int ReadStatus(object[] args)
        => args.Length > 1 && args[1] is { } s
            ? Convert.ToInt32(s, CultureInfo.InvariantCulture)
            : PersistReferenceUnknown;

    /// <summary>
    /// Binds GetObjectByPersistReference3 by its parameter signature (<c>byte[]</c>, <c>ref int</c>).
    /// The result — a miss included — is cached per extension type, so the reflection lookup runs
    /// once as long as the extension type stays the same.
    /// </summary>
    private static MethodInfo? BindResolveMethod(Type extensionType)
    {
        // The field is read once into a local so a concurrent replacement cannot split the type
        // check from the method read.
        var cached = _bound;
        if (cached?.ExtensionType == extensionType)
        {
            return cached.Method;
        }

        var method = extensionType.GetMethod(
            ResolveMethodName,
            BindingFlags.Public | BindingFlags.Instance,
            null,
            new[] { typeof(byte[]), typeof(int).MakeByRefType() },
            null);
        // A miss is cached too, so later calls with this type go straight to the late-bound path.
        _bound = new BoundResolveMethod(extensionType, method);
        return method;
    }
}
