namespace Vellafen.Shared;

/// <summary>Every folder the add-in reads and writes, resolved in one place</summary>
/// <remarks>
/// One constructor read by everything: a host-side suite points it at a temporary root and
/// disposes that root once, and no test anywhere can reach a path the live add-in polls or a
/// store the user reads.
/// </remarks>
public sealed class VellafenFolders
{
    /// <summary>
    /// Where the add-in's disposable state lives when redirected, shared by the add-in and
    /// every suite
    /// </summary>
    public const string RedirectVariable = "VELLAFEN_DATA_DIR";

    /// <summary>The folder the add-in keeps under each root</summary>
    public const string Name = "Vellafen";

    /// <summary>The AppContext switch a test process sets before any add-in code can query it</summary>
    public const string TestProcessSwitch = nameof(Vellafen) + ".TestProcess";

    /// <summary>
    /// Null means not redirected; Resolve never stores a blank redirect.
    /// </summary>
    private readonly string? _redirect;

    /// <summary>
    /// Private, so only Under and Resolve build one.
    /// </summary>
    private VellafenFolders(string? redirect) => _redirect = redirect;

    /// <summary>What the add-in uses: the redirect, or the operator's own machine</summary>
    /// <exception cref="InvalidOperationException">
    /// The process is a test process and the redirect variable is not set, so every folder
    /// would resolve to this user's live add-in in <c>%TEMP%</c>, <c>%APPDATA%</c> and
    /// <c>%LOCALAPPDATA%</c>. Writing through that value would be worse than failing, so the
    /// resolver refuses loudly instead of falling back to real machine-level state.
    /// </exception>
    public static VellafenFolders Current =>
        Resolve(Environment.GetEnvironmentVariable(RedirectVariable), RunsUnderATestHost);

    /// <summary>Folders rooted at an explicit directory, for tests</summary>
    public static VellafenFolders Under(string root) => new(root);

    /// <summary>Whether the folders point at a redirect target rather than the machine's own</summary>
    public bool IsRedirected => _redirect != null;

    /// <summary>Per-session scratch read by every session on the machine: request/pending/result JSON, named-pipe sockets, session logs</summary>
    public string Temp => _redirect ?? Path.GetTempPath();

    /// <summary>
    /// Redirected to C:\scratch, Transient("logs"), Local("logs") and Roaming("logs") all resolve
    /// to C:\scratch\Vellafen\logs. An item name must therefore not be reused across the three.
    /// </summary>
    public string Transient(string item) => Path.Combine(Temp, Name, item);

    /// <summary>Machine-local, unroamed state: the updater's download/ledger/log, the deployment-job queue, tool results</summary>
    public string Local(string item) =>
        Path.Combine(Base(Environment.SpecialFolder.LocalApplicationData), Name, item);

    /// <summary>Per-user settings that follow a roaming profile: the view and capture switches</summary>
    public string Roaming(string item) =>
        Path.Combine(Base(Environment.SpecialFolder.ApplicationData), Name, item);

    /// <summary>Read on every query rather than cached, so a late-set switch is still honoured</summary>
    internal static bool RunsUnderATestHost =>
        AppContext.TryGetSwitch(TestProcessSwitch, out var enabled) && enabled;

    /// <summary>
    /// Current calls this on every read, so the variable and the switch are read again each time. A
    /// redirect set mid-run applies to the next path built.
    /// </summary>
    internal static VellafenFolders Resolve(string? redirect, bool testHost)
    {
        // A blank or whitespace redirect counts as unset. A set one is used as written, not
        // trimmed or made absolute.
        if (!string.IsNullOrWhiteSpace(redirect))
            return Under(redirect);

        // Outside a test process, a missing redirect falls through to the machine's own folders.
        if (testHost)
            throw new InvalidOperationException(
                $"{RedirectVariable} was cleared in a test process after " +
                $"tests/{nameof(Shared)}/TestDataDirectory.cs set it, so every VELLAFEN folder " +
                $"would resolve to the live add-in's own under %TEMP%, %APPDATA% and " +
                $"%LOCALAPPDATA%. Restore it, or build the folders with " +
                $"{nameof(VellafenFolders)}.{nameof(Under)} a scratch root.");

        // The one place nothing has redirected the folders
        return new VellafenFolders(null);
    }

    /// <summary>
    /// A redirect replaces every special folder with the same root. Without one, each resolves to
    /// the current user's own folder.
    /// </summary>
    private string Base(Environment.SpecialFolder folder) => _redirect ?? Environment.GetFolderPath(folder);
}
