using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Query;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Agent;

/// <summary>
/// One turn of the agent path, built from the drawing document model and the offered operations:
/// the active sheet's view count and its size in millimetres travel with every turn.
/// </summary>
public static class AgentOpTurn
{
    /// <summary>The mode every agent turn is built with.</summary>
    public const string Mode = "user_requested";

    public static OpTurn Of(DrawingDocumentModel model, DrawingsAgentOffer offer)
    {
        // Only the offer is required. A null model gives a turn with zero views and no sheet size.
        ArgumentNullException.ThrowIfNull(offer);
        var sheet = model is null ? null : ActiveSheetOf(model);
        // Only views on the active sheet are counted. The size is sent in millimetres, width
        // first, and only when both width and height are known.
        return new OpTurn(OpAuthor.Agent, Mode, model is not null && sheet is not null ? model.Views.Count(view => view.Sheet == sheet.Id) : 0, sheet is { WidthM: { } widthM, HeightM: { } heightM }
                    ? [UnitConvert.MetersToMm(widthM), UnitConvert.MetersToMm(heightM)]
                    : null)
            { Offered = offer.Ops.Select(spec => spec.Op.Id).ToHashSet(StringComparer.Ordinal).ToReadOnlySet() };
    }

    // The active sheet the document model resolves, with its size in metres. Null where there is
    // no active sheet or its size is unknown.
    public static StatementSheet? SheetOf(DrawingDocumentModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var sheet = ActiveSheetOf(model);
        return sheet is { WidthM: { } widthM, HeightM: { } heightM }
            ? new StatementSheet(sheet.Id, widthM, heightM)
            : null;
    }

    private static DdmSheet? ActiveSheetOf(DrawingDocumentModel model)
    {
        var active = QueryScope.ActiveSheetOf(model);
        // An active sheet id that matches no sheet in the model is treated as having no active
        // sheet.
        return active is null ? null : model.Sheets.FirstOrDefault(sheet => sheet.Id == active);
    }
}
