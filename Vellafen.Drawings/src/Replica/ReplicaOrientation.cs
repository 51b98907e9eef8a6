using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Orientation for a replicated view: the reference's own, met by the standard placement, a standard one turned to it by a reported angle, or a named
/// orientation of its own — in that order.
/// </summary>
internal static class ReplicaOrientation
{
    /// <summary>A rotation's place in the matrix that carries a model into a view's coordinates.</summary>
    public const int RotationLength = 9;

    /// <summary>
    /// A full 4 by 4 transform array: the nine rotation cells come first, then translation and
    /// scale.
    /// </summary>
    private const int TransformLength = 16;

    /// <summary>The slot SOLIDWORKS writes a transform's scale to.</summary>
    private const int ScaleSlot = 12;

    /// <summary>An orientation no further off than this agrees with the reference's.</summary>
    private const double SameOrientation = 0.001;

    /// <summary>The prefix a named view carries, so it can be told to be the replica's rather than the drawing's own.</summary>
    private const string NamedViewPrefix = "VELLAFEN replica ";

    /// <summary>Bend lines are not shown.</summary>
    private const bool ShowBendLines = false;

    /// <summary>The rotation a matrix carries the model by, without its scale and translation.</summary>
    public static double[]? Rotation(double[]? modelToView) =>
        modelToView is not null && modelToView.Length >= RotationLength ? modelToView.Take(RotationLength).ToArray() : null;

    /// <summary>The rotation a view's ModelToViewTransform carries.</summary>
    public static double[]? Rotation(IView view) => Rotation(((IMathTransform)view.ModelToViewTransform)?.ArrayData as double[]);

    /// <summary>The total difference between two rotations, cell by cell.</summary>
    public static double Residual(double[] got, double[] target) => Enumerable.Range(0, RotationLength).Sum(i => Math.Abs(got[i] - target[i]));

    /// <summary>Whether a view turns the model as the reference's does.</summary>
    public static bool Matches(IView view, double[] target) => Rotation(view) is { } got && Residual(got, target) < SameOrientation;

    /// <summary>
    /// The in-plane angle carrying a standard orientation onto the reference's, read off the axis that lies most in the drawn plane.
    /// </summary>
    public static double? InPlaneAngle(double[] standard, double[] target)
    {
        // Picks the model axis whose x and y cells in the view are largest, meaning the one lying
        // most in the sheet plane; if several tie, the first wins.
        int axis = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(standard[i * 3]) + Math.Abs(standard[i * 3 + 1])).First();

        double sx = standard[axis * 3];
        double sy = standard[axis * 3 + 1];
        double tx = target[axis * 3];
        double ty = target[axis * 3 + 1];

        // An axis that barely shows in the drawn plane gives no angle to turn by.
        if (Math.Abs(sx) + Math.Abs(sy) < SameOrientation || Math.Abs(tx) + Math.Abs(ty) < SameOrientation)
        {
            return null;
        }

