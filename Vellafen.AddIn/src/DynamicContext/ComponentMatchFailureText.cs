using System.Text.Json;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Caller-facing prose for a ComponentMatch that found nothing.
/// </summary>
internal static class ComponentMatchFailureText
{
	/// The write-side verb used in the wrong-document-type error.
	internal const string NamingAComponent = "Naming a component";

	/// <summary>
	/// Serialises one caller-facing error for a ComponentMatch that found nothing. Each failure
	/// states WHAT the caller asked for and WHAT to send instead.
	/// </summary>
	internal static string ToJson(
		ComponentMatch match, string requestedName, string requestedPid, int? docType)
	{
		// Each case returns a single JSON object whose "error" string is always present; extra
		// fields differ by failure.
		switch (match.Failure)
		{
			case ComponentMatchFailure.NoAssembly:
				return JsonSerializer.Serialize(
					new { error = ProbeErrors.RequiresDocumentType(NamingAComponent, docType, swDocumentTypes_e.swDocASSEMBLY) });

			case ComponentMatchFailure.NoComponents:
				return JsonSerializer.Serialize(new
				{
					error = "This assembly has no resolved components, so nothing can be named. A " +
							"lightweight or still-loading assembly is the usual cause — resolve it and retry.",
				});

			// The listed instances are the candidates sharing the requested name, so the caller
			// can pick one exactly.
			case ComponentMatchFailure.Ambiguous:
				return JsonSerializer.Serialize(new
				{
					error = $"'{requestedName}' matches more than one instance in this assembly.",
					ambiguousInstances = match.AmbiguousInstances,
					hint = "Send one of the instance names above verbatim — they differ by the -N suffix.",
				});

			// Any other failure is treated as a plain miss, with the available instances to choose
			// from.
			default:
				return JsonSerializer.Serialize(new
				{
					error = Describe(requestedName, requestedPid),
					availableInstances = match.AvailableInstances,
					hint = match.AvailableInstances.Count > 0
						? "Send one of availableInstances verbatim as componentName."
						: "Call list_components to see what this assembly holds.",
				});
		}
	}

	/// <summary>Names the request that actually missed — a stale pid and a wrong name are not the same mistake.</summary>
	private static string Describe(string requestedName, string requestedPid)
	{
		// A name, when given, is what gets reported; the pid only shapes the message when no name
		// was supplied.
		if (string.IsNullOrWhiteSpace(requestedName))
		{
			return string.IsNullOrWhiteSpace(requestedPid)
				? "No componentName or componentPid was supplied, so no component could be resolved."
				: "That componentPid does not resolve to a component in this assembly — a rebuild or " +
				  "a reopen invalidates a pid, so re-read it from list_components.";
		}
		return $"No component instance called '{requestedName}' in this assembly.";
	}
}
