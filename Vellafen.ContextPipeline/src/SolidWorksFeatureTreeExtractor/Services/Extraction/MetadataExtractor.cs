/*
 * Reads document-level metadata from an open SolidWorks part or assembly into a MetadataModel. It
 * covers names and path, the bounding box and derived dimensions, mass properties, component count
 * and units. It also covers configurations with per-configuration suppression and equation values,
 * equations and global variables, per-configuration materials, colors and optional view-pair
 * screenshots. Extract runs the steps in a fixed order on one shared model object, and most steps
 * swallow COM failures so a missing piece leaves only its own field unset. Steps that walk
 * configurations activate each one in turn, and the active name recorded by ExtractConfigurations
 * is what lets Extract restore the document afterwards. ExtractDocMetaOnly runs a cheaper subset,
 * and three public methods expose screenshot capture alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class MetadataExtractor
{
	/// <summary>
	/// Only handed to the two helper services in the constructor; logging in this class itself goes
	/// through StaticLogger.
	/// </summary>
	private readonly ILogger? _logger;

	/// <summary>
	/// Supplies part and assembly colors for ExtractColors, which always asks for the normalized
	/// format.
	/// </summary>
	private readonly ColorExtractor _colorExtractor;

	/// <summary>
	/// Produces the view-pair image files used by Extract and by the three public capture methods.
	/// </summary>
	private readonly ScreenshotService _screenshotService;

	/// <summary>
	/// The logger may be null; it is passed unchanged to both helpers, which are created once here
	/// and reused for every document this instance processes.
	/// </summary>
	public MetadataExtractor(ILogger? logger = null)
	{
		_logger = logger;
		_colorExtractor = new ColorExtractor(logger);
		_screenshotService = new ScreenshotService(logger);
	}

	/// <summary>
	/// Builds the full metadata record, and the step order matters. Dimensions and aspect ratio
	/// need the bounding box filled first. Mass properties are read while the document is still in
	/// its incoming configuration. ExtractConfigurations must run before the materials step because
	/// it records ActiveConfiguration, the name later used to restore the document. Screenshots are
	/// taken only when outputDirectory is non-empty.
	/// </summary>
	public MetadataModel Extract(IModelDoc2 modelDoc, string? outputDirectory = null)
	{
		// The numeric type code decides which later steps act. Component counting and the assembly
		// box path act only on type 2, mass properties skip type 3, and colors handle types 1 and
		// 2.
		int docType = ComInteropHelpers.GetSwDocumentType(modelDoc);
		// DocumentName and Title both come from GetTitle; a null title or path becomes an empty
		// string.
		MetadataModel metadata = new MetadataModel
		{
			DocumentName = modelDoc.GetTitle() ?? "",
			Title = modelDoc.GetTitle() ?? "",
			FilePath = modelDoc.GetPathName() ?? "",
			DocumentType = SolidWorksConnection.GetDocumentTypeName(docType),
			ExtractedAt = DateTimeOffset.Now
		};
		ExtractBoundingBox(metadata, modelDoc);
		ExtractMassProperties(metadata, modelDoc, docType);
		ExtractComponentCount(metadata, modelDoc, docType);
		CalculateDimensionsAndAspectRatio(metadata);
		Dictionary<string, string> units = ExtractUnits(modelDoc);
		// When neither length nor angle could be read, Units is left untouched rather than
		// replaced with an empty map.
		if (units.Count > 0)
		{
			metadata.Units = units;
			// The map is serialized with default options only to show it in the debug message.
			StaticLogger.LogDebug("[ExtractMetadata] Units assigned to metadata: {Units}", System.Text.Json.JsonSerializer.Serialize(units, (System.Text.Json.JsonSerializerOptions?)null));
		}
		ExtractConfigurations(modelDoc, metadata);
		ExtractEquations(modelDoc, metadata);
		// ExtractMaterials activates every configuration too and does not switch back itself,
		// so the original configuration is activated again right after it.
		Dictionary<string, MaterialModel> materialsByConfig = ExtractMaterials(modelDoc);
		// Same rule as for units: an empty result leaves MaterialsByConfiguration untouched.
		if (materialsByConfig.Count > 0)
		{
			metadata.MaterialsByConfiguration = materialsByConfig;
		}
		// ActiveConfiguration is set only when ExtractConfigurations read a non-empty active name.
		// Without one, no restore is attempted and the document stays in whichever configuration
		// the materials step activated last.
		if (metadata.ActiveConfiguration is string activeName && activeName.Length > 0)
		{
			ActivateConfiguration(modelDoc, activeName);
		}
		ExtractColors(metadata, modelDoc, docType);
		// A null or empty directory skips capture entirely, so Screenshot stays unset.
		if (!string.IsNullOrEmpty(outputDirectory))
		{
			CaptureScreenshot(metadata, modelDoc, outputDirectory);
		}
		return metadata;
	}

	/// <summary>
	/// Lighter variant for document-level facts. It skips mass properties, equations, materials,
	/// colors and screenshots. It still activates every configuration through
	/// ExtractConfigurations, which switches back to the recorded active one at the end.
	/// </summary>
	public MetadataModel ExtractDocMetaOnly(IModelDoc2 modelDoc)
	{
		int docType = ComInteropHelpers.GetSwDocumentType(modelDoc);
		MetadataModel metadata = new MetadataModel
		{
			DocumentName = modelDoc.GetTitle() ?? "",
			Title = modelDoc.GetTitle() ?? "",
			FilePath = modelDoc.GetPathName() ?? "",
			DocumentType = SolidWorksConnection.GetDocumentTypeName(docType),
			ExtractedAt = DateTimeOffset.Now
		};
		ExtractBoundingBox(metadata, modelDoc);
		// Runs before the component count here, unlike in Extract; the component count neither
		// reads nor writes the bounding box, so this order gives the same result.
		CalculateDimensionsAndAspectRatio(metadata);
		ExtractComponentCount(metadata, modelDoc, docType);
		Dictionary<string, string> units = ExtractUnits(modelDoc);
		if (units.Count > 0)
		{
			metadata.Units = units;
		}
		ExtractConfigurations(modelDoc, metadata);
		return metadata;
	}

	/// <summary>
	/// Fills BoundingBox from the assembly's own box for type 2 documents, or from the union of
	/// solid body boxes for parts. Anything else, a missing or short array, or any exception leaves
	/// BoundingBox unset. The six values are read as x, y, z minimums followed by x, y, z maximums.
	/// </summary>
	private static void ExtractBoundingBox(MetadataModel metadata, IModelDoc2 modelDoc)
	{
		try
		{
			double[]? boxPoints = null;
			if (ComInteropHelpers.GetSwDocumentType(modelDoc) == 2 && modelDoc is IAssemblyDoc assemblyDoc)
			{
				try
				{
					// A failing GetBox is treated like a missing box instead of ending the method
					// through the outer catch.
					boxPoints = assemblyDoc.GetBox(0) as double[];
				}
				catch
				{
					boxPoints = null;
				}
			}
			else if (modelDoc is IPartDoc partDoc)
			{
				boxPoints = UnionSolidBodyBoxes(partDoc);
			}
			// Arrays with fewer than six entries are ignored, so partial data never yields a
			// half-filled box.
			if (boxPoints != null && boxPoints.Length >= 6)
			{
				metadata.BoundingBox = new Dictionary<string, double>
				{
					["xMin"] = boxPoints[0],
					["yMin"] = boxPoints[1],
					["zMin"] = boxPoints[2],
					["xMax"] = boxPoints[3],
					["yMax"] = boxPoints[4],
					["zMax"] = boxPoints[5]
				};
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Merges the part's body boxes into one, taking the smallest minimum and the largest maximum
	/// per axis. Example: boxes (0,0,0,1,1,1) and (0.5,-1,0,2,0.5,3) give (0,-1,0,2,1,3). Entries
	/// that are not IBody2, whose box call throws, or whose box has fewer than six values are
	/// skipped. The result is null when the body list is null or empty or when no body gave a
	/// usable box.
	/// </summary>
	private static double[]? UnionSolidBodyBoxes(IPartDoc part)
	{
		object[]? bodies = part.GetBodies2(0, false) as object[];
		if (bodies == null || bodies.Length == 0)
		{
			return null;
		}
		// Each value starts at the opposite extreme so the first usable box replaces all six.
		double minX = double.MaxValue;
		double minY = double.MaxValue;
		double minZ = double.MaxValue;
		double maxX = double.MinValue;
		double maxY = double.MinValue;
		double maxZ = double.MinValue;
		// Records whether any body contributed, so the starting extremes are never returned as a
		// real box.
		bool any = false;
		foreach (object bodyObj in bodies)
		{
			if (!(bodyObj is IBody2 body))
			{
				continue;
			}
			double[]? box;
			try
			{
				box = body.GetBodyBox() as double[];
			}
			catch
			{
				box = null;
			}
			if (box != null && box.Length >= 6)
			{
				minX = Math.Min(minX, box[0]);
				minY = Math.Min(minY, box[1]);
				minZ = Math.Min(minZ, box[2]);
				maxX = Math.Max(maxX, box[3]);
				maxY = Math.Max(maxY, box[4]);
				maxZ = Math.Max(maxZ, box[5]);
				any = true;
			}
		}
		if (!any)
		{
			return null;
		}
		return new double[6] { minX, minY, minZ, maxX, maxY, maxZ };
	}

	/// <summary>
	/// Derives Dimensions as absolute extents along x, y and z, and AspectRatio as width/height,
	/// width/depth and height/depth. Example: a box from (0,0,0) to (0.2,0.1,0.05) gives dimensions
	/// [0.2,0.1,0.05] and ratios [2,4,2]. A missing dictionary key throws into the empty catch and
	/// leaves both fields unset.
	/// </summary>
	private static void CalculateDimensionsAndAspectRatio(MetadataModel metadata)
	{
		if (metadata.BoundingBox == null)
		{
			return;
		}
		try
		{
			double xMin = metadata.BoundingBox["xMin"];
			double yMin = metadata.BoundingBox["yMin"];
			double zMin = metadata.BoundingBox["zMin"];
			double xMax = metadata.BoundingBox["xMax"];
			double yMax = metadata.BoundingBox["yMax"];
			double zMax = metadata.BoundingBox["zMax"];
			double width = Math.Abs(xMax - xMin);
			double height = Math.Abs(yMax - yMin);
			double depth = Math.Abs(zMax - zMin);
			metadata.Dimensions = new double[3] { width, height, depth };
			// Ratios are skipped when height or depth is zero, as for a flat body, so no division
			// by zero occurs; Dimensions is still set. A zero width is allowed and yields zero
			// ratios.
			if (height > 0.0 && depth > 0.0)
			{
				double widthToHeight = width / height;
				double widthToDepth = width / depth;
				double heightToDepth = height / depth;
				metadata.AspectRatio = new double[3] { widthToHeight, widthToDepth, heightToDepth };
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Sets ComponentCount to the length of the array from GetComponents(false), and only for type
	/// 2 documents that cast to IAssemblyDoc. A non-array result or an exception leaves it unset.
	/// </summary>
	private static void ExtractComponentCount(MetadataModel metadata, IModelDoc2 modelDoc, int docType)
	{
		if (docType != 2)
		{
			return;
		}
		try
		{
			if (modelDoc is IAssemblyDoc assemblyDoc)
			{
				object obj = assemblyDoc.GetComponents(false);
				Array components = obj as object[];
				if (components != null)
				{
					metadata.ComponentCount = components.Length;
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns a map with at most two keys, "length" and "angle"; a key is absent when that unit
	/// could not be read. A null model yields an empty map.
	/// </summary>
	private static Dictionary<string, string> ExtractUnits(IModelDoc2? model)
	{
		Dictionary<string, string> units = new Dictionary<string, string>();
		if (model == null)
		{
			return units;
		}
		StaticLogger.LogDebug("[ExtractUnits] Starting units extraction...");
		TryExtractUnit(model, swUserUnitsType_e.swLengthUnit, "length", units);
		TryExtractUnit(model, swUserUnitsType_e.swAngleUnit, "angle", units);
		StaticLogger.LogDebug("[ExtractUnits] Units extraction complete. Found {Count} unit(s): {Keys}", units.Count, string.Join(", ", units.Keys));
		return units;
	}

	/// <summary>
	/// Sets units[key] from GetUnitsString(true) when it is not blank, and otherwise from
	/// GetFullUnitName(true). If both are blank, the user unit object is missing, or a call throws,
	/// the key is left out and a warning is logged.
	/// </summary>
	private static void TryExtractUnit(IModelDoc2 model, swUserUnitsType_e unitType, string key, Dictionary<string, string> units)
	{
		try
		{
			StaticLogger.LogDebug("[ExtractUnits] Attempting to get {Key} unit...", key);
			if (model.GetUserUnit((int)unitType) is not IUserUnit userUnit)
			{
				StaticLogger.LogWarning("[ExtractUnits] {Key} unit object is null", key);
				return;
			}
			string unitsString = userUnit.GetUnitsString(true);
			if (!string.IsNullOrWhiteSpace(unitsString))
			{
				units[key] = unitsString;
				StaticLogger.LogDebug("[ExtractUnits] ✓ {Key} unit extracted: {UnitString}", key, unitsString);
				return;
			}
			string fullUnitName = userUnit.GetFullUnitName(true);
			if (!string.IsNullOrWhiteSpace(fullUnitName))
			{
				units[key] = fullUnitName;
				StaticLogger.LogDebug("[ExtractUnits] ✓ {Key} unit extracted (full): {FullName}", key, fullUnitName);
			}
			else
			{
				StaticLogger.LogWarning("[ExtractUnits] {Key} unit found but empty", key);
			}
		}
		catch (Exception ex)
		{
			StaticLogger.LogWarning(ex, "[ExtractUnits] Exception extracting {Key} unit", key);
		}
	}

	/// <summary>
	/// Records the active configuration name, all configuration names and, for each configuration,
	/// its feature suppression states and plain-number equation values. Each configuration is
	/// activated before its details are read, because the helpers read through the document as it
	/// currently stands. The configuration that was active on entry is activated again at the end.
	/// A failure outside the per-configuration loop resets Configurations and ConfigurationDetails
	/// to empty lists.
	/// </summary>
	private static void ExtractConfigurations(IModelDoc2 doc, MetadataModel metadata)
	{
		try
		{
			SolidWorks.Interop.sldworks.ConfigurationManager cfgMgr = doc.ConfigurationManager;
			if (cfgMgr == null)
			{
				return;
			}
			string? activeConfigName = null;
			// A failure here is tolerated and activeConfigName stays null, so every detail gets
			// IsActive false and no restore happens at the end.
			try
			{
				object activeConfig = ComInteropHelpers.SafeInvokeObject(cfgMgr, "ActiveConfiguration");
				if (activeConfig != null)
				{
					string? name = ComInteropHelpers.SafeInvokeObject(activeConfig, "Name") as string;
					if (!string.IsNullOrEmpty(name))
					{
						metadata.ActiveConfiguration = name;
						activeConfigName = name;
					}
				}
			}
			catch
			{
			}
			string[]? allConfigs = null;
			// The configuration manager is asked only when the document call throws; a null or
			// non-string-array result from the document is not retried.
			try
			{
				allConfigs = ComInteropHelpers.SafeInvokeObject(doc, "GetConfigurationNames") as string[];
			}
			catch
			{
				try
				{
					allConfigs = ComInteropHelpers.SafeInvokeObject(cfgMgr, "GetConfigurationNames") as string[];
				}
				catch
				{
				}
			}
			// With no names, both lists are set empty, so callers see empty lists rather than
			// null.
			if (allConfigs == null || allConfigs.Length == 0)
			{
				metadata.Configurations = new List<string>();
				metadata.ConfigurationDetails = new List<ConfigurationDetailModel>();
				return;
			}
			metadata.Configurations = allConfigs.ToList();
			metadata.ConfigurationDetails = new List<ConfigurationDetailModel>();
			foreach (string configName in allConfigs)
			{
				try
				{
					ConfigurationDetailModel configDetail = new ConfigurationDetailModel
					{
						Name = configName,
						IsActive = (configName == activeConfigName),
						FeatureSuppressions = new List<FeatureSuppressionModel>(),
						DimensionOverrides = new List<DimensionOverrideModel>()
					};
					// If activation or either extraction throws, the detail is still added with
					// whatever its lists held by then.
					try
					{
						if (cfgMgr != null)
						{
							ActivateConfiguration(doc, configName);
						}
						ExtractFeatureSuppressionsForConfiguration(doc, configDetail);
						ExtractDimensionOverridesForConfiguration(doc, configDetail);
					}
					catch
					{
					}
					metadata.ConfigurationDetails.Add(configDetail);
				}
				catch
				{
				}
			}
			// ActivateConfiguration swallows its own failures, so a failed restore goes unnoticed
			// here.
			if (activeConfigName != null && cfgMgr != null)
			{
				ActivateConfiguration(doc, activeConfigName);
			}
		}
		catch
		{
			metadata.Configurations = new List<string>();
			metadata.ConfigurationDetails = new List<ConfigurationDetailModel>();
		}
	}

	/// <summary>
	/// Walks the feature tree from FirstFeature through GetNextFeature and adds one
	/// FeatureSuppressionModel per feature whose state could be determined. Name, numeric id and
	/// persistent reference id are each read independently, so a failing read leaves only that
	/// field at its default: an empty name or a null id. The walk stops when the next-feature call
	/// throws or returns something that is not an IFeature.
	/// </summary>
	private static void ExtractFeatureSuppressionsForConfiguration(IModelDoc2 doc, ConfigurationDetailModel configDetail)
	{
		try
		{
			IFeature? feature = doc.FirstFeature() as IFeature;
			while (feature != null)
			{
				try
				{
					bool? suppressStatus = TryIsFeatureSuppressedForConfiguration(feature);
					// A null status means the state is unknown; such features are left out rather
					// than reported as unsuppressed.
					if (suppressStatus.HasValue)
					{
						string? featureName = "";
						int? featureId = null;
						string? featureStableId = null;
						try
						{
							featureName = feature.Name ?? "";
						}
						catch
						{
						}
						try
						{
							featureId = ComInteropHelpers.SafeInvokeInt(feature, "GetID");
						}
						catch
						{
						}
						try
						{
							featureStableId = ComInteropHelpers.TryGetPersistentReferenceId(doc, feature);
						}
						catch
						{
						}
						configDetail.FeatureSuppressions.Add(new FeatureSuppressionModel
						{
							FeatureStableId = featureStableId,
							FeatureId = featureId,
							FeatureName = featureName,
							Suppressed = suppressStatus.Value
						});
					}
				}
				catch
				{
				}
				try
				{
					feature = feature.GetNextFeature() as IFeature;
				}
				catch
				{
					break;
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Null means the helper could not determine the state.
	/// </summary>
	private static bool? TryIsFeatureSuppressedForConfiguration(IFeature feature)
	{
		return ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
	}

	/// <summary>
	/// Collects equation values as dimension overrides, and only for part documents. An equation is
	/// recorded when its text has no '=' or its right side is one space-free token that parses as a
	/// number, and the stored value is the manager's Value(i). Example: "\"D1@Sketch1\" = 40" is
	/// recorded under the name "\"D1@Sketch1\"" with its quotes kept. "\"D1@Sketch1\" =
	/// \"D2@Sketch1\" * 2" is skipped because its right side contains spaces.
	/// </summary>
	private static void ExtractDimensionOverridesForConfiguration(IModelDoc2 doc, ConfigurationDetailModel configDetail)
	{
		try
		{
			IPartDoc? partDoc = doc as IPartDoc;
			if (partDoc == null)
			{
				return;
			}
			IEquationMgr? eqnMgr = doc.GetEquationMgr() as IEquationMgr;
			if (eqnMgr == null)
			{
				return;
			}
			int count = eqnMgr.GetCount();
			for (int i = 0; i < count; i++)
			{
				try
				{
					string equationExpression = eqnMgr.get_Equation(i);
					if (string.IsNullOrEmpty(equationExpression))
					{
						continue;
					}
					string[] parts = equationExpression.Split('=');
					if (parts.Length < 1)
					{
						continue;
					}
					string dimensionName = parts[0].Trim();
					try
					{
						// Value(i) is read by name through reflection, and its text must parse as
						// a double or the equation is skipped.
						object valueObj = ComInteropHelpers.SafeInvokeObject(eqnMgr, "Value", new object[1] { i });
						double valueAsMultiple;
						if (valueObj != null && double.TryParse(valueObj.ToString(), out valueAsMultiple))
						{
							double value;
							if (!equationExpression.Contains("=") || (parts.Length == 2 && !parts[1].Trim().Contains(" ") && double.TryParse(parts[1].Trim(), out value)))
							{
								configDetail.DimensionOverrides.Add(new DimensionOverrideModel
								{
									DimensionName = dimensionName,
									Value = valueAsMultiple
								});
							}
						}
					}
					catch
					{
					}
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Resets Equations and GlobalVariables to empty lists, then adds one EquationModel for each
	/// non-empty equation. Equations flagged global also add a GlobalVariableModel when a name can
	/// be found. A failure reading one equation skips only that equation, and an outer failure
	/// leaves both lists empty.
	/// </summary>
	private static void ExtractEquations(IModelDoc2 doc, MetadataModel metadata)
	{
		try
		{
			IEquationMgr? eqnMgr = doc.GetEquationMgr() as IEquationMgr;
			if (eqnMgr == null)
			{
				metadata.Equations = new List<EquationModel>();
				metadata.GlobalVariables = new List<GlobalVariableModel>();
				return;
			}
			metadata.Equations = new List<EquationModel>();
			metadata.GlobalVariables = new List<GlobalVariableModel>();
			int count = eqnMgr.GetCount();
			for (int i = 0; i < count; i++)
			{
				try
				{
					string equationExpression = eqnMgr.get_Equation(i);
					if (string.IsNullOrEmpty(equationExpression))
					{
						continue;
					}
					bool isGlobal = eqnMgr.get_GlobalVariable(i);
					List<string> dependentDimensions = ExtractDependentDimensions(equationExpression);
					// Order is the manager index plus one, so the first equation gets Order 1;
					// skipped empty entries leave gaps in the sequence.
					metadata.Equations.Add(new EquationModel
					{
						Expression = equationExpression,
						IsGlobal = isGlobal,
						Order = i + 1,
						DependentDimensions = dependentDimensions
					});
					if (!isGlobal)
					{
						continue;
					}
					try
					{
						string? name = null;
						double value = 0.0;
						string? units = null;
						// Name and value are read by reflection; a value that is neither a double
						// nor parseable text leaves value at 0.0.
						try
						{
							name = ComInteropHelpers.SafeInvokeObject(eqnMgr, "GlobalVariableName", new object[1] { i }) as string;
							object valueObj = ComInteropHelpers.SafeInvokeObject(eqnMgr, "GlobalVariableValue", new object[1] { i });
							if (valueObj != null)
							{
								if (valueObj is double valueDouble)
								{
									value = valueDouble;
								}
								else
								{
									double valueAsDouble;
									if (double.TryParse(valueObj.ToString(), out valueAsDouble))
									{
										value = valueAsDouble;
									}
								}
							}
						}
						catch
						{
						}
						// Without a name from the manager, the name is parsed from the expression
						// text, and the parsed number replaces the value only when the manager
						// gave 0.0. Example: "\"Width\" = 25mm" gives the name Width and the value
						// 25.
						if (string.IsNullOrEmpty(name))
						{
							(string Name, double? Value)? parsedVar = ParseGlobalVariableFromExpression(equationExpression);
							if (parsedVar.HasValue)
							{
								name = parsedVar.Value.Item1;
								if (value == 0.0)
								{
									if (parsedVar.Value.Item2.HasValue)
									{
										value = parsedVar.Value.Item2.Value;
									}
								}
							}
						}
						// Units come only from the expression text; an equation with no number
						// followed by a listed suffix gets null units.
						units = ExtractUnitsFromExpression(equationExpression);
						// A global variable with no name is dropped, even though its EquationModel
						// has already been added above.
						if (!string.IsNullOrEmpty(name))
						{
							metadata.GlobalVariables.Add(new GlobalVariableModel
							{
								Name = name,
								Value = value,
								Units = units
							});
						}
					}
					catch
					{
					}
				}
				catch
				{
				}
			}
		}
		catch
		{
			metadata.Equations = new List<EquationModel>();
			metadata.GlobalVariables = new List<GlobalVariableModel>();
		}
	}

	/// <summary>
	/// Returns a one-item list holding the trimmed left-hand side, with one pair of surrounding
	/// double quotes removed, or an empty list when that side is empty. Example: "\"D1@Sketch1\" =
	/// 10" gives ["D1@Sketch1"].
	/// </summary>
	private static List<string> ExtractDependentDimensions(string expression)
	{
		List<string> dependentDimensions = new List<string>();
		try
		{
			string[] parts = expression.Split('=');
			if (parts.Length >= 1)
			{
				string leftSide = parts[0].Trim();
				if (leftSide.StartsWith("\"") && leftSide.EndsWith("\""))
				{
					leftSide = leftSide.Substring(1, leftSide.Length - 2);
				}
				if (leftSide.Contains("@") || leftSide.StartsWith("D") || leftSide.StartsWith("R") || !string.IsNullOrEmpty(leftSide))
				{
					dependentDimensions.Add(leftSide);
				}
			}
		}
		catch
		{
		}
		return dependentDimensions;
	}

	/// <summary>
	/// Splits on '=' and returns the left side, with surrounding quotes stripped, as the name, and
	/// the right side parsed as a number. The value is null when the right side parses neither with
	/// nor without a listed unit suffix. The whole result is null when there are fewer than two
	/// parts or the name is empty, and text after a second '=' is ignored.
	/// </summary>
	private static (string Name, double? Value)? ParseGlobalVariableFromExpression(string expression)
	{
		try
		{
			string[] parts = expression.Split('=');
			if (parts.Length >= 2)
			{
				string name = parts[0].Trim();
				string valueStr = parts[1].Trim();
				if (name.StartsWith("\"") && name.EndsWith("\""))
				{
					name = name.Substring(1, name.Length - 2);
				}
				double? value = null;
				// Suffixes are tried in list order with case-insensitive matching, and the first
				// one whose remainder parses wins. "mm" and "cm" come before "m", so "25mm" strips
				// "mm" and yields 25, while "5m" falls through to "m" and yields 5.
				string[] unitSuffixes = new string[11]
				{
					"mm", "cm", "m", "in", "ft", "kg", "g", "lb", "oz", "deg",
					"rad"
				};
				foreach (string unit in unitSuffixes)
				{
					if (valueStr.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
					{
						string valuePart = valueStr.Substring(0, valueStr.Length - unit.Length).Trim();
						if (double.TryParse(valuePart, out var parsed))
						{
							value = parsed;
							break;
						}
					}
				}
				// Plain numbers such as "12.5" match no suffix and are parsed here instead.
				if (!value.HasValue && double.TryParse(valueStr, out var parsedNoUnit))
				{
					value = parsedNoUnit;
				}
				if (!string.IsNullOrEmpty(name))
				{
					return (Name: name, Value: value);
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Returns the first suffix in list order that appears right after a number anywhere in the
	/// expression, with optional whitespace between them. Matching is case-insensitive and not
	/// anchored to the end of the text. Example: "\"Width\" = 25 mm" returns "mm"; an expression
	/// with no number-suffix pair returns null.
	/// </summary>
	private static string? ExtractUnitsFromExpression(string expression)
	{
		try
		{
			string[] unitSuffixes = new string[11]
			{
				"mm", "cm", "m", "in", "ft", "kg", "g", "lb", "oz", "deg",
				"rad"
			};
			foreach (string unit in unitSuffixes)
			{
				string pattern = "\\d+\\.?\\d*\\s*" + unit;
				System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(expression, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				if (match.Success)
				{
					return unit;
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Builds a map from configuration name to material. Each configuration is activated, and a
	/// part document is asked for that configuration's material name and database. When that gives
	/// no name, the first named MaterialFolder feature in the tree is used. When a name is found,
	/// density from a fresh mass property object goes into CustomDensity. Configurations with no
	/// material name are absent from the map.
	/// </summary>
	private static Dictionary<string, MaterialModel> ExtractMaterials(IModelDoc2 doc)
	{
		Dictionary<string, MaterialModel> materialsByConfig = new Dictionary<string, MaterialModel>();
		try
		{
			string[]? configNames = null;
			try
			{
				configNames = ComInteropHelpers.SafeInvokeObject(doc, "GetConfigurationNames") as string[];
			}
			catch
			{
			}
			// Unlike ExtractConfigurations, the configuration manager is also tried when the
			// document returns a null or empty list, not only when it throws.
			if (configNames == null || configNames.Length == 0)
			{
				try
				{
					SolidWorks.Interop.sldworks.ConfigurationManager cfgMgr = doc.ConfigurationManager;
					if (cfgMgr != null)
					{
						configNames = ComInteropHelpers.SafeInvokeObject(cfgMgr, "GetConfigurationNames") as string[];
					}
				}
				catch
				{
				}
			}
			if (configNames == null || configNames.Length == 0)
			{
				return materialsByConfig;
			}
			foreach (string configName in configNames)
			{
				try
				{
					StaticLogger.LogDebug("[ExtractMaterials] Processing configuration: {Config}", configName);
					StaticLogger.LogDebug("[ExtractMaterials] Processing configuration: {Config}", configName);
					// Both values are reset for every configuration so nothing carries over from
					// the previous one; materialDatabase stays empty when the name comes from the
					// MaterialFolder scan.
					string materialDatabase = "";
					string materialStr = "";
					try
					{
						StaticLogger.LogDebug("[ExtractMaterials] Attempting to switch to configuration: {Config}", configName);
						SolidWorks.Interop.sldworks.ConfigurationManager cfgMgr = doc.ConfigurationManager;
						if (cfgMgr != null)
						{
							try
							{
								object cfg = ComInteropHelpers.SafeInvokeObject(cfgMgr, "GetConfigurationByName", new object[1] { configName });
								if (cfg != null)
								{
									ComInteropHelpers.SafeInvokeObject(cfg, "Activate");
									StaticLogger.LogDebug("[ExtractMaterials] Successfully activated configuration: {Config}", configName);
								}
							}
							catch (Exception ex)
							{
								StaticLogger.LogWarning(ex, "[ExtractMaterials] Failed to activate via GetConfigurationByName");
								// ShowConfiguration2 is used only when the reflective activation
								// throws; a null configuration object skips activation with no
								// fallback.
								try
								{
									doc.ShowConfiguration2(configName);
									StaticLogger.LogDebug("[ExtractMaterials] Successfully activated via ShowConfiguration2: {Config}", configName);
								}
								catch (Exception ex2)
								{
									StaticLogger.LogWarning(ex2, "[ExtractMaterials] Failed to activate via ShowConfiguration2");
								}
							}
						}
						try
						{
							StaticLogger.LogDebug("[ExtractMaterials] Attempting GetMaterialPropertyName2 for config: {Config}", configName);
							try
							{
								// The database names are read only for the debug message and do
								// not affect which material is chosen.
								object materialDbs = ComInteropHelpers.SafeInvokeObject(doc, "GetMaterialDatabaseNames");
								if (materialDbs is string[] dbNames && dbNames.Length != 0)
								{
									StaticLogger.LogDebug("[ExtractMaterials] Found {Count} material database(s)", dbNames.Length);
								}
							}
							catch (Exception exDb)
							{
								StaticLogger.LogWarning(exDb, "[ExtractMaterials] GetMaterialDatabaseNames failed");
							}
							if (doc is IPartDoc partDoc)
							{
								try
								{
									// Passes the configuration name explicitly; the no-argument
									// GetMaterialPropertyName is tried only if this call throws.
									materialStr = partDoc.GetMaterialPropertyName2(configName, out materialDatabase);
									StaticLogger.LogDebug("[ExtractMaterials] GetMaterialPropertyName2 succeeded - material: '{Material}', database: '{Database}'", materialStr, materialDatabase);
								}
								catch (Exception ex3)
								{
									StaticLogger.LogWarning(ex3, "[ExtractMaterials] Direct IPartDoc.GetMaterialPropertyName2 call failed");
									try
									{
										materialStr = partDoc.GetMaterialPropertyName(out materialDatabase);
										StaticLogger.LogDebug("[ExtractMaterials] GetMaterialPropertyName fallback succeeded - material: '{Material}', database: '{Database}'", materialStr, materialDatabase);
									}
									catch (Exception ex4)
									{
										StaticLogger.LogWarning(ex4, "[ExtractMaterials] GetMaterialPropertyName fallback also failed");
									}
								}
							}
							else
							{
								StaticLogger.LogWarning("[ExtractMaterials] Document is not a PartDoc, cannot use GetMaterialPropertyName2");
							}
						}
						catch (Exception ex5)
						{
							StaticLogger.LogWarning(ex5, "[ExtractMaterials] GetMaterialPropertyName2 failed");
						}
					}
					catch (Exception ex6)
					{
						StaticLogger.LogWarning(ex6, "[ExtractMaterials] Exception in material extraction try block");
					}
					// An empty name, which every non-part document ends up with, triggers a
					// feature-tree scan that takes the first MaterialFolder feature with a
					// non-empty name.
					if (string.IsNullOrEmpty(materialStr))
					{
						StaticLogger.LogDebug("[ExtractMaterials] Material name is empty, trying MaterialFolder fallback for config: {Config}", configName);
						try
						{
							IFeature? feature = doc.FirstFeature() as IFeature;
							int featureCount = 0;
							while (feature != null)
							{
								featureCount++;
								try
								{
									if (feature.GetTypeName2() == "MaterialFolder")
									{
										string featureName = feature.Name ?? "";
										StaticLogger.LogDebug("[ExtractMaterials] Found MaterialFolder feature: '{FeatureName}'", featureName);
										if (!string.IsNullOrEmpty(featureName))
										{
											materialStr = featureName;
											break;
										}
									}
								}
								catch (Exception ex9)
								{
									StaticLogger.LogWarning(ex9, "[ExtractMaterials] Error processing feature {Count}", featureCount);
								}
								try
								{
									feature = feature.GetNextFeature() as IFeature;
								}
								catch
								{
									break;
								}
							}
						}
						catch (Exception ex7)
						{
							StaticLogger.LogWarning(ex7, "[ExtractMaterials] Exception in MaterialFolder fallback");
						}
					}
					if (!string.IsNullOrEmpty(materialStr))
					{
						StaticLogger.LogDebug("[ExtractMaterials] Creating MaterialModel for config '{Config}': name='{Material}', libraryPath='{LibraryPath}'", configName, materialStr, materialDatabase);
						MaterialModel material = new MaterialModel
						{
							Name = materialStr,
							LibraryPath = materialDatabase
						};
						// The configuration is activated again before the mass property object is
						// created. CreateMassProperty is retried late-bound if the typed call
						// throws, and density is stored only when positive.
						try
						{
							SolidWorks.Interop.sldworks.ConfigurationManager confMgr = doc.ConfigurationManager;
							if (confMgr != null)
							{
								ActivateConfiguration(doc, configName);
							}
							object? massPropObj = null;
							SolidWorks.Interop.sldworks.ModelDocExtension extension = doc.Extension;
							if (extension != null)
							{
								try
								{
									massPropObj = ((SolidWorks.Interop.sldworks.IModelDocExtension)extension).CreateMassProperty();
								}
								catch
								{
									massPropObj = ((object)extension).GetType().InvokeMember("CreateMassProperty", System.Reflection.BindingFlags.InvokeMethod, null, extension, new object[0]);
								}
							}
							if (massPropObj != null)
							{
								try
								{
									double? density = ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Density") ?? ComInteropHelpers.SafeInvokeDouble(massPropObj, "Density");
									if (density.HasValue && density.Value > 0.0)
									{
										material.CustomDensity = density.Value;
									}
								}
								catch
								{
								}
							}
						}
						catch
						{
						}
						// Assigned through the indexer, so a repeated configuration name keeps the
						// material from its last occurrence.
						materialsByConfig[configName] = material;
						StaticLogger.LogDebug("[ExtractMaterials] Added material for config '{Config}': {Material}", configName, materialStr);
					}
					else
					{
						StaticLogger.LogWarning("[ExtractMaterials] No material found for config '{Config}'", configName);
					}
				}
				catch (Exception ex8)
				{
					StaticLogger.LogWarning(ex8, "[ExtractMaterials] Exception processing config '{Config}'", configName);
				}
			}
			StaticLogger.LogDebug("[ExtractMaterials] Extraction complete. Found {Count} material(s) for {TotalConfigs} configuration(s)", materialsByConfig.Count, configNames.Length);
		}
		catch
		{
		}
		return materialsByConfig;
	}

	/// <summary>
	/// Looks the configuration up by name and calls Activate through reflection; ShowConfiguration2
	/// is tried only when that throws. A null lookup result does nothing, and every failure is
	/// swallowed, so callers cannot tell whether the switch happened.
	/// </summary>
	private static void ActivateConfiguration(IModelDoc2 doc, string configName)
	{
		try
		{
			object cfg = ComInteropHelpers.SafeInvokeObject(doc.ConfigurationManager, "GetConfigurationByName", new object[1] { configName });
			if (cfg != null)
			{
				ComInteropHelpers.SafeInvokeObject(cfg, "Activate");
			}
		}
		catch
		{
			try
			{
				doc.ShowConfiguration2(configName);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Fills Mass, Volume, SurfaceArea, CenterOfMass, Density and the inertia arrays from a mass
	/// property object, skipping type 3 documents. Each value is read on its own, so one failing or
	/// missing value leaves only that field unset, and scalar values are stored only when positive.
	/// </summary>
	private static void ExtractMassProperties(MetadataModel metadata, IModelDoc2 modelDoc, int docType)
	{
		if (docType == 3)
		{
			return;
		}
		try
		{
			SolidWorks.Interop.sldworks.ModelDocExtension extension = modelDoc.Extension;
			if (extension == null)
			{
				return;
			}
			object? massPropObj = null;
			try
			{
				massPropObj = ((SolidWorks.Interop.sldworks.IModelDocExtension)extension).CreateMassProperty();
			}
			catch
			{
				massPropObj = ((object)extension).GetType().InvokeMember("CreateMassProperty", System.Reflection.BindingFlags.InvokeMethod, null, extension, new object[0]);
			}
			if (massPropObj == null)
			{
				return;
			}
			bool recalculateOk = false;
			try
			{
				// Recalculate is called late-bound with one status slot seeded with 0; success
				// needs a true return value and a status still equal to 0 afterwards.
				object[] outArgs = new object[1] { 0 };
				object? resultObj = massPropObj.GetType().InvokeMember("Recalculate", System.Reflection.BindingFlags.InvokeMethod, null, massPropObj, outArgs);
				recalculateOk = Convert.ToBoolean(resultObj);
				if (Convert.ToInt32(outArgs[0]) != 0)
				{
					recalculateOk = false;
				}
			}
			catch
			{
				// If the reflective call itself throws, the values are still read rather than
				// given up on.
				recalculateOk = true;
			}
			if (!recalculateOk)
			{
				return;
			}
			try
			{
				double? masso = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Mass");
				// The property read is used only when the method-style read yields null; the same
				// pattern repeats for volume, area and density.
				double? mass = masso ?? ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Mass");
				if (mass.HasValue && mass.Value > 0.0)
				{
					metadata.Mass = mass.Value;
				}
			}
			catch
			{
			}
			try
			{
				double? volumeo = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Volume");
				double? volume = volumeo ?? ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Volume");
				if (volume.HasValue && volume.Value > 0.0)
				{
					metadata.Volume = volume.Value;
				}
			}
			catch
			{
			}
			try
			{
				double? surfaceAreao = ComInteropHelpers.SafeInvokeDouble(massPropObj, "SurfaceArea");
				double? surfaceArea = surfaceAreao ?? ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "SurfaceArea");
				if (surfaceArea.HasValue && surfaceArea.Value > 0.0)
				{
					metadata.SurfaceArea = surfaceArea.Value;
				}
			}
			catch
			{
			}
			try
			{
				object centerOfMass = ComInteropHelpers.SafeGetPropertyArray(massPropObj, "CenterOfMass");
				double[]? com;
				if ((com = centerOfMass as double[]) != null && com.Length >= 3)
				{
					// Only the first three entries are copied into a new array.
					metadata.CenterOfMass = new double[3] { com[0], com[1], com[2] };
				}
			}
			catch
			{
			}
			try
			{
				double? densityo = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Density");
				double? density = densityo ?? ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Density");
				if (density.HasValue && density.Value > 0.0)
				{
					metadata.Density = density.Value;
				}
			}
			catch
			{
			}
			try
			{
				object momentsOfInertia = ComInteropHelpers.SafeGetPropertyArray(massPropObj, "MomentsOfInertia");
				// Arrays with at least nine entries are stored as returned, without trimming.
				if (momentsOfInertia is double[] { Length: >=9 } inertia)
				{
					metadata.MomentsOfInertia = inertia;
				}
			}
			catch
			{
			}
			try
			{
				object princMoms = ComInteropHelpers.SafeGetPropertyArray(massPropObj, "PrincipleMomentsOfInertia");
				double[]? pm;
				if ((pm = princMoms as double[]) != null && pm.Length >= 3)
				{
					metadata.PrincipalMomentsOfInertia = pm;
				}
			}
			catch
			{
			}
			try
			{
				double[] principalAxes = new double[9];
				// principalAxes is stored only when the call returns exactly true; any other
				// result leaves PrincipalAxesOfInertia unset.
				object? resultObj2 = massPropObj.GetType().InvokeMember("IGetPrincipleAxesOfInertia", System.Reflection.BindingFlags.InvokeMethod, null, massPropObj, new object[1] { principalAxes });
				if (resultObj2 is bool b && b)
				{
					metadata.PrincipalAxesOfInertia = principalAxes;
				}
			}
			catch
			{
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Type 1 documents get one model color in Color. Type 2 documents get every returned color in
	/// Colors, each as an rgb/hex/source map, with the first one also copied into Color. Other
	/// types and empty results leave both fields unset, and exceptions are logged as warnings.
	/// </summary>
	private void ExtractColors(MetadataModel metadata, IModelDoc2 modelDoc, int docType)
	{
		try
		{
			StaticLogger.LogDebug("[ExtractColors] Starting color extraction...");
			StaticLogger.LogDebug("[ExtractColors] Starting color extraction...");
			if (docType == 1)
			{
				ColorInfo? colorInfo = _colorExtractor.ExtractModelColor(modelDoc, ColorFormat.Normalized);
				if (colorInfo != null)
				{
					metadata.Color = new ColorModel
					{
						Rgb = colorInfo.ToRgbDict(),
						Hex = colorInfo.ToHex(),
						Source = colorInfo.Source
					};
					StaticLogger.LogDebug("[ExtractColors] ✓ Extracted part color: {Hex} (source: {Source})", colorInfo.ToHex(), colorInfo.Source);
				}
				else
				{
					StaticLogger.LogWarning("[ExtractColors] No color found for part");
				}
			}
			else if (docType == 2)
			{
				List<ColorInfo> allColors = _colorExtractor.ExtractAllAssemblyColors(modelDoc, ColorFormat.Normalized);
				if (allColors.Count > 0)
				{
					metadata.Colors = allColors.Select((ColorInfo c) => new Dictionary<string, object>
					{
						["rgb"] = c.ToRgbDict(),
						["hex"] = c.ToHex(),
						["source"] = c.Source
					}).ToList();
					ColorInfo primaryColor = allColors[0];
					metadata.Color = new ColorModel
					{
						Rgb = primaryColor.ToRgbDict(),
						Hex = primaryColor.ToHex(),
						Source = primaryColor.Source
					};
					StaticLogger.LogDebug("[ExtractColors] ✓ Extracted {Count} unique colors from assembly", allColors.Count);
				}
				else
				{
					StaticLogger.LogWarning("[ExtractColors] No colors found for assembly");
				}
			}
		}
		catch (Exception ex)
		{
			StaticLogger.LogWarning(ex, "[ExtractColors] Exception extracting colors");
		}
	}

	/// <summary>
	/// Stores a ScreenshotModel only when the service returns exactly four paths. The last path
	/// becomes the primary Path, all four are kept as ViewPairPaths, and Quadrant is fixed at 1.
	/// Any other count only logs a warning, and the Size passed is the zero-by-zero default.
	/// </summary>
	private void CaptureScreenshot(MetadataModel metadata, IModelDoc2 modelDoc, string outputDirectory)
	{
		try
		{
			StaticLogger.LogDebug("[CaptureScreenshot] Starting view-pair screenshot capture...");
			Size size = default(Size);
			List<string> paths = _screenshotService.CaptureViewPairs(modelDoc, outputDirectory, size);
			if (paths.Count == 4)
			{
				metadata.Screenshot = new ScreenshotModel
				{
					Path = paths[paths.Count - 1],
					ViewPairPaths = paths,
					Quadrant = 1
				};
				StaticLogger.LogDebug("[CaptureScreenshot] ✓ View-pair screenshots saved ({Count} images)", paths.Count);
			}
			else
			{
				StaticLogger.LogWarning("[CaptureScreenshot] CaptureViewPairs returned {Count} images (expected 4)", paths.Count);
			}
		}
		catch (Exception ex)
		{
			StaticLogger.LogWarning(ex, "[CaptureScreenshot] Exception capturing screenshot");
		}
	}

	/// <summary>
	/// Same capture without touching any model. Returns the last of exactly four image paths, or
	/// null for a null document, an empty directory, any other count or an exception.
	/// </summary>
	public string? CaptureScreenshotsOnly(IModelDoc2 modelDoc, string outputDirectory)
	{
		if (modelDoc == null || string.IsNullOrEmpty(outputDirectory))
		{
			return null;
		}
		try
		{
			StaticLogger.LogDebug("[CaptureScreenshotsOnly] Starting view-pair screenshot capture...");
			Size size = default(Size);
			List<string> paths = _screenshotService.CaptureViewPairs(modelDoc, outputDirectory, size);
			if (paths.Count == 4)
			{
				StaticLogger.LogDebug("[CaptureScreenshotsOnly] ✓ View-pair screenshots saved ({Count} images)", paths.Count);
				return paths[paths.Count - 1];
			}
			StaticLogger.LogWarning("[CaptureScreenshotsOnly] CaptureViewPairs returned {Count} images (expected 4)", paths.Count);
			return null;
		}
		catch (Exception ex)
		{
			StaticLogger.LogWarning(ex, "[CaptureScreenshotsOnly] Exception capturing screenshot");
			return null;
		}
	}

	/// <summary>
	/// Unlike the other two capture paths, the list is returned as is whatever its count; a null
	/// document, an empty directory or an exception gives an empty list.
	/// </summary>
	public List<string> CaptureViewPairs(IModelDoc2 modelDoc, string outputDirectory)
	{
		if (modelDoc == null || string.IsNullOrEmpty(outputDirectory))
		{
			return new List<string>();
		}
		try
		{
			StaticLogger.LogDebug("[CaptureViewPairs] Starting paired view capture...");
			Size size = default(Size);
			List<string> paths = _screenshotService.CaptureViewPairs(modelDoc, outputDirectory, size);
			if (paths.Count > 0)
			{
				StaticLogger.LogDebug("[CaptureViewPairs] ✓ Saved {Count} images", paths.Count);
			}
			return paths;
		}
		catch (Exception ex)
		{
			StaticLogger.LogWarning(ex, "[CaptureViewPairs] Exception");
			return new List<string>();
		}
	}
}
