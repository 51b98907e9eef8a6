using System.Diagnostics;
using System.Text.Json;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Runs local analysis over a folder of parts.
///
/// This is the batch counterpart of a handler: a COM object, a logger, and
/// per-file opening. The allow-list and the caps are not here - they are
/// LocalBatch, which this only dispatches.
/// </summary>
internal sealed class ProbeLocalBatch
{
    private readonly ISldWorks _swApp;
    private readonly ProbeDocumentReads _reads;
    private readonly ILogger? _logger;

    internal ProbeLocalBatch(ISldWorks swApp, ProbeDocumentReads reads, ILogger? logger)
    {
        _swApp = swApp;
        _reads = reads;
        _logger = logger;
    }

    // ── run_local_batch ──────────────────────────────────────────────────────

    internal string Run(IReadOnlyDictionary<string, object?> input)
    {
        var folder = ToolInputReader.GetFirstString(input, "folder", "folderPath");
        var files = ToolInputReader.GetStringList(input, "files");
        var recursive = ToolInputReader.GetBool(input, "recursive", false);
        var operation = ToolInputReader.GetFirstString(input, "operation");

        // Explicit files and a folder scan both resolve to one path list, and diagnostics from
        // that resolution travel with the result.
        var resolution = FolderBatchFileEnumerator.Resolve(folder, files, recursive);

        // Operation checking and file caps happen in the plan, before any document is opened.
        var outcome = LocalBatch.Plan(operation, resolution.ModelPaths, resolution.Diagnostics);
        if (outcome.Refused)
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                refused = true,
                error = outcome.Refusal,
                operations = LocalBatch.Operations,
            });
        }

        var timer = Stopwatch.StartNew();
        var results = new List<object?>();
        var succeeded = 0;
        foreach (var path in outcome.Documents)
        {
            var (ok, entry) = RunOne(path, outcome.Operation, input);
            if (ok) succeeded++;
            results.Add(entry);
        }
        timer.Stop();

        // Failures are counted as analysed minus succeeded, so files that could not open, threw,
        // or returned an error all count as failed.
        var failed = outcome.Documents.Count - succeeded;
        var summary = LocalBatch.Summarise(outcome, failed, succeeded, timer.ElapsedMilliseconds);

        return JsonSerializer.Serialize(new
        {
            ok = failed == 0,
            operation = outcome.Operation,
            discovered = outcome.Discovered,
            analysed = outcome.Documents.Count,
            succeeded,
            truncated = outcome.Truncated,
            totalTime_ms = timer.ElapsedMilliseconds,
            diagnostics = outcome.Diagnostics,
            results,
            summary,
        });
    }

    /// <summary>
    /// Runs one operation against one file, by the same path the tool takes live.
    ///
    /// A file already open in SolidWorks is read in place and LEFT OPEN - its
    /// state belongs to the user. A closed one is opened silently and read-only,
    /// and closed again inside the same iteration so a batch cannot leave the
    /// instance holding two hundred parts.
    /// </summary>
    private (bool Ok, object? Entry) RunOne(
        string path, string operation, IReadOnlyDictionary<string, object?> input)
    {
        // A document already open is detected first, so it is never reopened and never closed by
        // the batch.
        var alreadyOpen = _swApp.GetOpenDocumentByName(path) as IModelDoc2;
        IModelDoc2? opened = null;
        var timer = Stopwatch.StartNew();
        try
        {
            // Only a document this method opened is stored in opened, which is what decides
            // whether finally closes it.
            var model = alreadyOpen ?? Open(path, out opened);
            if (model is null)
            {
                return (false, new { file = path, name = Path.GetFileName(path),
                    message = "could not be opened, so it was not analysed. The batch continued." });
            }

            var json = PaidAnalysisTools.Analyse(operation, model, input, _reads);
            timer.Stop();

            using var doc = JsonDocument.Parse(json);
            // An analysis answer carrying an "error" property counts as a failure, even though its
            // JSON is still embedded in the result.
            var refused = doc.RootElement.ValueKind == JsonValueKind.Object
                          && doc.RootElement.TryGetProperty("error", out _);

            return (!refused, new
            {
                file = path,
                name = Path.GetFileName(path),
                alreadyOpen = alreadyOpen is not null,
                time_ms = timer.ElapsedMilliseconds,
                // The whole point of this tool is that the per-file and the
                // batched answer are the same answer. Embedding the document
                // means there is no second serialisation to drift from the first.
                result = JsonSerializer.Deserialize<JsonElement>(json),
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "run_local_batch failed on {Path}", path);
            return (false, new { file = path, name = Path.GetFileName(path), message = ex.Message });
        }
        finally
        {
            // The close runs on every path, including exceptions; a failed close is only logged so
            // that it does not replace the file's result.
            if (opened is not null)
            {
                try { OpenDocument.Close(_swApp, opened); }
                catch (Exception ex) { _logger?.LogDebug(ex, "{Path} was opened for the batch and not closed", path); }
            }
        }
    }

    private IModelDoc2? Open(string path, out IModelDoc2? opened)
    {
        var errors = 0;
        var warnings = 0;
        // Silent keeps dialogs from blocking the batch, and read-only ensures nothing is saved
        // back to the file.
        opened = _swApp.OpenDoc6(path, (int)DocumentTypeOf(path),
            (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
            "", ref errors, ref warnings) as IModelDoc2;
        return opened;
    }

    /// <summary>
    /// Any extension other than .sldasm is opened as a part.
    /// </summary>
    private static swDocumentTypes_e DocumentTypeOf(string path) =>
        string.Equals(Path.GetExtension(path), ".sldasm", StringComparison.OrdinalIgnoreCase)
            ? swDocumentTypes_e.swDocASSEMBLY
            : swDocumentTypes_e.swDocPART;
}
