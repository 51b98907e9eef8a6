using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a turn will put on its agent: the references to carry and the refusals by name.
/// </summary>
internal sealed record TurnReferences(
    ReferenceDrawingPackage Package,
    IReadOnlyList<RefusedReference> Refused)
{
    /// <summary>
    /// Why a reference must stay out of the turn, or null when it belongs in it. A sheet format
    /// alone is refused, and so is an empty file.
    /// </summary>
    public static string RefusalOf(string fileName, bool empty)
    {
        // The sheet-format check runs first, so an empty sheet format is refused as a sheet
        // format, not as an empty file.
        if (DrawingReferenceKinds.ArtifactTypeOf(fileName) == "sheet_format")
            return "sheet_format_alone";
        if (empty) return "empty_file";
        return null;
    }

    /// <summary>
    /// Whether the file exists and holds no bytes.
    /// </summary>
    public static bool IsEmpty(string localPath) =>
        File.Exists(localPath) && new FileInfo(localPath).Length == 0;
}

/// <summary>
/// What a turn has set up for its attachments: the references to store, the refusals, and the
/// copies of the turn's own files that the session does not hold. Those copies are removed when
/// the setup is disposed.
/// </summary>
internal sealed class TurnAttachmentSetup : System.IDisposable
{
    private readonly IReadOnlyList<string> _unheldCopies;

    private TurnAttachmentSetup(
        ReferenceDrawingPackage storable,
        IReadOnlyList<RefusedReference> refused,
        IReadOnlyList<string> unheldCopies)
    {
        Storable = storable;
        Refused = refused;
        _unheldCopies = unheldCopies;
    }

    /// <summary>The references the turn stores, as decided by the role policy.</summary>
    public ReferenceDrawingPackage Storable { get; }

    /// <summary>
    /// The references that were refused, so an answer can name them.
    /// </summary>
    public IReadOnlyList<RefusedReference> Refused { get; }

    /// <summary>
    /// Whether the turn carries any reference to store or any refusal to name.
    /// </summary>
    public bool AnyToSetUp =>
        Storable.Files.Count > 0 || Refused.Count > 0;

    /// <summary>
    /// The turn's setup: the role decision over the whole package, with the refusals the
    /// references gave, and the copies of the turn's own files that the session does not hold.
    /// </summary>
    public static TurnAttachmentSetup Of(TurnReferences references, AttachedDrawings held)
    {
        System.ArgumentNullException.ThrowIfNull(references);
        System.ArgumentNullException.ThrowIfNull(held);
        ReferenceDrawingPackage package = references.Package;
        // The role policy sees the whole package, so a file's role can depend on the others sent
        // with it.
        DrawingAttachmentRoles classified = DrawingAttachmentRolePolicy.Classify(package);
        // Only the storable files are kept, with the package's org, standard and language carried
        // over unchanged.
        ReferenceDrawingPackage storable = new()
        {
            OrgId = package.OrgId,
            StandardId = package.StandardId,
            Language = package.Language,
            Files = classified.Storable.ToList(),
        };
        // Copies are taken from every file in the package, not only the storable ones, whenever
        // the session does not already hold that file.
        IEnumerable<ReferenceFile> toCopy = package.Files.Where(file => !held.Holds(file));
        return new TurnAttachmentSetup(storable, references.Refused, AttachedDrawings.CopiesOf(toCopy));
    }

    /// <summary>
    /// The learned-reference names from this session's earlier turns together with this turn's
    /// paired file names.
    /// </summary>
    public IReadOnlyList<string> NamedWith(IReadOnlyList<string> learnedForTheChat) =>
        (learnedForTheChat ?? System.Array.Empty<string>())
        .Concat(ReferencePatternLearner.PairFiles(Storable).Select(pair => pair.Name))
        .Distinct(System.StringComparer.OrdinalIgnoreCase)
        .ToList();

    public void Dispose()
    {
        // Only copies still untouched are removed, so a copy changed during the turn survives
        // disposal.
        foreach (string copy in _unheldCopies) AttachmentCopies.RemoveCopyIfUntouched(copy);
    }
}
