using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The words an absent standard default is reported in: the label the coverage report puts on the end
/// of a line, the prose the model is told, and the one step a notice offers to resolve it.
/// </summary>
internal static class DefaultsReasons
{
    /// <summary>
    /// Every reason not named below, including any added later, falls through to this label, the
    /// same way Said and Remedy fall through to their last arm.
    /// </summary>
    public const string NoReference   = "noReference";
    /// <summary>
    /// Said and Remedy must keep the same arms as Of, so a line's label, the model's prose and the
    /// notice's step all describe one cause.
    /// </summary>
    public const string NonePicked    = "nonePicked";      // the standard holds several references of the model's type
    public const string Unread        = "unread";          // the model's type, or the standard's references for it, could not be read

    /// <summary>The label the coverage report puts on the end of a line.</summary>
    public static string Of(DefaultsBecause because) => because switch
    {
        DefaultsBecause.NonePicked => NonePicked,
        DefaultsBecause.Unread     => Unread,
        _                          => NoReference,
    };

    /// <summary>What the model is told the default means, in prose.</summary>
    public static string Said(DefaultsBecause because) => because switch
    {
        DefaultsBecause.NonePicked => "your drawing standard has several references of their model type",
        DefaultsBecause.Unread     => "their model type, or the references your drawing standard holds for it, could not be read",
        _                          => "your drawing standard has no reference of their model type",
    };

    /// <summary>The resolution a notice offers: the one step that makes the default come true.</summary>
    public static string Remedy(DefaultsBecause because) => because switch
    {
        DefaultsBecause.NonePicked => "Draw one of them on its own to pick the reference to follow.",
        DefaultsBecause.Unread     => "Draw them again once your drawing standard can be read.",
        _                          => "Add one in Settings → Drawing standards.",
    };
}
