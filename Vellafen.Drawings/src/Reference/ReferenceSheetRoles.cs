using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// One sheet of a reference: where it sits among the sheets, the role it was
/// read in, and the models its views name.
/// </summary>
public sealed record ReferenceSheetRead(
    LearnedSheet Sheet,
    ReferenceSheetRole Role,
    IReadOnlyList<string> Models)
{
    /// <summary>
    /// The sheet has views of the assembly, and every one of them has an
    /// unread exploded state because its model was not loaded.
    /// </summary>
    public bool UnreadOnlyWithoutItsModel { get; init; }
}

/// <summary>The sheets of a reference, read against the assembly they draw.</summary>
public sealed record ReferenceSheetChoice(
    string Assembly, IReadOnlyList<ReferenceSheetRead> Sheets)
{
    public ReferenceSheetRead? Normal => First(ReferenceSheetRole.Assembly);
    public ReferenceSheetRead? Exploded => First(ReferenceSheetRole.ExplodedAssembly);

    /// <summary>
    /// The normal and exploded sheets that were found, or none at all when the
    /// exploded state of any sheet could not be read.
    /// </summary>
    public IReadOnlyList<ReferenceSheetRead> Learned =>
        Sheets.Any(sheet => sheet.Role == ReferenceSheetRole.ExplodedStateUnread)
            ? Array.Empty<ReferenceSheetRead>()
            : new[] { Normal, Exploded }.OfType<ReferenceSheetRead>().ToList();

    private ReferenceSheetRead? First(ReferenceSheetRole role) =>
        Sheets.FirstOrDefault(sheet => sheet.Role == role);
}

/// <summary>
/// Decides what each sheet of a reference was drawn of.
///
/// A sheet is the assembly's when at least one of its views was taken of the
/// assembly; those views decide whether it is the normal or the exploded band.
/// A sheet with no view of the assembly names another model, or none.
/// </summary>
public static class ReferenceSheetRoles
{
    /// <param name="pairedModelPath">
    /// The uploaded model the engineer paired the reference with. It is taken
    /// as the assembly when a view of the reference names it.
    /// </param>
    public static ReferenceSheetChoice? Of(DrawingDocumentModel? reference, string? pairedModelPath)
    {
        // A null reference throws, even though the parameter is declared nullable.
        ArgumentNullException.ThrowIfNull(reference);

        var assembly = AssemblyOf(reference, pairedModelPath);
        if (assembly == null) return null;

        var sheets = InOrder(reference);
        // Sheet positions are one-based in sheet order, so the second of three sheets becomes
        // position 2 of 3.
        var reads = sheets.Select((sheet, at) =>
            Read(reference, sheet, new LearnedSheet(sheet.Id, at + 1, sheets.Count), assembly)).ToList();
        // Only when exactly one sheet draws the assembly may its unread state be promoted to the
        // normal band; with two or more, unread sheets stay unread.
        return new ReferenceSheetChoice(assembly,
            reads.Count(DrawsTheAssembly) == 1 ? reads.Select(TheOnlyAssemblySheet).ToList() : reads);
    }

    private static bool DrawsTheAssembly(ReferenceSheetRead sheet) =>
        sheet.Role is ReferenceSheetRole.Assembly
            or ReferenceSheetRole.ExplodedAssembly or ReferenceSheetRole.ExplodedStateUnread;

    private static ReferenceSheetRead TheOnlyAssemblySheet(ReferenceSheetRead sheet)
    {
        // The promotion needs every assembly view to be unread because its model was unloaded; an
        // unread view for any other reason keeps the sheet unread.
        if (sheet.Role != ReferenceSheetRole.ExplodedStateUnread || !sheet.UnreadOnlyWithoutItsModel)
            return sheet;

        // The only sheet of the assembly, unread because its model was not
        // loaded, is taken as the normal band.
        return sheet with { Role = ReferenceSheetRole.Assembly };
    }

