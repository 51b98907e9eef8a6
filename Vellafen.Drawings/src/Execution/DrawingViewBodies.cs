using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
  /// <summary>
  /// A drawing view's bodies: the bodies that are actually shown, and the bodies of the part
  /// that is behind the view.
  /// </summary>
  /// <remarks>
  /// Every read here is wrapped, so that an install that will not take the member gives a failed
  /// read rather than an exception.
  /// </remarks>
  internal static class DrawingViewBodies
  {
    /// <summary>The per-view read of what the view shows.</summary>
    public const string ShownMember = "IView.Bodies";
    /// <summary>The enumeration the per-view reads load the part for.</summary>
    public const string PartMember = "IPartDoc.GetBodies2";
    /// <summary>The count of faces behind a matched body.</summary>
    public const string FacesMember = "IBody2.GetFaceCount";
    /// <summary>The configuration the view was drawn from.</summary>
    public const string ConfigurationMember = "IView.ReferencedConfiguration";

    /// <summary>
    /// Message for the failed read when the view's referenced document is not a part, or is not
    /// also an IModelDoc2.
    /// </summary>
    private const string NotAPart = "the view's model is not an open part";
    private const string Unnamed = "SolidWorks names no body for one of them";

    /// <summary>
    /// <c>IPartDoc.GetBodies2</c>'s <c>VisibleOnly</c>. False enumerates the hidden bodies too.
    /// </summary>
    private const bool EveryBody = false;
    /// <summary>
    /// Solid and sheet bodies are asked for in turn, so a part's list holds its solids first, then
    /// its sheet bodies.
    /// </summary>
    private static readonly int[] Kinds =
      [(int)swBodyType_e.swSolidBody, (int)swBodyType_e.swSheetBody];

    /// <summary>
    /// The bodies the view shows, with their names. False when SolidWorks names no body for one
    /// of them.
    /// </summary>
    public static ComRead<IReadOnlyList<NamedBody>> Shown(IView view)
    {
      // A null or non-array result from view.Bodies gives an empty list, not a failed read.
      return ComRead.Attempt<IReadOnlyList<NamedBody>>(ShownMember, () => Named(view.Bodies));
    }

    /// <summary>
    /// The bodies the part the view is drawn of actually has — all of them reported, visible or
    /// not — under the part's active configuration. False when the view's model is not
    /// an open part, or SolidWorks names no body for one of them.
    /// </summary>
    public static ComRead<PartBodies> OfItsPart(IView view)
    {
      return ComRead.Attempt(PartMember, () =>
      {
        // A drawing of an assembly or a drawing that is not loaded yields null here, which the
        // next line turns into the failed read.
        var part = view.ReferencedDocument as IPartDoc;
        var model = part as IModelDoc2
          ?? throw new InvalidOperationException(NotAPart);
        // The configuration may be null when the part has no configuration manager or active
        // configuration; only a part that cannot be found fails.
        return new PartBodies(
          model.ConfigurationManager?.ActiveConfiguration?.Name,
          [.. Kinds.SelectMany(kind =>
            Named(part!.GetBodies2(kind, EveryBody)))]);
      });
    }

    /// <summary>The configuration a view is drawn from.</summary>
    public static ComRead<string?> Configuration(IView view)
    {
      // Any exception thrown by the member becomes a failed read, as with every other member here.
      return ComRead.Attempt(ConfigurationMember, () => view.ReferencedConfiguration);
    }

    /// <summary>
    /// How many faces a body has. False when the body will not say.
    /// </summary>
    public static ComRead<int> Faces(IBody2 body)
    {
      return ComRead.Attempt(FacesMember, () => body.GetFaceCount());
    }

    /// <summary>Sets the bodies the view shows.</summary>
    public static void Show(IView view, IEnumerable<IBody2> bodies)
    {
      // Replaces the whole shown set; an empty sequence leaves the view showing no bodies.
      view.Bodies = ComEntityArray.Of(bodies);
    }

    /// <summary>
    /// The names of the bodies.
    /// </summary>
    public static IEnumerable<string> Names(IEnumerable<NamedBody> bodies) =>
      bodies.Select(body => body.Name);

    /// <summary>The bodies a member handed back, named. Throws where one is unnamed.</summary>
    private static List<NamedBody> Named(object? bodies) =>
      [.. (bodies as object[] ?? [])
        .OfType<IBody2>()
        .Select(body => new NamedBody(
          Supplied.Text(body.Name) ?? throw new InvalidOperationException(Unnamed), body))];
  }

  /// <summary>A body, by the name SolidWorks knows it by.</summary>
  /// <param name="Name">The name SolidWorks gives the body.</param>
  /// <param name="Body">The live <c>IBody2</c>.</param>
  internal sealed record NamedBody(string Name, IBody2 Body);

  /// <summary>
  /// Every body of the part a view is drawn of, with the part's active configuration.
  /// </summary>
  internal sealed record PartBodies(
    string? Configuration, IReadOnlyList<NamedBody> Bodies);
}
