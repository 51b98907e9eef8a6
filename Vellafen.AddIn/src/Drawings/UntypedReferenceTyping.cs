/*
 * Types the standard's untyped references from their own models. TypeAsync takes a process-wide
 * single slot, then lists the standard's artifacts through the client. It keeps the references
 * that are untyped and whose type `learned` has not already read, and asks DrawnModelFinder for
 * each one's model. Each model with a path is typed by the `typeModel` delegate, and only a
 * proven, mapped type is written back through the client. The result counts the saved types and
 * names the references that still need their parts.
 */
namespace Vellafen.AddIn.Core.Drawings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;

/// <summary>
/// Gives a part type to each of the company standard's references that was listed without one, by
/// typing it from its own model as found by <c>DrawnModelFinder</c>. Only a proven type is written;
/// at most <see cref="ModelsOpenedPerPass"/> models are opened in one pass, and one pass runs at a time.
/// </summary>
internal sealed class UntypedReferenceTyping
{
    /// <summary>The most models one pass opens to type their references.</summary>
    public const int ModelsOpenedPerPass = 8;

    /// <summary>
    /// This is static, so every instance shares the one slot and two instances still run their
    /// passes one after the other.
    /// </summary>
    private static readonly SemaphoreSlim OnePassAtATime = new SemaphoreSlim(1, 1);

    private readonly IReferenceTypingClient _client;
    private readonly DrawnModelFinder _models;
    private readonly Func<string, ModelTyping> _typeModel;

