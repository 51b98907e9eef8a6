namespace Vellafen.FeatureEngine.Base;

using System.Runtime.InteropServices;

/// <summary>
/// Recognises the COM faults that mean SolidWorks itself has gone away — distinct from a
/// fault whose message merely mentions COM.
///
/// <para>A model-level failure and a machine-level failure are different sentences to the
/// user. "Add Hole: tap depth must be greater than 0" asks for a changed parameter;
/// "the connection to SolidWorks was lost" asks them to reopen the model.</para>
///
/// <para>The signal is a <see cref="COMException"/> carrying a known connection
/// <c>hresult</c>, or an <see cref="InvalidComObjectException"/>, which is what
/// .NET raises when the COM object can no longer be used.</para>
///
/// <para>Deliberately not keyed on message text. A tool that names the application in an
/// error of its own must not be reported as a dead connection when the connection is fine.</para>
/// </summary>
public static class ComConnectionLost
{
    /// <summary>
    /// Does <paramref name="ex"/> describe the connection to SolidWorks being gone?
    /// </summary>
    public static bool Describes(Exception ex) =>
        ex is InvalidComObjectException
        || (ex is COMException com && Faults.Any(f => f.HResult == com.HResult));

    /// <summary>
    /// Does <paramref name="ex"/> mean the remote object can no longer be used?
    ///
    /// <para>Narrower than <see cref="Describes"/>: only the faults marked
    /// <see cref="ComConnectionFault.ObjectIsGone"/> count.</para>
    /// </summary>
    public static bool MeansTheObjectIsGone(Exception ex) =>
        ex is InvalidComObjectException
        || (ex is COMException com
            && Faults.Any(f => f.ObjectIsGone && f.HResult == com.HResult));

    /// <summary>
    /// The connection fault <paramref name="text"/> names by its hex code, symbol or system
    /// message, the most specific first; null when it names none.
    /// </summary>
    public static ComConnectionFault? NamedIn(string text) =>
        Faults.Where(f => f.IsNamedIn(text))
              .OrderByDescending(f => f.Specificity(text))
              .FirstOrDefault();

    /// <summary>
    /// The HRESULTs that mean the connection to SolidWorks is gone, each with its symbol,
    /// its system message and what it means to the user.
    /// </summary>
    public static IReadOnlyList<ComConnectionFault> Faults { get; } = new[]
    {
        new ComConnectionFault(0x80010108u, "RPC_E_DISCONNECTED",
            "The object invoked has disconnected from its clients",
            "SolidWorks COM object disconnected", ObjectIsGone: true),
        new ComConnectionFault(0x80010007u, "RPC_E_SERVER_DIED",
            "The callee (server [not server application]) is not available and disappeared",
            "SolidWorks died during the call", ObjectIsGone: true),
        new ComConnectionFault(0x80010012u, "RPC_E_SERVER_DIED_DNE",
            "all connections are invalid. The call did not execute",
            "SolidWorks died before the call executed", ObjectIsGone: true),
        new ComConnectionFault(0x800401FDu, "CO_E_OBJNOTCONNECTED",
            "Object is not connected to server",
            "SolidWorks object is no longer connected to its server", ObjectIsGone: true),
        new ComConnectionFault(0x800706BAu, "RPC_S_SERVER_UNAVAILABLE",
            "The RPC server is unavailable",
            "SolidWorks RPC server unavailable", ObjectIsGone: true),
        new ComConnectionFault(0x800706BEu, "RPC_S_CALL_FAILED",
            "The remote procedure call failed",
            "SolidWorks RPC call failed", ObjectIsGone: false),
        new ComConnectionFault(0x800706BFu, "RPC_S_CALL_FAILED_DNE",
            "The remote procedure call failed and did not execute",
            "SolidWorks RPC call failed and did not execute", ObjectIsGone: false),
        new ComConnectionFault(0x80010105u, "RPC_E_SERVERFAULT",
            "The server threw an exception",
            "SolidWorks faulted inside the call", ObjectIsGone: false),
    };
}

/// <summary>
/// One connection fault: the HRESULT, the names it goes by, and what it means.
/// </summary>
public sealed record ComConnectionFault(
    uint Code, string Symbol, string SystemMessage, string Meaning, bool ObjectIsGone)
{
    /// <summary>The HRESULT exactly as a caller's `catch (COMException ex)` reads `ex.HResult`.</summary>
    public int HResult => unchecked((int)Code);

    /// <summary>The code as eight upper-case hex digits with a <c>0x</c> prefix.</summary>
    public string Hex => $"0x{Code:X8}";

    /// <summary>The length of the reading that names this fault in <paramref name="text"/> —
    /// hex code first, then symbol, then system message — or zero when it names nothing.</summary>
    public int Specificity(string text) =>
        text.Contains(Hex, StringComparison.OrdinalIgnoreCase) ? Hex.Length :
        text.Contains(Symbol, StringComparison.Ordinal) ? Symbol.Length :
        text.Contains(SystemMessage, StringComparison.OrdinalIgnoreCase) ? SystemMessage.Length : 0;

    /// <summary>True when <paramref name="text"/> names this fault. Hex is
    /// case-insensitive, so a capitals-rendered text still matches.</summary>
    public bool IsNamedIn(string text) =>
        text.Contains(Hex, StringComparison.OrdinalIgnoreCase)
        || text.Contains(Symbol, StringComparison.Ordinal)
        || text.Contains(SystemMessage, StringComparison.OrdinalIgnoreCase);
}
