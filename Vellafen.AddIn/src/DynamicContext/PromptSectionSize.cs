namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One prompt section's name and size, in characters. Sizes only — never content.
/// </summary>
/// <param name="Name">What the section is — "persona", "kb:intro", "document", …</param>
/// <param name="Chars">How many characters it occupies in the assembled prompt.</param>
public readonly record struct PromptSectionSize(string Name, int Chars);

/// <summary>
/// The assembled system prompt, split by what it is valid for.
///
/// <para>The two halves are kept apart so that the part which does not depend on the open
/// document can be reused across turns, while the document-scoped part changes with the
/// document. <see cref="Whole"/> joins them in transmission order.</para>
/// </summary>
/// <param name="Cached">Cacheable across a turn and across the documents in a session.</param>
/// <param name="DocScoped">Valid only while the open document is unchanged.</param>
/// <param name="Sections">The size of each section, in transmission order.</param>
public readonly record struct SystemPromptParts(
    string Cached,
    string DocScoped,
    IReadOnlyList<PromptSectionSize> Sections)
{
    /// <summary>The full prompt the agent receives — <see cref="Cached"/> then <see cref="DocScoped"/>.</summary>
    public string Whole => Cached + DocScoped;
}