    public UntypedReferenceTyping(IReferenceTypingClient client, DrawnModelFinder models, Func<string, ModelTyping> typeModel)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _models = models ?? throw new ArgumentNullException(nameof(models));
        _typeModel = typeModel ?? throw new ArgumentNullException(nameof(typeModel));
    }

    /// <summary>
    /// Types the standard's untyped references from their models. A standard that cannot be reached
    /// yields <see cref="UntypedReferencePass.Nothing"/>.
    /// </summary>
    public async Task<UntypedReferencePass> TypeAsync(string standardId, CompanyDrawingStandard learned, CancellationToken ct)
    {
        // The wait is taken before the try, so a wait cancelled through `ct` throws without
        // releasing a slot it never held.
        await OnePassAtATime.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await TypeListedAsync(standardId, learned, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn("[Drawings] the standard's references were not read to type them from their models: " + ex.GetType().Name + ": " + ex.Message);
            return UntypedReferencePass.Nothing;
        }
        finally
        {
            OnePassAtATime.Release();
        }
    }

    /// <summary>
    /// Network, file and access failures count as an unreachable standard. So does a cancellation
    /// that `ct` did not ask for, such as a client timeout. A cancellation the caller requested
    /// propagates instead.
    /// </summary>
    private static bool Unreachable(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException || ex is IOException || ex is UnauthorizedAccessException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    private async Task<UntypedReferencePass> TypeListedAsync(string standardId, CompanyDrawingStandard learned, CancellationToken ct)
    {
        IReadOnlyList<ListedArtifact>? listed = await _client.ListArtifactsAsync(standardId, ct).ConfigureAwait(false);
        if (listed == null)
            return UntypedReferencePass.Nothing;

        // A reference whose fingerprint already has a read type in `learned` is skipped, so a type
        // is not read twice from its model.
        List<ListedArtifact> untyped = listed
            .Where(artifact => artifact.IsUntypedReference && !LearnedReferences.TypeWasRead(learned, artifact.Fingerprint))
            .ToList();
        if (untyped.Count == 0)
            return UntypedReferencePass.Nothing;

        IReadOnlyDictionary<string, string> models = await _models.FindAsync(standardId, untyped, listed, ct).ConfigureAwait(false);

        int typed = 0;
        int opened = 0;
        bool stopped = false;
        var needTheirParts = new List<string>();
        foreach (ListedArtifact reference in untyped)
        {
            string? model = models[reference.ArtifactId];
            // A reference with no model found is reported as needing its part; no model is opened
            // for it.
            if (model == null)
            {
                needTheirParts.Add(reference.DisplayName);
            }
            else if (!stopped && opened < ModelsOpenedPerPass)
            {
                // Cancellation is checked before each model is opened, never in the middle of
                // typing one.
                ct.ThrowIfCancellationRequested();
                opened++;
                Typing typing = await TypeFromItsModelAsync(standardId, reference, model, ct).ConfigureAwait(false);
                if (typing == Typing.Typed)
                    typed++;
                if (typing == Typing.Untypeable)
                    needTheirParts.Add(reference.DisplayName);

                // A type that was not saved, or SolidWorks not answering, ends the pass.
                stopped = typing is Typing.NotSaved or Typing.SolidWorksUnanswered;
            }
        }

        return new UntypedReferencePass(typed, needTheirParts);
    }

    private async Task<Typing> TypeFromItsModelAsync(string standardId, ListedArtifact reference, string model, CancellationToken ct)
    {
        ModelTyping typing;
        try
        {
            // Only SolidWorksUnansweredException is caught here; any other exception from the
            // delegate reaches TypeAsync.
            typing = _typeModel(model);
        }
        catch (SolidWorksUnansweredException ex)
        {
            Logger.Warn($"[Drawings] '{reference.DisplayName}' was not typed from '{Path.GetFileName(model)}': {ex.Message}");
            return Typing.SolidWorksUnanswered;
        }

        var namesake = typing.HeldByNamesake;
        if (namesake != null)
        {
            Logger.Warn($"[Drawings] '{reference.DisplayName}' was not typed from '{Path.GetFileName(model)}', because {namesake.Clause}; it is typed again on a later drawing.");
            return Typing.HeldByNamesake;
        }

        var decision = typing.Decision;
        // RuleScopes maps the detector's type to a part-type name; a type with no mapping is
        // handled like no decision at all.
        string? partType = decision == null ? null : RuleScopes.ForPartType(decision.Type);
        if (decision == null || partType == null)
            return Untyped(reference, model, "the detector could not type it");

        // A suggested but unproven type is never written.
        if (!decision.IsProven)
            return Untyped(reference, model, "its model only suggests " + partType + ", so its type waits for its drawing to be read again");

        var write = await _client.RetypeFromItsModelAsync(standardId, reference.ArtifactId, partType, Path.GetFileName(model), ct).ConfigureAwait(false);
        if (write.Saved)
        {
            Logger.Info($"[Drawings] '{reference.DisplayName}' had no part type; its model '{Path.GetFileName(model)}' types it as {partType}.");
            return Typing.Typed;
        }

        // "action_failed" is the standard refusing this type, so the reference is untypeable but
        // the pass goes on. Any other failure reason stops the pass.
        if (write.FailureReason == "action_failed")
            return Untyped(reference, model, "the standard refused " + partType + " from it");

        Logger.Warn($"[Drawings] '{reference.DisplayName}' was typed {partType} from its model, but the type was not saved ({write.FailureReason}); it is typed again on a later drawing.");
        return Typing.NotSaved;
    }

    private static Typing Untyped(ListedArtifact reference, string model, string why)
    {
        // The model is marked through DrawnModelFinder as one that could not type its reference.
        DrawnModelFinder.CouldNotTypeIt(model);
        Logger.Warn($"[Drawings] '{reference.DisplayName}' stays untyped: {why} ('{Path.GetFileName(model)}').");
        return Typing.Untypeable;
    }

    /// <summary>
    /// Typed adds to the count and Untypeable adds the reference's name. HeldByNamesake does
    /// neither. NotSaved and SolidWorksUnanswered end the pass.
    /// </summary>
    private enum Typing
    {
        Typed,
        Untypeable,
        HeldByNamesake,
        NotSaved,
        SolidWorksUnanswered,
    }
}
