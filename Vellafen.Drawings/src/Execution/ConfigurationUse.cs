using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What each unique filepath resolved to. Kept because those are the
/// configurations that one part's geometry appears in, and naming them lets
/// the author decide that two of them should not have been merged.
/// </summary>
public sealed record ConfigurationUse(
    string Path,
    string OpensIn,
    IReadOnlyList<string> Used)
{
    /// <summary>
    /// What the part is drawn in. When the filepath was merged across several
    /// configurations, each of them is named and redrawn. A single configuration
    /// is named only when it is not the one the part OPENS in: the recorded
    /// model state names that configuration already, and drawing it a second
    /// time would draw it twice.
    ///
    /// A part that carries no configurations at all has nothing to name and
    /// nothing to redraw, so it gets one view and no configuration directive.
    /// </summary>
    public IReadOnlyList<DrawnConfiguration> ToDraw
    {
        get
        {
            // Every merged configuration is redrawn, even the one the part opens in. ["A","B"]
            // yields two entries, both with InTheFileName true.
            if (Used.Count > 1)
                return Used.Select(name => new DrawnConfiguration(name, InTheFileName: true)).ToList();

            // One name that matches OpensIn under ConfigurationNames.Same gives an empty list, the
            // same as no names at all. So ["A"] opening in "A" draws nothing extra, while ["B"]
            // opening in "A" yields B with InTheFileName false.
            return Used is [var only] && !ConfigurationNames.Same(only, OpensIn)
                ? [new DrawnConfiguration(only, InTheFileName: false)]
                : [];
        }
    }
}
