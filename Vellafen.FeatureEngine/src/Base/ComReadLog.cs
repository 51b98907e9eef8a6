namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// One failed SolidWorks read: what was read, on what, and how it failed.
/// </summary>
/// <param name="Member">The SolidWorks member read, e.g. <c>GetCenterOfMassTransform</c>.</param>
/// <param name="Subject">What it was read on — a body's name, a feature's name. <c>""</c> when the
/// read had no per-item subject.</param>
/// <param name="Fault">The fault observed, normally the .NET exception's type name.</param>
public readonly record struct ComReadFault(string Member, string Subject, string Fault)
{
    /// <summary>The fault carried when SolidWorks answered nothing usable rather than throwing.</summary>
    public const string NoUsableValue = "no usable value";

    /// <summary>The user-visible note for this fault.</summary>
    public string Note => Subject.Length == 0
        ? $"{Member} returned {Fault}"
        : $"{Member} on '{Subject}' returned {Fault}";

    /// <summary>
    /// Equal notes are collapsed, so repeated failures of the same read on the same subject yield
    /// one note, in order of first appearance.
    /// </summary>
    public static IReadOnlyList<string> NotesOf(IEnumerable<ComReadFault>? faults) =>
        faults?.Select(fault => fault.Note).Distinct(StringComparer.Ordinal).ToList() ?? [];

    /// <summary>The subjects one read member failed on.</summary>
    public static IReadOnlyList<string> SubjectsOf(IEnumerable<ComReadFault>? faults, string member) =>
        faults?
            .Where(fault => string.Equals(fault.Member, member, StringComparison.Ordinal) && fault.Subject.Length > 0)
            .Select(fault => fault.Subject)
            .Distinct(StringComparer.Ordinal).ToList() ?? [];
}

/// <summary>
/// One verb's account of what SolidWorks refused to answer. One instance per key,
/// never shared.
/// </summary>
public sealed class ComReadLog
{
    /// <summary>
    /// The subject for a read that has no per-item subject of its own.
    /// </summary>
    public const string Unnamed = "";

    /// <summary>
    /// The list is not synchronised, which is why one log belongs to one verb and is not shared.
    /// </summary>
    readonly List<ComReadFault> _faults = new();

    public IReadOnlyList<ComReadFault> Faults => _faults;
    public bool Any => _faults.Count > 0;

    /// <summary>The user-visible notes every caller puts in its <c>reportAlternative</c>.</summary>
    public IReadOnlyList<string> Notes => ComReadFault.NotesOf(_faults);

    /// <summary>The subjects <paramref name="member"/> failed on. Empty when that member
    /// only ever had subject-less reads.</summary>
    public IReadOnlyList<string> SubjectsOf(string member) => ComReadFault.SubjectsOf(_faults, member);

    /// <summary>
    /// Read a COM value, recording a fault rather than swallowing it.
    /// </summary>
    /// <remarks>
    /// Any exception is caught, recorded, and answered with <paramref name="whenUnread"/>.
    /// </remarks>
    public T Read<T>(string member, string subject, Func<T> read, T whenUnread)
    {
        try
        {
            // The read runs inside the try, so a fault from any part of the delegate is recorded
            // under this member.
            return read();
        }
        catch (Exception ex)
        {
            Record(member, subject, ex);
            return whenUnread;
        }
    }

    /// <summary>
    /// A read whose value must be there and must be usable. A throw, a null, or a value
    /// <paramref name="usable"/> rejects is recorded and answered with null.
    /// </summary>
    public T? Require<T>(string member, string subject, Func<T?> read, Func<T, bool> usable)
        where T : class
    {
        T? value;
        // A throw is recorded with its exception type name, while a null or rejected value is
        // recorded as NoUsableValue, which keeps the two kinds of failure distinguishable in the
        // notes.
        try { value = read(); }
        catch (Exception ex)
        {
            Record(member, subject, ex);
            return null;
        }

        // usable is called only on a non-null value, so it never receives null.
        if (value is not null && usable(value)) return value;

        RecordUnusable(member, subject);
        return null;
    }

    /// <summary>
    /// Only the exception's type name is kept, not its message.
    /// </summary>
    public void Record(string member, string subject, Exception fault) =>
        _faults.Add(new ComReadFault(member, subject, fault.GetType().Name));

    /// <summary>
    /// SolidWorks answered, but answered nothing usable.
    /// </summary>
    public void RecordUnusable(string member, string subject) =>
        _faults.Add(new ComReadFault(member, subject, ComReadFault.NoUsableValue));
}
