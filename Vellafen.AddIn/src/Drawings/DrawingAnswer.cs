using System.Linq;
using System.Reflection;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a native path produced: the reply said, and the assembly note the drawing was saved with — which
/// is <c>null</c> when there is no note or the draw failed before reaching one.
/// </summary>
internal sealed record DrawingAnswer(LocalizedText Said, AssemblyNote? Assembly)
{
    /// <summary>The answer's text — what the model was told, for the log and for tests.</summary>
    public string Transcript => Worded.Transcript;

    /// <summary>
    /// What this answer says, entire: <see cref="Said"/>, led by the assembly note when there is one.
    /// </summary>
    public LocalizedText Worded =>
        Assembly is { } note
            ? AssemblyNoteSaid.Of(note).Leading("drawings.answerWithAssemblyNote", "assembly", Said)
            : Said;
}

/// <summary>
/// The local reply from the non-native drafting path: deterministic text, no SolidWorks side
/// effect. This is the fallback when no native drawing path handles a turn. Only two replies are
/// fixed — the greeting and the open-a-document prompt; the rest names the open document.
/// </summary>
public static class DrawingAnswerFallback
{
    /// <summary>The fixed reply to the greeting, kept verbatim.</summary>
    public const string Greeting = "Hi! I'm VELLAFEN's drawing assistant. Open a part or assembly and ask me to generate a drawing, attach reference drawings (.SLDDRW or PDF) to learn your company standard, or ask me to adjust a drawing I've generated.";

    /// <summary>The fixed reply when no part, assembly or drawing is open at all.</summary>
    public const string NoDocument = "I could not reach a model to answer from — no part, assembly or drawing is open in SolidWorks. Open the document and ask again.";

    /// <summary>
    /// The reply when a document is open but could not be read well enough to answer; the
    /// <see cref="NoDocument"/> reply when no document is open.
    /// </summary>
    public static string ForState(string? activeDocType, string? activeDocName)
    {
        // With no type, no document is taken as open, even when a name is given.
        if (string.IsNullOrWhiteSpace(activeDocType))
        {
            return NoDocument;
        }

        // Without a name, the reply falls back to the document's type.
        var document = string.IsNullOrWhiteSpace(activeDocName) ? "the open " + activeDocType : activeDocName;
        return "I could not read enough of " + document + " to answer that reliably, and I will not guess. Ask again and I will re-read the document, or tell me which feature or dimension you mean.";
    }
}
