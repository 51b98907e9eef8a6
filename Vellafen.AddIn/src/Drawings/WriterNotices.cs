namespace Vellafen.AddIn.Core.Drawings;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A writer's notices as sentences for a tool's result: one sentence per notice, a full stop
/// closing it.
/// </summary>
internal static class WriterNotices
{
    /// <summary>
    /// The notices as sentences, each led by a space and closed by its own full stop, for the
    /// single line a tool's result is — empty when there are no notices.
    /// </summary>
    public static string AsSentences(IEnumerable<string> notices) =>
        string.Concat(notices.Select(notice => " " + notice + "."));
}
