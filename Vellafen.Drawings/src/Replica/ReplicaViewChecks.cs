using Vellafen.Drawings.Contracts.Ddm;
using System.Globalization;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The views left unchecked when a run stopped: how many, on which sheets (numbered from 1),
/// and how many sheets the drawing has.
/// </summary>
public sealed record ReplicaUnchecked(
    int Views,
    IReadOnlyList<int> Sheets,
    int SheetCount);

/// <summary>
/// The time budget of checking a drawing's views.
/// </summary>
internal sealed class ReplicaViewChecks
{
    /// <summary>
    /// The same five seconds as ViewBudget, in milliseconds.
    /// </summary>
    public const int ViewMs = 5000;

    /// <summary>
    /// The same ten seconds as DrawingBudget, in milliseconds.
    /// </summary>
    public const int DrawingMs = 10000;

    /// <summary>
    /// The time one view's check may take.
    /// </summary>
    public static readonly TimeSpan ViewBudget = TimeSpan.FromMilliseconds(5_000);

    /// <summary>
    /// The wider span the whole check sits inside: all views of all
    /// sheets together.
    /// </summary>
    private static readonly TimeSpan DrawingBudget = TimeSpan.FromMilliseconds(10_000);

    /// <summary>Why a view was not checked once the budget ran out.</summary>
    private static readonly string OutOfTime =
        $"it was not checked within the {Seconds(DrawingBudget)} s given to checking the views, "
            + Seconds(ViewBudget) + " s a view";

    private readonly DrawingDocumentModel _reference;
    private readonly IReadOnlyList<DdmSheet> _sheets;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Why no view is checked, when the reference took longer to read a view than a view is
    /// checked for (<see cref="SlowToRead"/>), or <see langword="null"/>.
    /// </summary>
    private readonly string? _slowToRead;

    /// <summary>The names of the views checked so far.</summary>
    private readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The view being checked when the run was set aside, or <see langword="null"/>.</summary>
    private string? _setAside;

    /// <summary>When checking began, set at the first look at the clock.</summary>
    private long? _started;

    public ReplicaViewChecks(
        DrawingDocumentModel reference, IReadOnlyList<DdmSheet> sheets, TimeProvider clock)
    {
        _reference = reference;
        _sheets = sheets;
        _clock = clock;
        // Worked out once, up front, because it depends only on the reference and, when set, stops
        // every check.
        _slowToRead = SlowToRead(reference);
    }

    /// <summary>
    /// The checks to run, sheet by sheet, for as long as the budget lasts.
    /// </summary>
    public IEnumerable<ReplicaElement> Due()
    {
        if (_slowToRead != null) yield break;
        // Checks are yielded lazily, so the budget test runs before each one, between checks.
        foreach (var element in _sheets.SelectMany(sheet => ReplicaRun.On(sheet, ReplicaViewContent.Elements(_reference, sheet))))
        {
            // A check is started only if a full view budget still fits: 6 s spent plus 5 s is over
            // 10 s, so it stops, while 4.9 s spent still lets one more check begin.
            if (Spent() + ViewBudget > DrawingBudget) break;
            yield return element;
        }
    }

    /// <summary>Runs one check and records that the view has been looked at.</summary>
    public void Run(ReplicaContext context, ReplicaElement check)
    {
        // The name is recorded before the check runs, so a view whose check fails or throws is not
        // reported as unchecked as well.
        _checked.Add(check.Name);
        ReplicaGuard.Check(context, check, failure =>
            ReplicaViewContent.NotVerified(context, check.Phase, check.Name, failure));
    }

    /// <summary>Records the view being checked when the run was set aside.</summary>
    public void SetAside(string view)
    {
        _setAside = view;
    }

    /// <summary>Clears the view set aside when the run resumes.</summary>
    public void Resumed()
    {
        _setAside = null;
    }

    /// <summary>Marks as not verified every drawn view that was not checked, with the reason.</summary>
    public void NoteUnchecked(ReplicaContext context)
    {
        foreach (var view in _sheets.SelectMany(sheet => ReplicaContext.ViewsOn(_reference, sheet)))
            if (!_checked.Contains(view.Name) && context.ViewFor(view.Name) != null)
                ReplicaViewContent.NotVerified(context, ReplicaViews.PhaseOf(view), view.Name,
                    ReplicaViewContent.NotCheckedBecause(_reference, view) ?? _slowToRead ?? Unreached());
    }

