using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The drawings attached to a turn, held for the turn together with the models sent beside them: their copies
/// stay where they are while the turn reads them, so a drawing session can open them again.
/// </summary>
internal sealed class AttachedDrawings : IDisposable
{
    private readonly HashSet<string> _held;
    private readonly IReadOnlyList<string> _models;

    private AttachedDrawings(IReadOnlyList<string> paths, IReadOnlyList<string> models)
    {
        Paths = paths;
        _models = models;
        _held = new HashSet<string>(paths.Concat(models), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The attached drawings' local copies, in the order they were attached.</summary>
    public IReadOnlyList<string> Paths { get; }

    /// <summary>The drawings of the package, and the parts and assemblies sent with them.</summary>
    public static AttachedDrawings HeldFrom(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var local = package.Files
            .Select(file => file.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var drawings = local.Where(path => DrawingDocumentKind.DrawingDocumentType(path) is not null).ToList();
        // Models are held only beside a drawing: alone they are not a drawing to open again.
        var models = drawings.Count == 0
            ? new List<string>()
            : local.Where(path => DrawingDocumentKind.ModelDocumentType(path) is not null).ToList();
        return new AttachedDrawings(drawings, models);
    }

    /// <summary>True when the file's copy is one this turn holds.</summary>
    public bool Holds(ReferenceFile file) =>
        file?.LocalPath is { Length: > 0 } path && _held.Contains(path);

    /// <summary>The files' local copies among the attachment copies, which the turn may clear away when it ends.</summary>
    public static IReadOnlyList<string> CopiesOf(IEnumerable<ReferenceFile> files)
    {
        var root = Path.GetFullPath(AttachmentCopies.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return files
            .Select(file => file.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path)
                           && Path.GetFullPath(path!).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Copies the models sent with the drawings into the drawing's folder, where SolidWorks looks for them
    /// when it opens the drawing.</summary>
    public void PutTheModelsBeside(string drawingPath)
    {
        foreach (var model in _models)
        {
            try
            {
                AttachmentCopies.PutBeside(model, drawingPath);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                Logger.Warn($"[Drawings] '{Path.GetFileName(model)}' was not put beside '{Path.GetFileName(drawingPath)}': {ex.Message}");
            }
        }
    }

    /// <summary>Whether a turn of this intent reviews the attached drawings itself, so their setup is left to the review.</summary>
    public bool AreReviewedIn(DrawingChatIntent intent) => intent == DrawingChatIntent.Review && Paths.Count > 0;

    /// <summary>Ends the turn's hold. The copies stay for the drawing session; untouched ones are cleared with the
    /// other attachment copies.</summary>
    public void Dispose() => _held.Clear();
}
