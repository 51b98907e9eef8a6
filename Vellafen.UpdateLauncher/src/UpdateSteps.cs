namespace Vellafen.UpdateLauncher;

/// <summary>
/// The update as the user experiences it: preparing, closing SolidWorks,
/// removing the installed build when it is replaced, installing, and
/// reopening SolidWorks.
/// </summary>
internal sealed class UpdateSteps
{
    private readonly bool _replacesTheInstalledBuild;

    public UpdateSteps(bool replacesTheInstalledBuild) =>
        _replacesTheInstalledBuild = replacesTheInstalledBuild;

    /// <summary>
    /// The removal step is counted only when the installed build is replaced. With replacement,
    /// Installing is "Step 4 of 5"; without it, "Step 3 of 4".
    /// </summary>
    private int Total => _replacesTheInstalledBuild ? 5 : 4;

    internal string Preparing => Of(1);
    internal string ClosingSolidWorks => Of(2);
    /// <summary>
    /// Use this only when replacing. Otherwise it reads "Step 3 of 4", the same as Installing.
    /// </summary>
    internal string RemovingInstalledBuild => Of(3);
    internal string Installing => Of(_replacesTheInstalledBuild ? 4 : 3);
    internal string RestartingSolidWorks => Of(_replacesTheInstalledBuild ? 5 : 4);

    private string Of(int step) => $"Step {step} of {Total}";
}
