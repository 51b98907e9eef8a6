using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Instance and file name of a component, each learned separately and each checked on its own.
/// </summary>
/// <remarks>
/// <para><c>Name2</c> names the instance inside the assembly. <c>GetPathName</c> is the file the instance loads, and may be empty.</para>
/// <para>Holding both lets a caller match a component either by its instance name or by the file it loads.</para>
/// </remarks>
internal readonly record struct ComponentNames(string Instance, string File)
{
    /// <summary>
    /// Nested instance names join their levels with this character, so the last segment is the
    /// instance's own name.
    /// </summary>
    private const char InstancePathSeparator = '/';

    public static ComponentNames Of(IComponent2 component)
        => new(ComRead.Attempt("IComponent2.Name2", () => component.Name2).ValueOr(""),
            ComRead.Attempt("IComponent2.GetPathName", () => component.GetPathName()).Value);

    /// <summary>The instance's own name, without the <c>/</c> levels assembly nesting joins it with.</summary>
    public string Leaf => LeafOf(Instance);

    /// <summary>The component file's base name, or null when there is no file path.</summary>
    public string FileName => File is { Length: > 0 } path ? ComponentFiles.NameOf(path) : null;

    /// <summary>Name and file together, for the listing an agent reads from the refusal.</summary>
    public string Describe() => FileName is { } file ? $"{Instance} ({file})" : Instance;

    /// <summary>Whether <paramref name="wanted"/> is this instance's own name, nesting and all.</summary>
    public bool IsTheInstance(string wanted) => Same(Instance, wanted);

    /// <summary>Whether <paramref name="holder"/> is an instance or a prefix of one — the assembly a name reaches the body inside.</summary>
    public static bool Holds(string holder, string instance)
        => Same(holder, instance) || instance.Trim().StartsWith(holder.Trim() + InstancePathSeparator, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="wanted"/> names the instance's leaf.</summary>
    public bool IsTheInstanceLeaf(string wanted) => Same(Leaf, LeafOf(wanted));

    /// <summary>Whether <paramref name="wanted"/> names the file this instance loads.</summary>
    public bool IsAnInstanceOf(string wanted) => File is { Length: > 0 } file
        && (Same(file, wanted) || Same(ComponentFiles.NameOf(file), wanted) || ComponentFiles.StemOf(file) is { } stem && Same(stem, wanted));

    /// <summary>Whether either answer names it.</summary>
    public bool Answers(string wanted) => wanted != null && (IsTheInstanceLeaf(wanted) || IsAnInstanceOf(wanted));

    /// <summary>
    /// Whether a component called <paramref name="componentName"/> is what <paramref name="wanted"/> means.
    /// </summary>
    /// <param name="componentName">An instance's own name.</param>
    /// <param name="wanted">The name a caller was given.</param>
    /// <remarks>
    /// Matches the whole name, the leaf, or the same part once the instance suffix is dropped from both leaves.
    /// </remarks>
    public static bool NameAnswers(string componentName, string wanted)
    {
        // An empty name or an empty request never matches, rather than matching everything.
        if (componentName is not { Length: > 0 } name || wanted is not { Length: > 0 } asked)
            return false;
        var leaf = LeafOf(name);
        // The last test drops the instance suffix from both leaves, so two instances of the same
        // part still answer each other.
        return Same(name, asked) || Same(leaf, LeafOf(asked))
            || ComponentFiles.AreTheSamePart(ComponentLabels.WithoutInstance(leaf), ComponentLabels.WithoutInstance(LeafOf(asked)));
    }

    /// <summary>The leaf of a nested instance path.</summary>
    private static string LeafOf(string name) => After(name, name.LastIndexOf(InstancePathSeparator));

    /// <summary>
    /// With no separator the whole text is the leaf; a trailing separator leaves an empty leaf.
    /// </summary>
    private static string After(string text, int separator) => separator < 0 ? text : text[(separator + 1)..];

    /// <summary>
    /// Both sides are trimmed and compared ignoring case; a null on either side throws here, so
    /// callers check for null first.
    /// </summary>
    private static bool Same(string left, string right) => left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);
}