    /// <summary>Why checking did not reach a view: the budget ran out, or a view set aside had not finished.</summary>
    private string Unreached()
    {
        var view = _setAside;
        return view == null
            ? OutOfTime
            : "it was not checked: checking " + view + " had not finished when the drawing "
                + "was saved, so no view after it was checked";
    }

    /// <summary>What was not checked, for the drawing's log: which views, on which sheets.</summary>
    public ReplicaUnchecked? Unchecked(ReplicaContext context)
    {
        // Sheets are numbered by their place in the whole reference ordered by Index, not by their
        // place in _sheets.
        var sheets = _reference.Sheets.OrderBy(sheet => sheet.Index).ToList();
        var counted = (
            from sheet in _sheets
            select (Number: sheets.IndexOf(sheet) + 1,
                Skipped: ReplicaContext.ViewsOn(_reference, sheet)
                    .Count(view => context.ViewFor(view.Name) != null && context.Unverified.Contains(view.Name)))
            into sheet
            where sheet.Skipped > 0
            select sheet).ToList();
        return counted.Count == 0
            ? null
            : new ReplicaUnchecked(counted.Sum(sheet => sheet.Skipped),
                counted.Select(sheet => sheet.Number).ToList(), sheets.Count);
    }

    /// <summary>The time spent since checking began; the first call starts the clock.</summary>
    private TimeSpan Spent()
    {
        // The clock starts at the first budget check, so any time spent before checking begins is
        // not counted.
        var started = _started ??= _clock.GetTimestamp();
        return _clock.GetElapsedTime(started);
    }

    /// <summary>
    /// Why these views cannot be checked: the reference took longer to read a view than a view is
    /// checked for (<see cref="ViewBudget"/>), or <see langword="null"/>.
    /// </summary>
    private static string? SlowToRead(DrawingDocumentModel reference)
    {
        var cost = ReadCostOf(reference);
        // A reference with no usable timing never blocks checking; a cost of exactly five seconds
        // does block it.
        return cost is not { AView: var took } || took < ViewBudget
            ? null
            : $"the reference took {Seconds(took)} s a view {cost.Reading}, longer than the "
                + Seconds(ViewBudget) + " s a view is checked for";
    }

    /// <summary>
    /// What reading one view cost the reference (<see cref="SlowToRead"/>): reading back what its
    /// views draw, where that was timed, else reading the drawing.
    /// </summary>
    private static ReadCost? ReadCostOf(DrawingDocumentModel reference)
    {
        // Time spent reading polylines is divided among only the views that have polylines; for
        // example 12000 ms over 3 such views gives 4 s a view.
        var drawn = reference.Views.Count(view => view.Polylines != null);
        if (drawn > 0
            && (reference.ReadSummary.PhasesMs?.TryGetValue("polylines", out var lines) ?? false)
            && lines > 0)
            return new ReadCost(Share(lines, drawn), "to read back what its views draw");
        // Otherwise the whole read time is shared across every view: 30000 ms over 5 views gives 6
        // s, which is over the budget.
        return reference.Views.Count <= 0 || reference.ReadMs <= 0
            ? null
            : new ReadCost(Share(reference.ReadMs, reference.Views.Count), "to read");
    }

    private static TimeSpan Share(long milliseconds, int views)
    {
        // Converting to double before dividing keeps fractions of a millisecond, so 10 ms over 3
        // views is 3.33 ms and not 3.
        return TimeSpan.FromMilliseconds(milliseconds / (double)views);
    }

    /// <summary>A time as the seconds the reason is written in.</summary>
    private static string Seconds(TimeSpan time)
    {
        // The invariant culture always writes a dot as the decimal separator, and 2.5 s shows as
        // "2.5" while 5 s shows as "5".
        return time.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>What one view costs, and on what grounds (<see cref="ReadCostOf"/>).</summary>
    private sealed record ReadCost(TimeSpan AView, string Reading);
}
