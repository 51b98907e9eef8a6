using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Planning;

/// <summary>The part type an assembly is drawn as, and the plain reference sheet left undrawn.</summary>
public sealed record AssemblyStyle(string PartType, string? PlainSheetNotDrawn = null);

/// <summary>
/// How an assembly document is drawn: plainly or exploded.
/// </summary>
/// <remarks>
/// An explicit ask for an exploded view settles it first, then a request that
/// declines one, then the stored references that draw this very model, and last
/// the holdings of the standard.
/// </remarks>
public static class AssemblyDrawingStyle
{
    public static AssemblyStyle StyleToDraw(
        string partType,
        DrawingRequest? request,
        Func<IEnumerable<Contracts.Ddm.DrawingDocumentModel>> storedReferences,
        string? modelFileName,
        Func<StandardAssemblyRoles> standardRoles)
    {
        ArgumentNullException.ThrowIfNull(storedReferences);
        ArgumentNullException.ThrowIfNull(standardRoles);

        var assembly = RuleScopes.ForPartType(partType);
        // Anything outside the assembly class is drawn as its own part type, whatever the request
        // asks.
        if (!RuleScopes.SameClass(assembly, "assembly"))
            return new(partType);

        // An explicit ask for the exploded view settles it.
        if (DrawingRequestOverlay.AsksForExplodedView(request))
            return new("assembly/exploded");

        // A request that declines the exploded view keeps the part type as it is.
        if (request is { Assembly.Exploded: false })
            return new(partType);

        // Only sheets of stored references that draw this very model count; references of other
        // models never decide the style.
        var itsOwnSheets = ItsOwnSheets(storedReferences, modelFileName);
        // Every one of its own sheets must be exploded for the exploded part type; a single plain
        // sheet among them keeps the part type.
        if (itsOwnSheets is { Count: > 0 })
            return new(itsOwnSheets.All(role => role == ReferenceSheetRole.ExplodedAssembly)
                ? "assembly/exploded"
                : partType);

        // Only the exact part type "assembly" falls back to the standard, so a more specific
        // assembly class keeps its own type here.
        if (string.Equals(assembly, "assembly", StringComparison.Ordinal))
        {
            // The standard is read only when nothing earlier settled the style, which is why it is
            // passed as a function.
            var roles = standardRoles();
            // The plain reference travels along so the caller knows which plain sheet goes undrawn
            // beside the exploded one.
            if (roles is { DrawsExploded: true })
                return new("assembly/exploded", roles.PlainReference);
        }

        return new(partType);
    }

    // Without a model file name no stored reference can be matched to this model.
    private static IReadOnlyList<ReferenceSheetRole> ItsOwnSheets(
        Func<IEnumerable<Contracts.Ddm.DrawingDocumentModel>> storedReferences,
        string? modelFileName)
    {
        // Stored references are never enumerated when no model file name is supplied.
        var model = Supplied.Text(modelFileName);
        return model is null
            ? Array.Empty<ReferenceSheetRole>()
            : storedReferences().SelectMany(reference => ReferenceSheetRoles.RolesOfTheSheetsDrawing(reference, model)).ToList();
    }
}
