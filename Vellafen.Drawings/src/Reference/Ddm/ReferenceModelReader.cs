using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>Reads a model's own custom properties for the reference model reading.</summary>
public static class ReferenceModelReader
{
	const string PropertiesSource = "ICustomPropertyManager.GetNames/Get6";
	const string FileScopeName = "file";

	/// <summary>
	/// Reads the file's properties and those of every configuration a drawn view names.
	/// A scope that cannot be read is recorded as a diagnostic and read as unread, never
	/// as a model holding no property.
	/// </summary>
	public static ReferenceModelReading Read(IModelDoc2 model, string modelFile, ModelMeasure? measure, IEnumerable<string> configurations, List<string> diagnostics)
	{
		ArgumentNullException.ThrowIfNull(model);
		ArgumentNullException.ThrowIfNull(configurations);
		ArgumentNullException.ThrowIfNull(diagnostics);

		var reading = new ReferenceModelReading
		{
			File = modelFile,
			Measure = measure,
			FileProperties = Scope(model, "", diagnostics),
		};
		// The measure's configuration is read as well, even when no drawn view names it; null,
		// blank and repeated names are read only once.
		foreach (var scope in Distinct(configurations.Append(measure?.Configuration)))
		{
			var properties = Scope(model, scope, diagnostics);
			// A configuration scope that could not be read is left out of the map, and its
			// diagnostic was already logged by Scope.
			if (properties is not null)
				reading.ConfigurationProperties[scope] = properties;
		}
		return reading;
	}

	/// <summary>
	/// The configurations a produced reading's drawn views reference, each naming the
	/// model scope its reference copy is read through.
	/// </summary>
	public static IEnumerable<string> ConfigurationsDrawn(DrawingDocumentModel reference, string modelFile)
	{
		ArgumentNullException.ThrowIfNull(reference);
		return reference.Views
			.Where(view => string.Equals(view.RefModelFile, modelFile, StringComparison.OrdinalIgnoreCase))
			.Select(view => view.ReferencedConfiguration);
	}

	/// <summary>
	/// Duplicates are judged by the configuration name comparer, not by plain string equality.
	/// </summary>
	static IEnumerable<string> Distinct(IEnumerable<string?> configurations) => configurations
		.OfType<string>()
		.Where(name => !string.IsNullOrWhiteSpace(name))
		.Distinct(ConfigurationNames.Comparer);

	static SortedDictionary<string, DdmCustomProperty>? Scope(IModelDoc2 model, string scope, List<string> diagnostics)
	{
		var read = ComRead.Attempt(PropertiesSource, () => CustomPropertyScope.Read(model, scope));
		// The file scope has an empty name, so its diagnostics show "file" in its place.
		string said = scope.Length == 0 ? FileScopeName : scope;
		if (read.Value is not { } scopeRead)
		{
			diagnostics.Add($"model properties [{said}]: {read.Describe()}");
			return null;
		}
		// A scope that read but had some properties it could not read still returns, with one
		// diagnostic per unread property.
		diagnostics.AddRange(scopeRead.Unread.Select(property => $"model property [{said}] {property}"));
		return scopeRead.Properties;
	}
}
