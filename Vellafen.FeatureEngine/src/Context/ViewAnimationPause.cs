using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Holds the view animation off across an operation.
///
/// When a saved view is applied, SolidWorks animates the view change; a screenshot taken
/// while that animation is still running reads a transient camera state rather than the
/// finished one. Holding the animation speed at zero makes the view change land at once.
/// </summary>
public static class ViewAnimationPause
{
    /// <summary>
    /// Zero is the speed at which the view change takes effect without any animation.
    /// </summary>
    private const double NoAnimation = 0.0;

    /// <summary>
    /// Opens the scope. Open it where the operation sends its own views, so nothing after it
    /// is affected.
    /// </summary>
    public static SystemOptionScope WhereSolidWorksTakesIt(ISldWorks app) =>
        SystemOptionScope.TryHold(app, out _, AnimationOff);

    /// <summary>
    /// The animation off, held for as long as the scope is open.
    /// </summary>
    private static readonly SystemOptionWrite AnimationOff = SystemOptions
        .Number(swUserPreferenceDoubleValue_e.swViewAnimationSpeed)
        .To(NoAnimation);
}