    /// <summary>
    /// The bands of the reference's sheets that have views of
    /// <paramref name="modelFileName"/>, in sheet order. Sheets without such a
    /// view are left out.
    /// </summary>
    public static IReadOnlyList<ReferenceSheetRole> RolesOfTheSheetsDrawing(
        DrawingDocumentModel? reference, string? modelFileName)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Sheets whose views do not name the model give null and are dropped, as are AnotherModel
        // and NoModel, which RoleOf never returns here.
        return InOrder(reference)
            .Select(sheet => RoleOf(ViewsOn(reference, sheet), modelFileName))
            .OfType<ReferenceSheetRole>()
            .Where(role => role is not ReferenceSheetRole.AnotherModel and not ReferenceSheetRole.NoModel)
            .ToList();
    }

    private static IReadOnlyList<string> ModelsOn(DrawingDocumentModel reference, DdmSheet sheet) =>
        ViewsOn(reference, sheet)
            .Select(view => view.RefModelFile).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The assembly the reference's sheets were drawn of: the paired model when
    /// a view of the reference names it, and otherwise the model
    /// <see cref="ReplicaIdentity.DrawnModelOf"/> reads from the drawing. Null
    /// when that model is not an assembly.
    /// </summary>
    private static string? AssemblyOf(DrawingDocumentModel reference, string? pairedModelPath)
    {
        var paired = Supplied.Text(pairedModelPath) is { } given ? Path.GetFileName(given) : null;
        // The paired model wins only when some view names it, matching by file name and ignoring
        // case; otherwise the drawing's own reading decides.
        var model = paired is not null && reference.Views.Any(view => Same(view.RefModelFile, paired))
            ? paired
            : ReplicaIdentity.DrawnModelOf(reference);
        // A model that is not an assembly yields null, so the caller gets no sheet choice at all.
        return ModelFileNames.IsAssembly(model) ? model : null;
    }

    private static ReferenceSheetRead Read(
        DrawingDocumentModel reference, DdmSheet sheet, LearnedSheet learned, string assembly)
    {
        var models = ModelsOn(reference, sheet);
        var assemblyViews = ViewsOn(reference, sheet).Where(view => Same(view.RefModelFile, assembly)).ToList();
        // A sheet with no view of the assembly falls back to AnotherModel or NoModel, depending on
        // whether any of its views name a model.
        return new ReferenceSheetRead(learned, RoleOf(assemblyViews, assembly) ?? NotItsAssembly(models), models)
        {
            UnreadOnlyWithoutItsModel = assemblyViews.Count > 0 &&
                assemblyViews.All(view => view.Exploded is null && view.ModelUnloaded == true),
        };
    }

    /// <summary>
    /// The role of a sheet with no view of this assembly: it names another
    /// model, or none at all.
    /// </summary>
    private static ReferenceSheetRole NotItsAssembly(IReadOnlyList<string> models) =>
        models.Count == 0 ? ReferenceSheetRole.NoModel : ReferenceSheetRole.AnotherModel;

    private static ReferenceSheetRole? RoleOf(
        IReadOnlyList<Contracts.Ddm.DdmView> views, string? assembly)
    {
        // A null or differently named model gives no views, so the sheet has no assembly role and
        // RoleOf returns null.
        var onAssembly = views.Where(view => Same(view.RefModelFile, assembly)).ToList();
        if (onAssembly.Count == 0) return null;
        // One unexploded view makes the sheet the normal band. Otherwise it is
        // the exploded band only when every view is known to be exploded; a view
        // whose exploded state could not be read leaves the band unread.
        return onAssembly.Any(view => view.Exploded == false) ? ReferenceSheetRole.Assembly
            : onAssembly.All(view => view.Exploded == true) ? ReferenceSheetRole.ExplodedAssembly
                : ReferenceSheetRole.ExplodedStateUnread;
    }

    /// <summary>The reference's sheets in the order SolidWorks laid them out.</summary>
    private static List<DdmSheet> InOrder(DrawingDocumentModel reference) =>
        reference.Sheets.OrderBy(sheet => sheet.Index).ToList();

    private static List<Contracts.Ddm.DdmView> ViewsOn(DrawingDocumentModel reference, DdmSheet sheet)
    {
        return ReplicaContext.ViewsOn(reference, sheet).ToList();
    }

    private static bool Same(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
