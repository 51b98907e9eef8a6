namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

// Records, through SolidWorks' read-only calls, whether building a drawing added
// or removed a configuration of its model, or newly marked the model modified.
//
// The judgement compares the configuration names read before and after, name by
// name, together with the model's save flag.
internal sealed class ModelWatch
{
    /// <summary>
    /// Arm overwrites this path, so only its value after arming ends up in a warning.
    /// </summary>
    private string? _modelPath = "";
    private IModelDoc2? _model;
    private State? _before;
    private string? _unreadBefore;

    public void Arm(IModelDoc2 model, string? modelPath)
    {
        _model = model;
        _modelPath = modelPath;

        var (state, unreadBefore) = Read(model);

        _before = state;
        _unreadBefore = unreadBefore;
    }

    public DrawingResult Into(DrawingResult result)
    {
        // An unarmed watch leaves the result untouched.
        if (_model == null)
        {
            return result;
        }

        var (after, unreadAfter) = Read(_model);

        // Either reading failed: say so rather than report an unchanged configuration
        // list, which nothing was seen to check.
        if (_before is not { } before || after is not { } settled)
        {
            // The reason shown is the first failure, before-read first; the build result is still
            // returned.
            result.Warnings.Add(
                $"{Path.GetFileName(_modelPath)}: whether building the drawing changed its configurations " +
                $"or marked it modified could not be checked ({_unreadBefore ?? unreadAfter})");

            return result;
        }

        result.ModelChange = Compare(_modelPath, before, settled);

        return result;
    }

    // What building the drawing did to the model's own document: configurations added
    // and removed by name, and whether it became newly modified. Null when none of it
    // happened.
    private static ModelChange? Compare(string? modelPath, State before, State after)
    {
        // Names compare ordinally and case-sensitively, so a configuration renamed only in case
        // counts as one added and one removed.
        var added = after.Configurations.Except(before.Configurations, StringComparer.Ordinal).ToList();
        var removed = before.Configurations.Except(after.Configurations, StringComparer.Ordinal).ToList();
        // A model that was already modified before the build is not reported again.
        var nowModified = after.Modified && !before.Modified;

        if (added.Count == 0 && removed.Count == 0 && !nowModified)
        {
            return null;
        }

        return new ModelChange(modelPath, added, removed, nowModified);
    }

    private static (State? state, string? failure) Read(IModelDoc2 model)
    {
        // Both values are read before either is checked, and a names read that fails is reported
        // first.
        var names = ComRead.Attempt("IModelDoc2.GetConfigurationNames",
            () => model.GetConfigurationNames() as string[]);
        var modified = ComRead.Attempt("IModelDoc2.GetSaveFlag",
            () => WorkNotOnDisk.In(model));

        if (names.Value is not { } list)
        {
            return (null, names.Describe());
        }

        if (!modified.HasValue)
        {
            return (null, modified.Describe());
        }

        return (new State(list, modified.Value), null);
    }

    // The configuration names and the modified flag, read together.
    private sealed record State(IReadOnlyList<string> Configurations, bool Modified);
}

// What building a drawing did to the model it referenced: configurations added and
// removed, by name, and whether the model became newly modified during the build.
public sealed record ModelChange(string? ModelPath, IReadOnlyList<string> AddedConfigurations,
                                 IReadOnlyList<string> RemovedConfigurations, bool NowModified)
{
    /// <summary>
    /// Just the file name, or null when there is no path.
    /// </summary>
    public string? File => Path.GetFileName(ModelPath);
}
