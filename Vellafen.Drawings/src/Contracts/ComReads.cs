namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A reading of a host surface: the value that was handed back, and *how* it was handed
/// back. `Value` alone cannot say this, so every reader must consult the status rather
/// than the value alone.
///
/// `Status` is always set; `Value` is meaningful only for the statuses that carry one
/// (Measured, Estimated), and `HasValue` says precisely that.
/// </summary>
public readonly record struct ComRead<T>(T Value, ComReadStatus Status, string Source, string? Diagnostic = null)
{
    /// <summary>
    /// Only Measured counts here; an Estimated read has a value but is not measured, so WhyFalse
    /// and Require treat it as a gap.
    /// </summary>
    public bool IsMeasured => Status == ComReadStatus.Measured;
    /// <summary>
    /// Unread and Unsupported carry the type's default as Value, so any reader that skips this
    /// check will take that default for a real answer.
    /// </summary>
    public bool HasValue => Status is ComReadStatus.Measured or ComReadStatus.Estimated;

    public static ComRead<T> Measured(T value, string source) =>
        new(value, ComReadStatus.Measured, source);

    public static ComRead<T> Estimated(T value, string source, string estimator) =>
        new(value, ComReadStatus.Estimated, source, estimator);

    /// <summary>
    /// The value is default!, which for a reference T is null even though T says otherwise; callers
    /// reach it only through HasValue, ValueOr or Require.
    /// </summary>
    public static ComRead<T> Unread(string source, string diagnostic) =>
        new(default!, ComReadStatus.Unread, source, diagnostic);

    public static ComRead<T> Unsupported(string source, string diagnostic) =>
        new(default!, ComReadStatus.Unsupported, source, diagnostic);

    /// <summary>The value, or `fallback` when there is none — which is not an error.</summary>
    public T ValueOr(T fallback) => HasValue && Value is not null ? Value : fallback;

    /// <summary>
    /// The measured value, or a throw that names the gap.
    /// </summary>
    public T Require() =>
        Status == ComReadStatus.Measured && Value is not null
            ? Value
            : throw new ComReadUnavailableException(Describe());

    /// <summary>
    /// The read as one line: source and status, with the diagnostic where there is one.
    /// </summary>
    public string Describe() => Status switch
    {
        ComReadStatus.Measured => $"{Source}: measured",
        ComReadStatus.Estimated => $"{Source}: estimated by {Diagnostic}",
        ComReadStatus.Unread => $"{Source}: unread ({Diagnostic})",
        _ => $"{Source}: unsupported ({Diagnostic})",
    };
}

/// <summary>
/// Thrown by `Require` when a read has no measured value.
/// </summary>
public sealed class ComReadUnavailableException : System.InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException so existing handlers for that type also catch a
    /// missing read.
    /// </summary>
    public ComReadUnavailableException(string message) : base(message) { }
}

public static class ComReadExtensions
{
    /// <summary>The value, or null when there is none.</summary>
    public static T? OrNull<T>(this ComRead<T> read) where T : struct =>
        read.HasValue ? read.Value : null;

    /// <summary>
    /// Why a Boolean read did not come back true: either the call returned false, or the
    /// read's own description when it was not measured.
    /// </summary>
    public static string WhyFalse(this ComRead<bool> read) =>
        read.IsMeasured ? "the call returned false" : read.Describe();
}

/// <summary>
/// Runs a host query and reports what happened, instead of reporting a default as if it
/// had been read.
/// </summary>
public static class ComRead
{
    /// <summary>
    /// This text appears in the ledger and report for a read whose call returned null, so changing
    /// it changes those outputs.
    /// </summary>
    public const string NothingReturned = "the API returned nothing";

    /// <summary>Runs `read`, classifying its return and its exceptions. A null result is
    /// reported as unread.</summary>
    public static ComRead<T> Attempt<T>(string source, Func<T> read)
    {
        // A null delegate is a caller error and throws here, outside the try, rather than being
        // recorded as an unread host value.
        ArgumentNullException.ThrowIfNull(read);
        try
        {
            // A value type is never null, so a value-typed read that returns its default, such as
            // 0 or false, is still recorded as measured.
            var result = read();
            return result is null
                ? ComRead<T>.Unread(source, NothingReturned)
                : ComRead<T>.Measured(result, source);
        }
        catch (Exception exception)
        {
            // Every exception type is caught and turned into Unread, so Attempt never throws for a
            // failing host call; the diagnostic keeps only the type name and message.
            return ComRead<T>.Unread(source, exception.GetType().Name + ": " + exception.Message);
        }
    }
}

/// <summary>
/// Where an inspected model's reads are written down instead of assumed, so that a read
/// that did not hold is a named gap rather than a confident answer.
/// </summary>
public sealed class ReadLedger
{
    private readonly List<ReadLedgerEntry> _entries = [];

    public IReadOnlyList<ReadLedgerEntry> Entries => _entries;
    /// <summary>
    /// Each count walks every entry, so in a loop it costs one pass per call.
    /// </summary>
    public int MeasuredCount => _entries.Count(e => e.Status == ComReadStatus.Measured);
    public int EstimatedCount => _entries.Count(e => e.Status == ComReadStatus.Estimated);
    public int UnreadCount => _entries.Count(e => e.Status == ComReadStatus.Unread);
    public int UnsupportedCount => _entries.Count(e => e.Status == ComReadStatus.Unsupported);
    /// <summary>
    /// Estimated counts as a gap even though it has a value, which matches Gaps and Blocking, both
    /// of which leave out only Measured.
    /// </summary>
    public bool HasGaps => _entries.Any(e => e.Status is ComReadStatus.Unread
        or ComReadStatus.Unsupported or ComReadStatus.Estimated);

    /// <summary>Records `read` against `subject` and returns it unchanged, so a read can
    /// be taken and noted in one expression.</summary>
    public ComRead<T> Note<T>(string subject, ComRead<T> read)
    {
        // The same subject can be noted more than once; entries accumulate in call order and
        // nothing is replaced, so use Forget to withdraw earlier ones.
        _entries.Add(new ReadLedgerEntry(subject, read.Source, read.Status, read.Diagnostic));
        return read;
    }

    /// <summary>
    /// Withdraws every note recorded against `subject` — for a question that was answered
    /// by a later read and should no longer report a gap.
    /// </summary>
    public void Forget(string subject) =>
        _entries.RemoveAll(e => string.Equals(e.Subject, subject, StringComparison.Ordinal));

    /// <summary>The gaps as the report words them — subject, source, why.</summary>
    public IEnumerable<string> Gaps() =>
        _entries
            .Where(e => e.Status != ComReadStatus.Measured)
            .Select(e => $"{e.Subject} — {e.Source}: {e.Status.ToString().ToLowerInvariant()}"
                + (string.IsNullOrWhiteSpace(e.Diagnostic) ? "" : " (" + e.Diagnostic + ")"));

    /// <summary>The entries that are not measured and whose subject starts with
    /// `subjectPrefix`, ignoring case.</summary>
    public IEnumerable<ReadLedgerEntry> Blocking(string subjectPrefix) =>
        _entries.Where(e => e.Status != ComReadStatus.Measured
            && e.Subject.StartsWith(subjectPrefix, StringComparison.OrdinalIgnoreCase));
}
