using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Which SolidWorks setting, named so that anything else can read it, too.</summary>
/// <remarks>
/// Public so that something other than the probe can read what the window says
/// while it is open: <c>vellafen_status</c>, when the run itself is what opened
/// it - 2026-05-10, which otherwise pointed at a failure that was not there.
/// </remarks>
public sealed record SystemOptionName(string Key, string Reader, string Writer);

/// <summary>
/// Which SolidWorks setting, what to set it to, and what to set it back to.
///
/// <para>
/// A write of this shape is a <see cref="Begin"/>: it returns a
/// <see cref="SystemOptionTurn"/> carrying what it chose to do and the way to
/// undo it, and the caller does something else between the two.
/// </para>
/// </summary>
public sealed record SystemOptionWrite(
    SystemOptionName Name,
    Func<ISldWorks, SystemOptionTurn> Begin);

/// <summary>
/// What a <see cref="SystemOptionWrite"/> did, and how to take it back.
///
/// <para>
/// The word matters. This 'sets back' is not what the RunTwo caller means by
/// <see cref="RunTwo.SystemOption.SetBack"/>, which is re-writing a value the
/// run read before it started. Here there is a state to leave the system in,
/// and it can be the one it was found in.
/// </para>
///
/// <para>
/// <see cref="AlreadyWanted"/> is the useful part: it says whether SolidWorks
/// already held the wanted value when the turn began.
/// </para>
/// </summary>
public sealed record SystemOptionTurn(
    bool AlreadyWanted,
    Func<bool> Apply,
    Func<bool> PutBack);

/// <summary>
/// One typed handle on one SolidWorks setting.
/// </summary>
public sealed class SystemOption<T>
{
    /// <summary>
    /// Read, write and comparison are supplied together by the SystemOptions factories, so the type
    /// of the value and the pair of API calls cannot be mismatched through this constructor.
    /// </summary>
    private readonly Func<ISldWorks, T> _read;
    private readonly Action<ISldWorks, T> _write;
    private readonly Func<T, T, bool> _same;

    /// <summary>
    /// Internal so handles come only from the factories, which pair each enum with the matching
    /// Get/Set calls.
    /// </summary>
    internal SystemOption(
        SystemOptionName name,
        Func<ISldWorks, T> read,
        Action<ISldWorks, T> write,
        Func<T, T, bool> same)
    {
        Name = name;
        _read = read;
        _write = write;
        _same = same;
    }

    public SystemOptionName Name { get; }

    /// <summary>
    /// Make SolidWorks say <paramref name="wanted"/>, for this call and the ones
    /// after it, until the returned <see cref="SystemOptionTurn"/> is reverted.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The wanted value is fixed when this is built; only the SolidWorks it
    /// acts on is not.
    /// </para>
    ///
    /// <para>
    /// What the binding cannot do is settle what the value <em>means</em>.
    /// <c>swUserPreferenceToggle_e</c> and
    /// <c>swUserPreferenceIntegerValue_e</c> share a parameter list, so a bool
    /// compiles against the integer call: the slip is made a different way, by
    /// choosing the wrong pair.
    /// </para>
    /// </remarks>
    public SystemOptionWrite To(T wanted) =>
        new(Name, app => Turn(app, wanted));

    /// <summary>What SolidWorks says now, and nothing is written.</summary>
    public T ReadFrom(ISldWorks app) => _read(app);

    /// <summary>
    /// The current value is read once, here, when the turn begins; PutBack restores that captured
    /// value, not whatever the setting holds when PutBack runs. A second Begin on the same option
    /// captures the first turn's value as its "found".
    /// </summary>
    private SystemOptionTurn Turn(ISldWorks app, T wanted)
    {
        // Reading before any write is what makes AlreadyWanted and PutBack mean "as found";
        // writing first would record the wanted value as the original.
        var found = _read(app);
        return new SystemOptionTurn(
            AlreadyWanted: _same(found, wanted),
            Apply: () => Written(app, wanted),
            PutBack: () => Written(app, found));
    }