        // This is the signed angle from the standard's projected axis to the target's, from cross
        // and dot products: (1,0) against (0,1) gives +pi/2.
        return Math.Atan2(sx * ty - sy * tx, sx * tx + sy * ty);
    }

    /// <summary>
    /// A standard orientation of the model, turned to the reference's and struck off again if it does not land.
    /// </summary>
    public static IView? Standard(IDrawingDoc drawing, string modelPath, string orientation, double[] target, double x, double y)
    {
        // The final 0 is passed straight through to CreateDrawViewFromModelView3; a null view
        // means no view was created, so there is nothing to strike off.
        IView? view = drawing.CreateDrawViewFromModelView3(modelPath, orientation, x, y, 0);

        if (view is null)
        {
            return null;
        }

        // Delete always returns null, so a view that fails to turn leaves this method returning
        // null.
        return Turned(view, target) ? view : Delete(drawing, view);
    }

    /// <summary>
    /// A flat pattern of the part, turned to the reference's like any other view and struck off if it does not land; each side is tried in turn.
    /// </summary>
    public static IView? FlatPattern(ISldWorks sw, IModelDoc2 drawingDoc, IDrawingDoc drawing, IModelDoc2 model, string modelPath,
        string? referencedConfiguration, bool showBendNotes, double[] target, double x, double y, List<string> warnings)
    {
        FlatPatternSource? flattened = Flattened(model, referencedConfiguration, warnings);

        if (flattened is null)
        {
            return null;
        }

        foreach (bool side in FlatPatternSides)
        {
            // The flattened source is only ever non-null here with Flat set, since Flattened
            // returns null whenever Flat is missing.
            FlatPatternAttempt attempt = FlatPatternViewCreator.Create(sw, drawingDoc, drawing, modelPath, flattened, flattened.Flat!,
                false, showBendNotes, side, x, y, warnings);

            // The one step that authors the part, so what it did is said even where no view stands.
            if (attempt.ShowedTheFoldedPart && attempt.Refusal is { } strike && !warnings.Contains(strike))
            {
                // A refusal is added once only, even though both sides may report the same one.
                warnings.Add(strike);
            }

            if (attempt.View is not { } view)
            {
                continue;
            }

            if (Turned(view, target))
            {
                return view;
            }

            // A view that does not turn as the reference's does is struck off, and the other side tries.
            Delete(drawing, view);
        }

        return null;
    }

    /// <summary>
    /// What the flatten is told, always naming a configuration: the reference's, refused where it names none, where the part holds no flat one of it,
    /// or where flattening would add a configuration to the part.
    /// </summary>
    private static FlatPatternSource? Flattened(IModelDoc2 model, string? referencedConfiguration, List<string> warnings)
    {
        // Supplied.Text may turn an unusable name into null, and the flatten is then refused
        // rather than left to the part's active configuration.
        string? configuration = Supplied.Text(referencedConfiguration);

        if (configuration is null)
        {
            warnings.Add("the reference names no configuration for its flat pattern, so none is derived from whichever the part has active");

            return null;
        }

        FlatPatternSource source = FlatPatternSource.Of(model, configuration);

        string? flat = source.Flat;

        if (flat is null)
        {
            warnings.Add("the part holds no flat configuration of '" + configuration + "', and flattening it would add one to the part");

            return null;
        }

        if (source.KeepsItsOwnFlat)
        {
            warnings.Add(
                $"the part's own flat configuration '{flat}' is not named as SolidWorks names the flat it derives, so " +
                $"flattening '{source.Configuration ?? configuration}' would add a configuration to the part");

            return null;
        }

        return source;
    }

    /// <summary>
    /// Whether the view as placed turns the model as the reference's does: as placed, turned by the in-plane angle, or turned by its reverse.
    /// A view whose rotation cannot be read is taken as it is.
    /// </summary>
    private static bool Turned(IView view, double[] target)
    {
        double[]? got = Rotation(view);

        if (got is null)
        {
            // A rotation that cannot be read cannot be compared, so the view is kept rather than
            // thrown away.
            return true;
        }

        if (Residual(got, target) < SameOrientation)
        {
            return true;
        }

        if (InPlaneAngle(got, target) is not { } angle)
        {
            return false;
        }

        // Which sign of the angle agrees depends on how SOLIDWORKS applies view.Angle, so both are
        // tried and each is checked against the target.
        view.Angle = angle;

        if (Matches(view, target))
        {
            return true;
        }

        view.Angle = -angle;

        return Matches(view, target);
    }

    /// <summary>
    /// The reference's orientation reproduced by a named view written into the model: CreateDrawViewFromModelView3 takes an orientation by name only.
    /// The named view is removed again afterwards.
    /// </summary>
    public static IView? Custom(ISldWorks sw, IModelDoc2 model, IModelDoc2 drawingDoc, string modelPath, double[] target, double x, double y, List<string> warnings)
    {
        // A random suffix keeps this name clear of the model's own named views and of other
        // replicas.
        string name = NamedViewPrefix + Guid.NewGuid().ToString("N")[..8];

        (bool named, bool released) = NamedInFrontOfTheModel(sw, model, target, name, warnings);

        if (!named)
        {
            return null;
        }

        try
        {
            // The model was not released from the front, so no view is built from it, yet the
            // finally block still deletes the named view.
            if (!released)
            {
                return null;
            }

            IView? view = ((IDrawingDoc)drawingDoc).CreateDrawViewFromModelView3(modelPath, name, x, y, 0);

            // A view built from the named orientation is not turned; it must already match, or it
            // is struck off.
            return view is not null && Matches(view, target) ? view : view is not null ? Delete((IDrawingDoc)drawingDoc, view) : null;
        }
        finally
        {
            model.DeleteNamedView(name);
        }
    }

    /// <summary>
    /// The named orientation, written with the model brought to the front; whether the model could be released again is reported alongside.
    /// </summary>
    private static (bool Named, bool Released) NamedInFrontOfTheModel(ISldWorks sw, IModelDoc2 model, double[] target, string name, List<string> warnings)
    {
        FrontDocument brought = FrontDocument.Bring(sw, model);

        bool named;

        try
        {
            named = brought.Fault is null && NamedFromTheCamera(sw, model, target, name);
        }
        catch
        {
            // Bring is released here only when naming throws; on the normal path Release further
            // down returns the model and reports its result.
            brought.Dispose();

            throw;
        }

        if (brought.Fault is { } fault)
        {
            warnings.Add(fault);
        }

        string? release = brought.Release();

        if (release is not null)
        {
            warnings.Add(release);
        }

        return (named, release is null);
    }

    private static bool NamedFromTheCamera(ISldWorks sw, IModelDoc2 model, double[] target, string name)
    {
        if (model.ActiveView is not IModelView camera)
        {
            return false;
        }

        // Only the rotation is carried over; translation stays zero and the scale slot is set to 1
        // so the camera keeps its size.
        double[] bare = new double[TransformLength];

        Array.Copy(target, bare, RotationLength);

        bare[ScaleSlot] = 1.0;

        MathTransform framing = camera.Orientation3;

        camera.Orientation3 = (MathTransform)((IMathUtility)sw.GetMathUtility()).CreateTransform(bare);

        try
        {
            model.NameView(name);

            return true;
        }
        finally
        {
            // The user's camera framing is restored whether naming succeeds or throws.
            camera.Orientation3 = framing;
        }
    }

    /// <summary>Struck off and cleared, for an orientation that did not land.</summary>
    internal static IView? Delete(IDrawingDoc drawing, IView view)
    {
        IModelDoc2 doc = (IModelDoc2)drawing;

        doc.ClearSelection2(true);

        // The view is found again by its name; if the select fails, nothing is deleted and the
        // selection is still cleared.
        if (doc.Extension.SelectByID2(view.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
        {
            doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
        }

        doc.ClearSelection2(true);

        return null;
    }

    // Both sides of the flat pattern are tried in turn, and the one that turns as the reference's does is kept.
    private static readonly bool[] FlatPatternSides = [false, true];
}
