using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What the add-in holds about a customer standard whose referenced drawings it records: the records it downloaded,
/// and the readings the server makes again of those records from one extraction of each reference.
/// </summary>
internal sealed class ReferenceReadings(IReferenceReadingClient client, ReferenceRecordStore records, TimeSpan budget)
{
    /// <summary>A dictionary key cannot be built out of a multi-field tuple comparer cleanly, so the three parts join on this.</summary>
    private const char KeySeparator = '|';

    private readonly IReferenceReadingClient _client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly ReferenceRecordStore _records = records ?? throw new ArgumentNullException(nameof(records));
    private readonly TimeSpan _budget = budget;

    /// <summary>How long a plan may wait for the server's readings of a standard.</summary>
    public static readonly TimeSpan PlanningBudget = TimeSpan.FromSeconds(5);

    /// <summary>The readings of each standard, taken when its readings were offered rather than absent or unreadable.</summary>
    private static readonly ConcurrentDictionary<string, StandardReadings> Held = new(StringComparer.Ordinal);

    /// <summary>
    /// The extractions already asked for: the one the add-in's model could not read on the drawings of a standard that
    /// learned before the extraction and reading were deployed, re-extracted on the server's machine so the engineer's
    /// drawing can be cut by it.
    /// </summary>
    /// <remarks>
    /// Once per standard, fingerprint, sheet and extraction, per process.
    /// These are requests the add-in makes of the server: when the answer exists the engineer's
    /// next plan finds it with everything else.
    /// </remarks>
    private static readonly ConcurrentDictionary<string, Task> Asked = new(StringComparer.Ordinal);

    /// <summary>The client's reading of a standard's references, held for the planning that comes after its learning.</summary>
    public static StandardReadings? HeldFor(string standardId) =>
        standardId is not null && Held.TryGetValue(standardId, out StandardReadings readings) ? readings : null;

    /// <summary>
    /// The learned standard with the server's readings of the reference laid over it; when the readings are absent or
    /// unreadable the learning's findings stand.
    /// </summary>
    public async Task<CompanyDrawingStandard?> OverAsync(string standardId, CompanyDrawingStandard? learned, ReferenceCandidate reference, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (learned is null)
        {
            return null;
        }

        // A timed-out or failed fetch comes back as Unreadable rather than throwing, so planning
        // goes on with the learned standard; only the caller's own cancellation escapes.
        var answer = await WithinBudgetAsync(standardId, ct).ConfigureAwait(false);
        switch (answer.Offer)
        {
            case ReadingsOffer.Absent:
            case ReadingsOffer.Unreadable:
                // Dropping the held readings keeps HeldFor from handing a later plan readings that
                // this answer no longer vouches for.
                Held.TryRemove(standardId, out _);
                return learned;

            default:
                // An offer with no readings body still counts as offered: an empty set is held and
                // laid over, so every reference keeps its learned findings.
                var readings = answer.Readings ?? new StandardReadings();
                Held[standardId] = readings;
                var records = new List<ServerReadingUse>();
                // Over fills records with one entry per decision it made, which the loop below
                // logs so each reference shows whether the server's reading or the learn's
                // findings were used.
                var carried = ServerReadings.Over(learned, reference.Fingerprint, readings, records);
                foreach (var record in records)
                {
                    Logger.Info($"[DrawingPlan] '{record.Reference}'{(record.Sheet is null ? "" : " sheet '" + record.Sheet + "'")} " +
                        (record.Used ? "is drawn from the reading the server made again (" + record.Why + ")" : "keeps the findings its learn made: " + record.Why));
                }

                // Only patterns of this reference are asked about, and only those the readings say
                // need reading again; AskAgain keeps repeats across plans to one ask per key.
                foreach (var pattern in learned.SourcePatterns.Where(pattern =>
                    DrawingFingerprintKey.Matches(pattern.Fingerprint, reference.Fingerprint) && ServerReadings.AsksToBeReadAgain(pattern, readings)))
                {
                    AskAgain(standardId, reference, pattern);
                }

                return carried;
        }
    }

    /// <summary>The add-in's ask of the server for a reading a learn could not make, if it is asking.</summary>
    public Task? AskedFor(string standardId, ExtractedDrawingPattern pattern) =>
        Asked.TryGetValue(KeyOf(standardId, pattern), out var asked) ? asked : null;

