using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The configuration name a drawing's part or assembly view follows,
/// read back from the sheet (see <c>.vellafen/reports/0005</c>, bug 2):
/// the drawing document keeps no attribute that gathers every view of
/// a document into the configuration naming it, so the name is taken
/// from the views that were written. <c>null</c> when there are no part
/// views to follow.
/// </summary>
internal static class DrawingModelConfiguration
{
    /// <summary>
    /// The configuration of the part or assembly the drawing's views
    /// follow — the first view showing the model and not a model blank.
    /// </summary>
    public static string Of( IDrawingDoc drawing,
                             string modelPath ) =>
        DrawingViewWalk.ModelViewsOnCurrentSheet( drawing )
            .Where( view => Shows( view, modelPath ) &&
                            !FlatConfigurations.ShowsTheBlank( view ) )
            .Select( ConfigurationOf )
            .FirstOrDefault( name => name is not null );

    /// <summary>
    /// Paths are compared ordinal and case-insensitive, so a view naming the model with different
    /// letter case still counts as showing it; a view whose referenced name cannot be read never
    /// matches.
    /// </summary>
    private static bool Shows( IView view,
                               string modelPath ) =>
        string.Equals(
            Supplied.Text(
                ComRead.Attempt( "IView.GetReferencedModelName",
                                 () => view.GetReferencedModelName() )
                       .Value ),
            modelPath,
            StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// A failed read yields null rather than throwing, and Of skips null names, so one unreadable
    /// view falls through to the next view showing the model.
    /// </summary>
    private static string? ConfigurationOf( IView view ) =>
        ComRead.Attempt( "IView.ReferencedConfiguration",
                         () => Supplied.Text( view.ReferencedConfiguration ) )
               .Value;
}
