using System;
using System.IO;
using System.Runtime.InteropServices;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A model or drawing held open for one read: the open document when SolidWorks already holds it, otherwise
/// the file opened silently for the read and closed again when the borrow is disposed. A borrow that could not
/// open the file carries why, and a file whose name another open document holds carries that namesake.
/// </summary>
internal sealed class BorrowedModel : IDisposable
{
    private readonly ISldWorks _swApp;
    private bool _disposed;

    private BorrowedModel(ISldWorks swApp, IModelDoc2? doc, bool openedToRead, string? failure, string? failureCode,
        NamesakeRefusal? heldByNamesake)
    {
        _swApp = swApp;
        Doc = doc;
        OpenedToRead = openedToRead;
        Failure = failure;
        FailureCode = failureCode;
        HeldByNamesake = heldByNamesake;
    }

    /// <summary>The document read through this borrow; null when it could not be opened.</summary>
    public IModelDoc2? Doc { get; }

    /// <summary>True when this borrow opened the file, and so closes it again.</summary>
    public bool OpenedToRead { get; }

    /// <summary>Why the file could not be opened, or null when it is open.</summary>
    public string? Failure { get; }

    /// <summary>The refusal code of the failure (<c>namesake_open</c>, <c>newer_solidworks</c>, ...), or null.</summary>
    public string? FailureCode { get; }

    /// <summary>Another open document holding the file's name, which keeps SolidWorks from opening it.</summary>
    public NamesakeRefusal? HeldByNamesake { get; }

    /// <summary>True when the document was already open with work that is not on disk.</summary>
    public bool HoldsUnsavedWork => !OpenedToRead && Doc is not null && WorkNotOnDisk.In(Doc);

    /// <summary>A part or assembly, borrowed to be read.</summary>
    public static BorrowedModel Of(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
        => Borrow(solidWorksThread, swApp, modelPath, DrawingDocumentKind.ModelDocumentType(modelPath));

    /// <summary>A part or assembly, borrowed only to read what it contains (its type, its name).</summary>
    public static BorrowedModel OfItsContents(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string modelPath)
        => Borrow(solidWorksThread, swApp, modelPath, DrawingDocumentKind.ModelDocumentType(modelPath));

    /// <summary>A drawing, borrowed to read its sheets and views.</summary>
    public static BorrowedModel OfDrawingContents(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string drawingPath)
        => Borrow(solidWorksThread, swApp, drawingPath, DrawingDocumentKind.DrawingDocumentType(drawingPath));

    private static BorrowedModel Borrow(ISolidWorksThreadDispatcher solidWorksThread, ISldWorks swApp, string path, int? documentType)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);
        ArgumentNullException.ThrowIfNull(swApp);
        // SolidWorks is only ever called from its own thread; a borrow from another thread is a caller's mistake.
        if (!solidWorksThread.IsCurrent)
            throw new OffTheSolidWorksThreadException($"borrowing '{Path.GetFileName(path)}'");

        var name = Path.GetFileName(path);
        if (OpenDocument.At(swApp, path) is { } open)
            return new BorrowedModel(swApp, open, false, null, null, null);

        if (OpenNamesake.Of(swApp, path) is { } namesake && !namesake.IsTheFileAt(path))
        {
            var refusal = namesake.Refusal;
            return new BorrowedModel(swApp, null, false, refusal.Clause, "namesake_open", refusal);
        }

        if (!File.Exists(path))
            return new BorrowedModel(swApp, null, false, $"'{name}' is no longer at that path", "file_missing", null);

        if (documentType is not { } type)
            return new BorrowedModel(swApp, null, false, $"'{name}' is not a SolidWorks document", null, null);

        int errors = 0, warnings = 0;
        IModelDoc2? doc;
        try
        {
            doc = swApp.OpenDoc6(path, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
        }
        catch (COMException ex)
        {
            return new BorrowedModel(swApp, null, false, $"opening '{name}' threw {ex.GetType().Name}: {ex.Message}", null, null);
        }

        if (doc is not null)
            return new BorrowedModel(swApp, doc, true, null, null, null);

        var newer = (errors & (int)swFileLoadError_e.swFutureVersion) != 0;
        return new BorrowedModel(swApp, null, false,
            newer
                ? $"'{name}' was saved by a newer SolidWorks than this one"
                : $"SolidWorks did not open '{name}' (error code {errors}, warning code {warnings})",
            newer ? "newer_solidworks" : null, null);
    }

    /// <summary>Closes the document again when this borrow opened it; a document that was open stays open.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!OpenedToRead || Doc is null) return;
        try
        {
            OpenDocument.Close(_swApp, Doc);
        }
        catch (COMException ex)
        {
            Logger.Warn($"[Drawings] a document opened for reading did not close: {ex.Message}");
        }
    }
}

/// <summary>Thrown when SolidWorks would be called from a thread other than its own.</summary>
public sealed class OffTheSolidWorksThreadException : InvalidOperationException
{
    public OffTheSolidWorksThreadException(string what)
        : base($"{what} was asked off the SolidWorks thread")
    {
    }
}
