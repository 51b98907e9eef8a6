using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Types the models a drawing needs: from the session cache while a file is unchanged,
/// otherwise from a borrowed copy of its document.</summary>
public static class PairedModelTyping
{
    public static PartTypeDecision TypeIfReadable(
        ISolidWorksThreadDispatcher solidWorksThread,
        ISldWorks swApp,
        string modelPath)
    {
        // Logs a failure and drops its reason, leaving null for an untyped model.
        return Typing(solidWorksThread, swApp, modelPath).Decision;
    }

    /// <summary>The typing of the model at <paramref name="modelPath" />, read within the
    /// whole-document budget.</summary>
    public static ModelTyping TypeWithin(
        ISolidWorksThreadDispatcher solidWorksThread,
        ISldWorks swApp,
        string modelPath)
    {
        // Runs Typing under the whole-document budget so a hung read cannot block the caller past
        // it.
        return DrawingHostCall.RunWithin(
            solidWorksThread,
            $"typing the model '{Path.GetFileName(modelPath)}'",
            ToolBudgets.WholeDocument,
            () => Typing(solidWorksThread, swApp, modelPath));
    }

    /// <summary>For an authored source path, the typing of the copy of it found from the mirror
    /// model's folder — or <see langword="null" /> when no copy is found or it could not be
    /// typed.</summary>
    public static Func<string, MirrorSourceTyping> MirrorSourcesBeside(
        ISolidWorksThreadDispatcher solidWorksThread,
        ISldWorks swApp,
        string mirrorModelPath)
    {
        return authoredPath =>
        {
            // The copy the authored path names when read from the mirror's folder.
            var copyPath = ReferencedFile.FoundCopyOf(authoredPath, mirrorModelPath, File.Exists);
            if (copyPath is null) return null;

            var decision = TypeIfReadable(solidWorksThread, swApp, copyPath);
            return decision is null ? null : new MirrorSourceTyping(copyPath, decision);
        };
    }

    /// <summary>The typing of one model, logging why when it could not be typed.</summary>
    private static ModelTyping Typing(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        var read = Read(solidWorksThread, swApp, modelPath);
        if (read.Typing.Decision is null) Logger.Warn($"[Drawings] '{Path.GetFileName(modelPath)}' was not typed: {read.Failure}");
        return read.Typing;
    }

    /// <summary>The typing of <paramref name="modelPath" />, with why it failed when it did; a
    /// typing saved for the unchanged file is reused.</summary>
    private static PairedModelTyping.ModelRead Read(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
    {
        // Argument checks run before the cache, so bad input throws even when a typing is saved.
        ArgumentNullException.ThrowIfNull(solidWorksThread);
        ArgumentNullException.ThrowIfNull(swApp);

        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new ArgumentException("a model path is required to type it", nameof(modelPath));
        }

        // A cache hit skips opening the document; the empty failure marks success.
        if (ModelTypingCache.Session.TypeOf(modelPath) is { } saved)
        {
            return new PairedModelTyping.ModelRead(ModelTyping.Of(saved), "");
        }

        try
        {
            // The borrowed document is disposed on every return below, including failures.
            using var borrowed = BorrowedModel.OfItsContents(solidWorksThread, swApp, modelPath);

            // The namesake case is checked first because it carries its own refusal code and path.
            if (borrowed.HeldByNamesake is { } namesake)
            {
                return new PairedModelTyping.ModelRead(
                    ModelTyping.Held(namesake, borrowed.FailureCode),
                    $"SolidWorks cannot open it beside the open one: {namesake.Clause}");
            }

            if (borrowed.Failure is { } failure)
            {
                return new PairedModelTyping.ModelRead(
                    ModelTyping.Unopened(borrowed.FailureCode),
                    $"it could not be opened to be typed: {failure}");
            }

            var decision = PartTypeDetector.Detect(swApp, borrowed.Doc);
            // Only a successful detection is cached; failures and refusals are read again next
            // time.
            ModelTypingCache.Session.Remember(modelPath, decision);

            return new PairedModelTyping.ModelRead(ModelTyping.Of(decision), "");
        }
        catch (Exception exception) when (exception is not OffTheSolidWorksThreadException)
        {
            return new PairedModelTyping.ModelRead(ModelTyping.Of(null), $"typing it threw {exception.GetType().Name}: {exception.Message}");
        }
    }

    private sealed record ModelRead(ModelTyping Typing, string Failure);
}
