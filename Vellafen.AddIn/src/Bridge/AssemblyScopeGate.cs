using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Drawings;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Whether an assembly batch asks which parts to draw before it starts: a fresh request on an
/// assembly whose decision would draw every part, in words that never chose the parts.
/// </summary>
internal static class AssemblyScopeGate
{
    /// <summary>The question the gate asks.</summary>
    public static readonly LocalizedText Asked = new(
        "drawings.assemblyScopeAsked",
        "Which drawings do you want for this assembly: every part, only the manufactured parts, the assembly alone, " +
        "or the parts you name?");

    private static readonly Regex ChoosesEveryPart = new(
        @"\b(all|every|each|whole|entire|complete)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="answersAQuestion">True when the turn answers a question the chat asked, which is never asked again.</param>
    public static bool Asks(DrawingIntentDecision decision, bool isAssembly, string? requestText, bool answersAQuestion)
    {
        if (!isAssembly || answersAQuestion) return false;

        var scope = decision.AssemblyScope;
        var drawsEveryPart = scope is null
            || (scope.IncludeParts && !scope.HasPartFilter && !scope.ReferencedOnly && !scope.ManufacturedPartsOnly);
        return drawsEveryPart && !ChoosesEveryPart.IsMatch(requestText ?? string.Empty);
    }
}
