using System;
using System.Collections.Generic;
using System.Reflection;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// How to reach SolidWorks' own VBA runtime from a macro string.
///
/// The member is invoked late-bound, because its spelling differs between
/// SolidWorks builds. Each spelling is probed in turn; a spelling that is not
/// exposed costs only that spelling, not the dispatch.
/// </summary>
internal static class VbaAutomationEntryPoint
{
    /// <summary>The spellings known to exist on SldWorks, in probing order.</summary>
    internal static IReadOnlyList<string> Spellings { get; } =
    [
        "GetVBA",
        "GetVba",
        "GetVBAEditor",
        "GetVbaEditor",
        "GetVBProject",
        "GetVbaProject",
    ];

    /// <summary>
    /// InvokeMethod with no arguments calls the member as a parameterless method; the public
    /// instance members of the runtime type are the only ones searched.
    /// </summary>
    private const BindingFlags LateBoundCall =
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod;

    /// <summary>
    /// Invokes the spellings in order and returns the first non-null result.
    /// <paramref name="onUnexposed"/> receives any spelling the host did not expose
    /// and the exception it raised; probing continues to the next spelling until one
    /// resolves or all are exhausted.
    /// </summary>
    internal static object Resolve(object solidWorksApp, Action<string, Exception> onUnexposed)
    {
        // The runtime type of the COM object is what InvokeMember binds against, so the spelling
        // is looked up on the host's dispatch rather than on a compiled interface.
        Type appType = solidWorksApp.GetType();

        foreach (string spelling in Spellings)
        {
            try
            {
                // A spelling that exists but returns null counts as a miss, and probing moves on
                // without calling onUnexposed.
                object result = appType.InvokeMember(
                    spelling, LateBoundCall, null, solidWorksApp, Array.Empty<object>());
                if (result is not null)
                    return result;
            }
            catch (Exception ex) // CA1031: member not exposed — try the next spelling.
            {
                // Every failing spelling is reported, so one call can produce up to six reports
                // before it returns null.
                onUnexposed(spelling, ex);
            }
        }

        // Null means that no spelling resolved; callers must handle it, because no exception
        // escapes from here.
        return null;
    }

    internal static string UnexposedMessage(string spelling, Exception ex)
    {
        // The message names MacroStorageService as its source rather than this class.
        return
            $"{nameof(MacroStorageService)}: SldWorks.{spelling} is not exposed by this build " +
            $"({ex.GetType().Name}); trying the next spelling.";
    }
}