    /// <summary>
    /// Success is judged by reading back after the write, since the write itself gives no result; a
    /// setting SolidWorks ignores or clamps comes back false rather than throwing.
    /// </summary>
    private bool Written(ISldWorks app, T value)
    {
        _write(app, value);
        // Compared with the option's own equality, so a double that round-trips slightly off still
        // counts as written.
        return _same(_read(app), value);
    }
}

/// <summary>The SolidWorks settings this repository turns.</summary>
public static class SystemOptions
{
    /// <summary>Two numbers this close are the same setting, allowing for float round-trips.</summary>
    private const double SameNumberTolerance = 1e-9;

    /// <summary>A toggle: on or off.</summary>
    public static SystemOption<bool> Toggle(swUserPreferenceToggle_e option) => new(
        Named("toggle", option, nameof(ISldWorks.GetUserPreferenceToggle), nameof(ISldWorks.SetUserPreferenceToggle)),
        app => app.GetUserPreferenceToggle((int)option),
        (app, value) => app.SetUserPreferenceToggle((int)option, value),
        (found, wanted) => found == wanted);

    /// <summary>An integer setting - a metre for, say, how many places a value is rounded to.</summary>
    public static SystemOption<int> Integer(swUserPreferenceIntegerValue_e option) => new(
        Named("integer", option, nameof(ISldWorks.GetUserPreferenceIntegerValue), nameof(ISldWorks.SetUserPreferenceIntegerValue)),
        app => app.GetUserPreferenceIntegerValue((int)option),
        (app, value) => app.SetUserPreferenceIntegerValue((int)option, value),
        (found, wanted) => found == wanted);

    /// <summary>
    /// A number setting.
    ///
    /// A value that comes back as 0.0010000000000000002 for 0.001 is the same
    /// setting, not a change nobody asked for.
    /// </summary>
    public static SystemOption<double> Number(swUserPreferenceDoubleValue_e option) => new(
        Named("double", option, nameof(ISldWorks.GetUserPreferenceDoubleValue), nameof(ISldWorks.SetUserPreferenceDoubleValue)),
        app => app.GetUserPreferenceDoubleValue((int)option),
        (app, value) => app.SetUserPreferenceDoubleValue((int)option, value),
        SameNumber);

    /// <summary>
    /// The name an option is known by.
    ///
    /// <c>Reader</c> is spelled <c>ISldWorks.GetUserPreferenceToggle</c>, the
    /// form <see cref="RunTwo.SystemOption"/> reads with, so that a fault
    /// naming this option can be read beside one from Run009 without
    /// translating it.
    /// </summary>
    private static SystemOptionName Named(string kind, System.Enum option, string reader, string writer) =>
        new($"{kind}:{option}", $"ISldWorks.{reader}", $"ISldWorks.{writer}");

    /// <summary>
    /// Relative tolerance with a floor of 1: for wanted 0.001 the allowed gap is 1e-9, for wanted
    /// 5000 it is 5e-6. Below magnitude 1 the check is absolute, so tiny settings are not judged on
    /// a vanishing band.
    /// </summary>
    private static bool SameNumber(double found, double wanted) =>
        Math.Abs(found - wanted) <= SameNumberTolerance * Math.Max(1.0, Math.Abs(wanted));
}

/// <summary>One setting that did not end the run where it began.</summary>
public sealed record SystemOptionFault(string Key, string Member, string Detail)
{
    /// <summary>
    /// Member is left out of the text; Key already names the kind and the option, as in "toggle:"
    /// followed by the enum name.
    /// </summary>
    public override string ToString() => $"{Key} {Detail}";
}

/// <summary>What it took to leave the system the way it was found.</summary>
/// <param name="PutBack">Every <see cref="SystemOptionFault.Key"/> not also in <paramref name="Faults"/>.</param>
/// <param name="Faults">Settings whose end state could not be established, and why.</param>
public sealed record SystemOptionRelease(
    IReadOnlyList<string> PutBack,
    IReadOnlyList<SystemOptionFault> Faults);
