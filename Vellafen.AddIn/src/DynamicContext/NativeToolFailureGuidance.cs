using System;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.AddIn.Core.DynamicContext;

// Renders the recovery part of a native tool failure's uniform envelope:
// what the tool does after ANY failure, then what the actual error means.
public static class NativeToolFailureGuidance
{
    // The envelope field the recovery text rides in.
    public const string ResultField = "howToRecover";

    // The recovery render for a tool + error type, resolved through the live registry.
    public static string? For(string? toolName, string? errorType = null)
    {
        // A blank name or a tool missing from the registry both end in Render(null) and therefore
        // null.
        return string.IsNullOrWhiteSpace(toolName)
            ? null
            : Render(AgentToolRegistry.Find(toolName)?.Contract, errorType);
    }

    // The contract's after-failure text, then THIS error's guidance first. When the contract declares
    // nothing for this error, the shared failure vocabulary (`FeatureErrorGuidance`) answers for it; only
    // when that is silent too does the full list of declared errors follow. `null` when there is
    // nothing to say.
    public static string? Render(NativeToolContract? contract, string? errorType = null)
    {
        if (contract is null)
            return null;

        var builder = new StringBuilder();
        if (!string.IsNullOrEmpty(contract.AfterFailure))
            builder.Append(contract.AfterFailure).Append('\n');

        // The comparison is ordinal and case-sensitive; a null errorType matches only a spec whose
        // Code is null.
        var matched = contract.ErrorTypes.Where(error => string.Equals(error.Code, errorType, StringComparison.Ordinal)).ToList();
        if (matched.Count > 0)
        {
            builder.Append("THIS ERROR:").Append('\n');
            foreach (ErrorTypeSpec error in matched)
                builder.Append($"  • {error.Code} → {error.AgentGuidance}").Append('\n');
        }
        else
        {
            // Shared vocabulary is consulted only when the contract declares nothing for this
            // code, so contract guidance always takes precedence.
            string? vocabulary = FeatureErrorGuidance.For(errorType);
            if (vocabulary is { Length: > 0 })
            {
                builder.Append("THIS ERROR:").Append('\n');
                builder.Append($"  • {errorType} → {vocabulary}").Append('\n');
            }
            else if (contract.ErrorTypes.Count > 0)
            {
                builder.Append("ERRORS:").Append('\n');
                foreach (ErrorTypeSpec error in contract.ErrorTypes)
                    builder.Append($"  • {error.Code} → {error.AgentGuidance}").Append('\n');
            }
        }

        string text = builder.ToString().TrimEnd();

        // With no after-failure text and nothing from the error lookups, the result is null rather
        // than an empty string.
        return text.Length == 0 ? null : text;
    }
}
