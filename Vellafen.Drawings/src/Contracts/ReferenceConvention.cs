using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What a dimension reference was resolved against, carried in the response so the host can
/// apply, flag or discard the reference on its own side
/// </summary>
public sealed record ReferenceConvention(
    // How the reference was resolved, as a named action
    [property: JsonPropertyName("action")] string Action,
    // The view the reference belongs to; absent when it is on the sheet itself
    [property: JsonPropertyName("view"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? View = null,
    // The request left the view out, as opposed to naming one
    [property: JsonPropertyName("leftOut"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool LeftOut = false,
    // Set for a view placed off the paper; null for every placement inside the sheet
    [property: JsonPropertyName("onPaper"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ViewOnPaper? OnPaper = null,
    // The set-back the dimension asked for, in metres; null when the caller stated none
    [property: JsonPropertyName("floatsPastRowM"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? FloatsPastRowM = null,
    // The family whose generated part the reference may resolve to; null from every other site
    [property: JsonPropertyName("family"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Family = null)
{
    /// <summary>
    /// A reference resolved within the named view
    /// </summary>
    public static ReferenceConvention InView(string action, string view) => new(action, View: view);

    /// <summary>
    /// Placed under the fixed action name for a view placed off the paper, together with where it
    /// sits.
    /// </summary>
    public static ReferenceConvention OffThePaper(string view, ViewOnPaper onPaper) =>
        new("viewInsideSheet", View: view, OnPaper: onPaper);

    /// <summary>
    /// A dimension floating beside a view, carrying the set-back it asked for
    /// </summary>
    public static ReferenceConvention FloatingInView(string view, double pastRowM) =>
        new("dimensionNearView", View: view, FloatsPastRowM: pastRowM);

    /// <summary>
    /// A sheet annotation (a note, a table) whose references belong to no view
    /// </summary>
    public static ReferenceConvention OnTheSheet(string action) => new(action);

    /// <summary>
    /// The counterpart of <see cref="OnTheSheet"/> for a request that left the view out
    /// </summary>
    public static ReferenceConvention Absent(string action) =>
        new(action, LeftOut: true);

    /// <summary>
    /// A reference that builds a construct on the given view for the named family
    /// </summary>
    public static ReferenceConvention Construct(string family, string view) =>
        new("", View: view, Family: family);
}
