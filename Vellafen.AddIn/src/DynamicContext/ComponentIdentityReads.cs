/*
 * Lazily yields a component's pid, its fixed flag and its constraint description as key/value
 * pairs. The COM reads run only when the sequence is enumerated.
 */
using System.Collections.Generic;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class ComponentIdentityReads
{
	internal static IEnumerable<KeyValuePair<string, object>> PersistentIdAndConstraintState(
		IModelDoc2 doc, IComponent2 comp)
	{
		string pid;
		try
		{
			pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, comp) ?? "";
		}
		catch
		{
			pid = "";
		}
		yield return new KeyValuePair<string, object>("pid", pid);

		// Read once here so DescribeConstrainedStatus does not need a second IsFixed() read.
		bool? isFixed = null;
		try
		{
			isFixed = comp.IsFixed();
		}
		catch (global::System.Exception ex)
		{
			Logger.Debug($"[Probe] IsFixed failed: {ex.Message}");
		}
		// The isFixed key is left out when the read failed, while constrainedStatus below still
		// treats the component as not fixed.
		if (isFixed is { } fixedNow)
		{
			yield return new KeyValuePair<string, object>("isFixed", fixedNow);
		}

		var constrained = ProbeDocumentReads.DescribeConstrainedStatus(comp, isFixed ?? false, out _, out _);
		yield return new KeyValuePair<string, object>("constrainedStatus", constrained);
	}
}