    /// <summary>The re-extraction the server is asked for, built from the drawing's record on this machine.</summary>
    /// <remarks>
    /// The request is the add-in's to build because only this machine holds the drawing's record: the renders of the
    /// learned sheet, the structure the learn built from the record and the model's summary. Without a held record
    /// nothing is asked for.
    /// </remarks>
    public async Task<ReextractionRequest?> RequestOfAsync(string standardId, ReferenceCandidate reference, ExtractedDrawingPattern pattern, CancellationToken ct)
    {
        // Without a record on this machine there are no renders or structure to send, so nothing
        // is asked.
        var held = await _records.HeldAsync(standardId, pattern.Fingerprint, reference.DisplayName, ct).ConfigureAwait(false);
        if (held is null)
        {
            return null;
        }

        var structure = RecordReadings.StructureOf(pattern, held.Document);
        var sheets = new List<ReferencePatternLearner.SheetImage>();
        // A pattern tied to a sheet sends only the renders of that sheet; a pattern with no sheet
        // sends every render.
        foreach (var render in held.Record.Renders.Where(render => pattern.Sheet is not { } sheet || sheet.Names(render.Sheet)))
        {
            var bytes = await _records.RenderAsync(standardId, render, ct).ConfigureAwait(false);
            // A render whose bytes cannot be had is left out rather than failing the request, so
            // the request may carry fewer images than the record lists.
            if (bytes is not null)
            {
                sheets.Add(new ReferencePatternLearner.SheetImage(render.Sheet, bytes));
            }
        }

        var described = ReferenceVisionTiles.Of(structure, sheets);
        return new ReextractionRequest
        {
            Fingerprint = pattern.Fingerprint,
            Sheet = pattern.Sheet?.Name,
            Model = pattern.Extraction?.Model,
            RecordSha256 = held.Record.DocumentSha256,
            ReferenceName = Path.GetFileNameWithoutExtension(structure.File),
            Structure = structure,
            ModelSummary = held.Record.Model?.Summary?.DeepClone().AsObject(),
            Described = described?.Described,
            Language = "en",
            Images = (described?.Pngs ?? [])
                .Select(png => Convert.ToBase64String(ReferenceExtractionAgent.AsSent(png).Bytes))
                .ToList(),
        };
    }

    /// <summary>The readings, but no longer than the planning will wait for them.</summary>
    private async Task<ReadingsAnswer> WithinBudgetAsync(string standardId, CancellationToken ct)
    {
        try
        {
            var reading = _client.GetReadingsAsync(standardId, ct);
            // The delay shares the caller's token, so a cancellation ends the wait too; the
            // reading task is not cancelled when the budget runs out and is simply left behind.
            if (await Task.WhenAny(reading, Task.Delay(_budget, ct)).ConfigureAwait(false) == reading)
            {
                return await reading.ConfigureAwait(false);
            }

            Logger.Warn($"[DrawingPlan] the server's readings of '{standardId}' did not arrive within {_budget.TotalSeconds:0} s, " +
                "so its references keep the findings their learns made");
            return new ReadingsAnswer(ReadingsOffer.Unreadable, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Logger.Warn($"[DrawingPlan] the server's readings of '{standardId}' could not be read: {ex.GetType().Name}: {ex.Message}");
            return new ReadingsAnswer(ReadingsOffer.Unreadable, null);
        }
    }

    /// <summary>Asks the server to read a drawing again, once; a refusal to ask is logged, an answer is logged.</summary>
    private void AskAgain(string standardId, ReferenceCandidate reference, ExtractedDrawingPattern pattern)
    {
        // GetOrAdd may run the factory more than once under a race, but only one task is stored;
        // the stored task is what AskedFor returns and what holds off later asks.
        Asked.GetOrAdd(KeyOf(standardId, pattern), _ => Task.Run(() => AskAgainAsync(standardId, reference, pattern)));
    }

    private async Task AskAgainAsync(string standardId, ReferenceCandidate reference, ExtractedDrawingPattern pattern)
    {
        try
        {
            // The ask runs detached from any plan, so it takes no cancellation and outlives the
            // plan that started it.
            var request = await RequestOfAsync(standardId, reference, pattern, CancellationToken.None).ConfigureAwait(false);
            if (request is null)
            {
                // A missing record leaves the key in Asked, so the ask is not tried again in this
                // process.
                Logger.Info($"[DrawingPlan] '{pattern.Reference}' is not read again on the server: its stored record could not be read");
                return;
            }

            var outcome = await _client.RequestReextractionAsync(standardId, request, CancellationToken.None).ConfigureAwait(false);
            Logger.Info($"[DrawingPlan] '{pattern.Reference}' was learned by {pattern.Extraction?.Version ?? "an unstamped extraction"}; " +
                $"the server was asked to read it again with {ReferenceExtraction.Version} and answered {outcome ?? "nothing"}");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // The ask to retry is not held back by having been tried once earlier.
            Asked.TryRemove(KeyOf(standardId, pattern), out _);
            // Failures outside these types are not caught and stay in the stored task as faults,
            // and their key stays too.
            Logger.Warn($"[DrawingPlan] '{pattern.Reference}' could not be sent to be read again: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>The key an ask is held under: the standard, the bare fingerprint, the sheet and the extraction version, joined on <see cref="KeySeparator"/>.</summary>
    private static string KeyOf(string standardId, ExtractedDrawingPattern pattern) => string.Join(KeySeparator,
        standardId, DrawingFingerprintKey.Bare(pattern.Fingerprint), pattern.Sheet?.Name, ReferenceExtraction.Version);
}
