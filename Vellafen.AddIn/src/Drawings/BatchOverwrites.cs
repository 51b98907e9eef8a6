using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The models of a batch whose drawing already exists, out of how many were planned,
/// and the question that asks what to do about them before anything is generated.</summary>
internal sealed record BatchOverwrites(
    IReadOnlyList<ProvenDrawing> Existing,
    int Planned
)
{
    /// <summary>Asks every member of the batch whether its drawing already exists in Vellafen's
    /// proven form. Read-only: nothing is generated or overwritten.</summary>
    public static async Task<BatchOverwrites> OfAsync(
        IDrawingSubsystem subsystem,
        IReadOnlyList<BatchItem> models,
        ReplaceConsent consent,
        ReplicaSources sources,
        CancellationToken ct
    )
    {
        // Consent is not checked because it is passed through to SlotFor unchanged.
        ArgumentNullException.ThrowIfNull(subsystem);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(sources);

        var existing = new List<ProvenDrawing>();
        foreach (var model in models)
        {
            // The batch always asks rather than deciding, so a model with a proven drawing yields
            // an Asks slot instead of being overwritten or skipped here.
            var slot = subsystem.SlotFor(model.Path, WhenVellafensDrawingExists.AskWhenAutomatic, consent,
                await sources.LearnedFingerprintsAsync(model.Path, ct).ConfigureAwait(false), model.Configuration);
            // Any other slot kind means no proven drawing exists for that model, so it is left out
            // of the question.
            if (slot is GeneratedSlot.Asks asks)
                existing.Add(asks.Drawing);
        }
        // Planned counts every model, including those without a drawing, so "3 of the 10 models"
        // reads correctly.
        return new BatchOverwrites(existing, models.Count);
    }

    public string Question =>
        $"{Existing.Count} of the {Planned} models in this batch already have a drawing " +
        $"({BatchNames.Of(Existing.Select(drawing => Path.GetFileName(drawing.Path)).ToList())}). " +
        "I did not overwrite anything. Re-run and say \"overwrite\" to regenerate all of them, or " +
        "\"keep existing\" to generate only the models that don't have a drawing yet. You can also " +
        "open an existing drawing and ask me to edit it.";
}
