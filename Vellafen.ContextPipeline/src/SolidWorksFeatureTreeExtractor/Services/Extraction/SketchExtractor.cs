using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// Extractor for sketch features - extracts sketch plane references, dimensions, constraints, and connectivity
/// </summary>
public sealed partial class SketchExtractor
{
	/// <summary>
	/// The logger is stored but every extraction method here is static and fails quietly.
	/// </summary>
	private readonly Microsoft.Extensions.Logging.ILogger? _logger;

	public SketchExtractor(
		Microsoft.Extensions.Logging.ILogger? logger = null)
	{
		this._logger = logger;
	}

	/// <summary>
	/// Extracts all sketch information including plane reference, constraints, dimensions, and connectivity
	/// </summary>
	/// <param name="featureNode">The feature node to populate</param>
	/// <param name="sketch">The SolidWorks sketch object</param>
	/// <param name="modelDoc">The SolidWorks model document</param>
	public void ExtractSketchInfo(
		FeatureTreeNode featureNode,
		ISketch sketch,
		IModelDoc2 modelDoc,
		ref int nodeCounter)
	{
		// Extract sketch plane reference
		ExtractSketchPlaneReference(featureNode, sketch, modelDoc);
		
		// Extract sketch dimensions
		ExtractSketchConstraintsAndDimensions(featureNode, sketch, modelDoc);
		
		// Extract sketch connectivity (contours, loops)
		ExtractSketchConnectivity(featureNode, sketch, modelDoc);
		
		// Extract constraint status
		ExtractSketchConstraintStatus(featureNode, sketch, modelDoc);
		
		// Populate sketch entities (lines, arcs, etc.)
		PopulateSketchEntities(featureNode, sketch, modelDoc, ref nodeCounter);
	}

	/// <summary>
	/// Extracts the plane/face reference that the sketch is drawn on
	/// </summary>
	private static void ExtractSketchPlaneReference(
		FeatureTreeNode featureNode,
		ISketch sketch,
		IModelDoc2 modelDoc)
	{
		try
		{
			// Method 1: Try GetReferenceEntity (most common)
			object? reference = null;
			try
			{
				int entityType = 0;
				// The entity type value is thrown away; which handling applies is decided by the
				// runtime type of the returned object.
				reference = sketch.GetReferenceEntity(ref entityType);
			}
			catch
			{
				// Fallback: GetSketchPlane
				try
				{
					// GetSketchPlane is only tried when the first call throws, not when it returns
					// null.
					reference = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchPlane");
				}
				catch
				{
					// Continue without reference
				}
			}

			if (reference == null)
			{
				return; // No reference found
			}

			var planeRef = new Dictionary<string, object?>();

			// Try to extract information based on reference type
			if (reference is IRefPlane refPlane)
			{
				// Reference plane (standard plane)
				try
				{
					var planeName = ComInteropHelpers.SafeInvokeObject(refPlane, "GetNameForSelection", false) as string;
					if (!string.IsNullOrEmpty(planeName))
					{
						planeRef["name"] = planeName;
						// Check if it's a standard base plane
						if (planeName.Contains("Front Plane", StringComparison.OrdinalIgnoreCase))
						{
							planeRef["type"] = "BasePlane";
						}
						else if (planeName.Contains("Top Plane", StringComparison.OrdinalIgnoreCase))
						{
							planeRef["type"] = "BasePlane";
						}
						else if (planeName.Contains("Right Plane", StringComparison.OrdinalIgnoreCase))
						{
							planeRef["type"] = "BasePlane";
						}
						else
						{
							planeRef["type"] = "ReferencePlane";
						}
					}
				}
				catch { }

				// Try to get plane normal and origin
				try
				{
					var plane = ComInteropHelpers.SafeInvokeObject(refPlane, "GetPlaneParams") as double[];
					// The first three values are used as the normal and the next three as the
					// origin; shorter arrays are skipped.
					if (plane != null && plane.Length >= 6)
					{
						planeRef["normal"] = new[] { plane[0], plane[1], plane[2] };
						planeRef["origin"] = new[] { plane[3], plane[4], plane[5] };
					}
				}
				catch { }

				// Extract persistent reference ID
				var refId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, refPlane);
				if (!string.IsNullOrWhiteSpace(refId))
				{
					planeRef["persistentReferenceId"] = refId;
				}
			}
			else if (reference is IFace2 face)
			{
				// Model face (sketch on a face)
				planeRef["type"] = "FaceBased";
				
				// Try to get face name
				try
				{
					var faceName = ComInteropHelpers.SafeInvokeObject(face, "GetNameForSelection") as string;
					if (!string.IsNullOrEmpty(faceName))
					{
						planeRef["faceName"] = faceName;
					}
				}
				catch { }

				// Try to get face normal and center point
				try
				{
					// Get surface to extract plane parameters
					var surface = face.GetSurface();
					if (surface != null)
					{
						var planeParams = ComInteropHelpers.SafeInvokeObject(surface, "GetPlaneParams") as double[];
						if (planeParams != null && planeParams.Length >= 6)
						{
							// For a plane, first 3 are normal, next 3 are origin point
							planeRef["normal"] = new[] { planeParams[0], planeParams[1], planeParams[2] };
							planeRef["origin"] = new[] { planeParams[3], planeParams[4], planeParams[5] };
						}
					}
				}
				catch { }

				// Extract persistent reference ID
				var refId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, face);
				if (!string.IsNullOrWhiteSpace(refId))
				{
					planeRef["persistentReferenceId"] = refId;
				}
			}

			// The plane reference is stored only when something was read, so a reference of
			// another type leaves no sketchPlane key.
			if (planeRef.Count > 0)
			{
				featureNode.Properties["sketchPlane"] = planeRef;
			}
		}
		catch
		{
			// Not critical if extraction fails
		}
	}

	/// <summary>
	/// Extracts sketch constraints (geometric relationships) and dimensions (driving dimensions)
	/// </summary>
	private static void ExtractSketchConstraintsAndDimensions(
		FeatureTreeNode featureNode,
		ISketch sketch,
		IModelDoc2 modelDoc)
	{
		try
		{
			var constraintsList = new List<Dictionary<string, object?>>();
			var dimensionsList = new List<Dictionary<string, object?>>();

			// Extract Geometric Constraints (Sketch Relations)
			object[]? relations = null;
			try
			{
				var relationManager = ComInteropHelpers.SafeInvokeObject(sketch, "RelationManager");
				if (relationManager != null)
				{
					relations = ComInteropHelpers.SafeInvokeObject(relationManager, "GetRelations", 0) as object[]; // 0 = swAllRelations
				}
			}
			catch { }

			if (relations == null)
			{
				// Fallback: relation methods on the sketch itself
				try
				{
					relations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations") as object[];
				}
				catch
				{
					try
					{
						relations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations2") as object[];
					}
					catch { }
				}
			}

			if (relations != null)
			{
				int constraintIndex = 0;
				foreach (var rel in relations)
				{
					if (rel is ISketchRelation relation)
					{
						try
						{
							var constraintInfo = new Dictionary<string, object?>();
							// The index counts only sketch relations that were seen, including any
							// whose later steps failed, so stored indices can have gaps.
							constraintInfo["index"] = constraintIndex++;

							// Get constraint type
							var constraintType = ComInteropHelpers.SafeInvokeInt(relation, "GetRelationType");
							// The type falls back to GetType only when GetRelationType yields
							// nothing; the value is then named through the constraint type tables.
							if (constraintType == null)
							{
								constraintType = ComInteropHelpers.SafeInvokeInt(relation, "GetType");
							}
							if (constraintType.HasValue)
							{
								constraintInfo["type"] = constraintType.Value;
								constraintInfo["typeName"] = GetConstraintTypeName(constraintType.Value);
							}

							// Get constraint status
							var status = ComInteropHelpers.SafeInvokeInt(relation, "GetStatus");
							if (status.HasValue)
							{
								constraintInfo["status"] = status.Value;
								constraintInfo["statusName"] = GetRelationStatusName(status.Value);
							}

							// Get entities involved in this constraint (important for connectivity)
							var additionalEntities = ComInteropHelpers.SafeInvokeObject(relation, "GetEntities") as object[];
							if (additionalEntities != null && additionalEntities.Length > 0)
							{
								var entityList = new List<Dictionary<string, object?>>();
								int entityIndex = 0;
								foreach (var entity in additionalEntities)
								{
									if (entity != null)
									{
										var entityInfo = ExtractSketchEntityReference(entity, entityIndex++, modelDoc);
										if (entityInfo.Count > 0)
										{
											entityList.Add(entityInfo);
										}
									}
								}
								if (entityList.Count > 0)
								{
									constraintInfo["entities"] = entityList;
									constraintInfo["entityCount"] = entityList.Count;
								}
								
								// Also store entity types for quick reference
								try
								{
									var entityTypes = ComInteropHelpers.SafeInvokeObject(relation, "GetEntitiesType") as object[];
									if (entityTypes != null && entityTypes.Length > 0)
									{
										var typeNames = new List<string>();
										foreach (var et in entityTypes)
										{
											if (et != null)
											{
												var typeInt = Convert.ToInt32(et);
												var typeName = ComInteropHelpers.SelectTypeToName(typeInt);
												typeNames.Add(typeName);
											}
										}
										if (typeNames.Count > 0)
										{
											constraintInfo["entityTypes"] = typeNames;
										}
									}
								}
								catch { }
							}

							// For symmetric constraint, store the symmetry line
							if (constraintType == (int)swConstraintType_e.swConstraintType_SYMMETRIC)
							{
								try
								{
									var symmetryLine = ComInteropHelpers.SafeInvokeObject(relation, "GetSymmetryLine");
									if (symmetryLine != null)
									{
										var lineRef = ExtractSketchEntityReference(symmetryLine, -1, modelDoc);
										if (lineRef.Count > 0)
										{
											constraintInfo["symmetryLine"] = lineRef;
										}
									}
								}
								catch { }
							}

							constraintsList.Add(constraintInfo);
						}
						catch
						{
							// Continue extraction even if one constraint fails
						}
					}
				}
			}

			// Extract Dimensions
			try
			{
				var dimensions = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchDimensions") as object[];
				// An empty result is treated like null so the second method still gets a chance.
				if (dimensions == null || dimensions.Length == 0)
				{
					dimensions = ComInteropHelpers.SafeInvokeObject(sketch, "GetDimensions") as object[];
				}

				if (dimensions != null)
				{
					int dimensionIndex = 0;
					foreach (var obj in dimensions)
					{
						if (obj != null)
						{
							try
							{
								var dimInfo = new Dictionary<string, object?>();
								dimInfo["index"] = dimensionIndex++;

								// Get dimension name
								var dimName = ComInteropHelpers.SafeInvokeObject(obj, "GetNameForSelection") as string;
								if (!string.IsNullOrEmpty(dimName))
								{
									dimInfo["name"] = dimName;
									dimInfo["fullName"] = dimName;
								}

								// Get dimension value (in meters) - try GetSystemValue first (more reliable), then GetValue
								var dimValue = ComInteropHelpers.SafeInvokeDouble(obj, "GetSystemValue"); // Returns value in meters
								if (dimValue == null)
								{
									// Fallback to GetValue which may return display units
									dimValue = ComInteropHelpers.SafeInvokeDouble(obj, "GetValue");
								}
								if (dimValue != null)
								{
									dimInfo["valueMeters"] = dimValue.Value;
								}

								// Also get the display value (in current document units) for reference
								var displayValue = ComInteropHelpers.SafeInvokeDouble(obj, "GetValue");
								if (displayValue != null)
								{
									dimInfo["displayValue"] = displayValue.Value;
								}

								// Get dimension driven state
								var drivenState = ComInteropHelpers.SafeInvokeBool(obj, "DrivenState");
								if (drivenState != null)
								{
									dimInfo["isDriven"] = drivenState.Value;
								}

								// Get read-only state
								var readOnly = ComInteropHelpers.SafeInvokeBool(obj, "ReadOnly");
								if (readOnly != null)
								{
									dimInfo["isReadOnly"] = readOnly.Value;
								}

								// Get dimension type
								var dimType = ComInteropHelpers.SafeInvokeInt(obj, "GetType");
								if (dimType != null)
								{
									dimInfo["dimensionType"] = dimType.Value;
									dimInfo["dimensionTypeName"] = GetDimensionTypeName(dimType.Value);
								}

								// Extract persistent reference ID
								var dimRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, obj);
								if (!string.IsNullOrWhiteSpace(dimRefId))
								{
									dimInfo["persistentReferenceId"] = dimRefId;
								}

								// Get dimension tolerance if available
								try
								{
									var toleranceType = ComInteropHelpers.SafeInvokeInt(obj, "GetToleranceType");
									// A tolerance type of 0 means no tolerance, so no tolerance
									// keys are written for it.
									if (toleranceType != null && toleranceType.Value != 0) // 0 = no tolerance
									{
										dimInfo["toleranceType"] = toleranceType.Value;
										var tolMax = ComInteropHelpers.SafeInvokeDouble(obj, "GetTolMaxValue");
										var tolMin = ComInteropHelpers.SafeInvokeDouble(obj, "GetTolMinValue");
										if (tolMax != null) dimInfo["toleranceMax"] = tolMax.Value;
										if (tolMin != null) dimInfo["toleranceMin"] = tolMin.Value;
									}
								}
								catch { }

								// Get dimension location/position if available
								try
								{
									var textPoint = ComInteropHelpers.SafeInvokeObject(obj, "GetTextPoint") as double[];
									if (textPoint != null && textPoint.Length >= 2)
									{
										// A text point with only two values gets Z = 0.0 so the
										// position always has three parts.
										dimInfo["textPosition"] = new[] { textPoint[0], textPoint[1], textPoint.Length > 2 ? textPoint[2] : 0.0 };
									}
								}
								catch { }

								dimensionsList.Add(dimInfo);
							}
							catch
							{
								// Continue extraction even if one dimension fails
							}
						}
					}
				}
			}
			catch
			{
				// Not critical if dimension extraction fails
			}

			// Store constraints and dimensions in feature node properties
			if (constraintsList.Count > 0)
			{
				featureNode.Properties["constraints"] = constraintsList;
				featureNode.Properties["constraintCount"] = constraintsList.Count;
			}

			if (dimensionsList.Count > 0)
			{
				featureNode.Properties["dimensions"] = dimensionsList;
				featureNode.Properties["dimensionCount"] = dimensionsList.Count;
			}
		}
		catch
		{
			// Not critical if extraction fails
		}
	}

	/// <summary>
	/// Extracts a reference to a sketch entity (segment, point, etc.) for use in constraints/dimensions
	/// </summary>
	private static Dictionary<string, object?> ExtractSketchEntityReference(
		object entity,
		int index,
		IModelDoc2 modelDoc)
	{
		var entityRef = new Dictionary<string, object?>();

		try
		{
			// The symmetry line is passed with index -1 so it carries no position index.
			if (index >= 0)
			{
				entityRef["index"] = index;
			}

			string entityType = "Unknown";

			// Check if it's a sketch segment
			if (entity is ISketchSegment seg)
			{
				var segType = ComInteropHelpers.SafeInvokeInt(seg, "GetType");
				if (segType != null)
				{
					entityRef["segmentType"] = segType.Value;
					entityType = SketchSegmentTypeToName(segType.Value);
				}

				entityRef["entityType"] = "SketchSegment";
				entityRef["entityTypeName"] = entityType;

				// Get segment ID if available
				var segId = ComInteropHelpers.SafeInvokeInt(seg, "GetID");
				if (segId != null)
				{
					entityRef["segmentId"] = segId.Value;
				}

				// Get construction geometry flag
				var isConstruction = ComInteropHelpers.SafeInvokeBool(seg, "ConstructionGeometry");
				if (isConstruction != null)
				{
					entityRef["isConstruction"] = isConstruction.Value;
				}
			}
			// Check if it's a sketch point
			else if (entity is ISketchPoint point)
			{
				entityRef["entityType"] = "SketchPoint";
				entityRef["entityTypeName"] = "Point";
				try
				{
					entityRef["point"] = new[] { point.X, point.Y, point.Z };
				}
				catch { }
			}
			// Check if it's a sketch line
			else if (entity is ISketchLine)
			{
				entityRef["entityType"] = "SketchLine";
				entityRef["entityTypeName"] = "Line";
			}
			// Check if it's a sketch arc
			else if (entity is ISketchArc)
			{
				entityRef["entityType"] = "SketchArc";
				entityRef["entityTypeName"] = "Arc";
			}
			// Check if it's a model edge
			else if (entity is IEdge)
			{
				entityRef["entityType"] = "Edge";
				entityRef["entityTypeName"] = "ModelEdge";
			}
			// Check if it's a model face
			else if (entity is IFace2)
			{
				entityRef["entityType"] = "Face";
				entityRef["entityTypeName"] = "ModelFace";
			}
			// Check if it's a reference plane
			else if (entity is IRefPlane || (entity is IFeature feat && feat.GetTypeName2() == "RefPlane"))
			{
				entityRef["entityType"] = "Plane";
				entityRef["entityTypeName"] = "ReferencePlane";
			}

			// Extract persistent reference ID for external references
			var refId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, entity);
			if (!string.IsNullOrWhiteSpace(refId))
			{
				entityRef["persistentReferenceId"] = refId;
			}

			// Try to get name
			string? entityName = null;
			try
			{
				// The name is stored with the text after '@' removed, while selectionName below
				// keeps the full selection string.
				entityName = ComInteropHelpers.SafeInvokeObject(entity, "GetName") as string;
				if (string.IsNullOrEmpty(entityName))
				{
					entityName = ComInteropHelpers.SafeInvokeObject(entity, "GetNameForSelection") as string;
				}
				if (string.IsNullOrEmpty(entityName))
				{
					// Try GetEntityName for sketch entities
					try
					{
						entityName = modelDoc.GetEntityName(entity);
					}
					catch { }
				}
				// Clean up the name (remove @ suffix for sketch entities)
				if (!string.IsNullOrEmpty(entityName) && entityName.Contains("@"))
				{
					// Only the part before the first '@' is kept, so "Line1@Sketch1" becomes
					// "Line1".
					entityName = entityName.Split('@')[0];
				}
			}
			catch { }

			if (!string.IsNullOrEmpty(entityName))
			{
				entityRef["name"] = entityName;
			}

			// Try to get selection name (better for explicit selection)
			var selectionName = ComInteropHelpers.SafeInvokeObject(entity, "GetNameForSelection") as string;
			if (!string.IsNullOrEmpty(selectionName))
			{
				entityRef["selectionName"] = selectionName;
			}
		}
		catch
		{
			// Continue extraction even if one entity fails
		}

		return entityRef;
	}

	/// <summary>
	/// Gets the name of a sketch relation status
	/// </summary>
	private static string GetRelationStatusName(int status)
	{
		return status switch
		{
			0 => "Satisfied",
			1 => "NotSatisfied",
			2 => "Suppressed",
			3 => "Broken",
			4 => "Dangling",
			_ => $"Unknown({status})"
		};
	}

	/// <summary>
	/// Gets the name of a dimension type
	/// </summary>
	private static string GetDimensionTypeName(int type)
	{
		return type switch
		{
			0 => "Unknown",
			1 => "Linear",
			2 => "Angular",
			3 => "Radial",
			4 => "Diameter",
			5 => "Ordinate",
			6 => "Arc Length",
			7 => "Chamfer",
			_ => $"Type_{type}"
		};
	}

	/// <summary>
	/// Extracts sketch connectivity information using contours and loops
	/// </summary>
	private static void ExtractSketchConnectivity(FeatureTreeNode featureNode, ISketch sketch, IModelDoc2 modelDoc)
	{
		try
		{
			// Method 1: Use GetSketchContours() - returns contours which are closed loops
			object[]? contours = null;
			try
			{
				contours = sketch.GetSketchContours() as object[];
			}
			catch
			{
				// Fallback: Try GetSketchContours via ComInteropHelpers
				try
				{
					contours = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchContours") as object[];
				}
				catch { }
			}

			// Method 2: If GetSketchContours doesn't work, try GetContours
			if (contours == null || contours.Length == 0)
			{
				try
				{
					contours = ComInteropHelpers.SafeInvokeObject(sketch, "GetContours") as object[];
				}
				catch { }
			}

			// Method 3: Try GetProfile (alternative method)
			if (contours == null || contours.Length == 0)
			{
				try
				{
					contours = ComInteropHelpers.SafeInvokeObject(sketch, "GetProfiles") as object[];
				}
				catch
				{
					try
					{
						contours = ComInteropHelpers.SafeInvokeObject(sketch, "GetProfile") as object[];
					}
					catch { }
				}
			}

			if (contours != null && contours.Length > 0)
			{
				var contourList = new List<Dictionary<string, object?>>();

				// Map segments to get indices
				object[]? allSegments = sketch.GetSketchSegments() as object[];
				var segmentToIndex = new Dictionary<object, int>();
				if (allSegments != null)
				{
					for (int i = 0; i < allSegments.Length; i++)
					{
						if (allSegments[i] != null)
						{
							segmentToIndex[allSegments[i]] = i;
						}
					}
				}

				// Process each contour
				for (int i = 0; i < contours.Length; i++)
				{
					try
					{
						var contour = contours[i];
						if (contour == null) continue;

						var contourInfo = new Dictionary<string, object?>
						{
							["index"] = i,
						};

						// Check if contour is closed
						try
						{
							var isClosed = ComInteropHelpers.SafeInvokeBool(contour, "IsClosed");
							if (isClosed != null)
							{
								contourInfo["isClosed"] = isClosed.Value;
							}
						}
						catch { }

						// Get segments in this contour
						var segments = ComInteropHelpers.SafeInvokeObject(contour, "GetSketchSegments") as object[];
						if (segments != null && segments.Length > 0)
						{
							var segmentList = new List<Dictionary<string, object?>>();
							
							foreach (var segment in segments)
							{
								if (segment != null)
								{
									var segInfo = new Dictionary<string, object?>();

									// Get segment name
									try
									{
										var segName = ComInteropHelpers.SafeInvokeObject(segment, "GetName") as string;
										if (!string.IsNullOrEmpty(segName))
										{
											segInfo["name"] = segName;
										}
									}
									catch { }

									// Get segment type
									try
									{
										var segType = ComInteropHelpers.SafeInvokeInt(segment, "GetType");
										if (segType != null)
										{
											segInfo["type"] = segType.Value;
											segInfo["typeName"] = SketchSegmentTypeToName(segType.Value);
										}
									}
									catch { }

									// Get segment ID
									try
									{
										var segId = ComInteropHelpers.SafeInvokeInt(segment, "GetID");
										if (segId != null)
										{
											segInfo["segmentId"] = segId.Value;
										}
									}
									catch { }

									// Get segment index in main sketch
									if (segmentToIndex.TryGetValue(segment, out int segIndex))
									{
										segInfo["segmentIndex"] = segIndex;
									}

									// Extract persistent reference ID
									var segRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, segment);
									if (!string.IsNullOrWhiteSpace(segRefId))
									{
										segInfo["persistentReferenceId"] = segRefId;
									}

									if (segInfo.Count > 0)
									{
										segmentList.Add(segInfo);
									}
								}
							}

							if (segmentList.Count > 0)
							{
								contourInfo["segments"] = segmentList;
								contourInfo["segmentCount"] = segmentList.Count;
							}
						}

						// Determine if this is an outer (first) or inner (subsequent) loop
						// First contour is typically the outer boundary, others are holes
						contourInfo["isOuter"] = i == 0;

						contourList.Add(contourInfo);
					}
					catch
					{
						// Continue processing other contours
					}
				}

				if (contourList.Count > 0)
				{
					featureNode.Properties["contours"] = contourList;
					featureNode.Properties["contourCount"] = contourList.Count;
					// Also store as closedLoops for clarity
					featureNode.Properties["closedLoops"] = contourList;
					featureNode.Properties["loopCount"] = contourList.Count;
				}
			}
		}
		catch
		{
			// Not critical if connectivity extraction fails
		}
	}

	/// <summary>
	/// Extracts sketch constraint status (fully defined, under-defined, etc.)
	/// </summary>
	private static void ExtractSketchConstraintStatus(FeatureTreeNode featureNode, ISketch sketch, IModelDoc2 modelDoc)
	{
		try
		{
			// Get constraint solver status
			// This can indicate if sketch is fully defined, under-defined, etc.
			var solver = ComInteropHelpers.SafeInvokeInt(sketch, "GetSolver");
			if (solver != null)
			{
				featureNode.Properties["constraintStatus"] = solver.Value;
				featureNode.Properties["constraintStatusName"] = GetConstraintStatusName(solver.Value);
			}
		}
		catch
		{
			// Not critical if status extraction fails
		}
	}

	/// <summary>
	/// Populates sketch entities (lines, arcs, circles, etc.) as child nodes
	/// </summary>
	private static void PopulateSketchEntities(FeatureTreeNode featureNode, ISketch sketch, IModelDoc2 modelDoc, ref int nodeCounter)
	{
		featureNode.Properties["isSketch"] = true;

		var entitiesFolder = new FeatureTreeNode
		{
			Id = $"node_{nodeCounter++}",
			Name = "__Entities",
			NodeType = "Folder",
			TypeName = "Entities",
			Properties = new Dictionary<string, object?>
			{
				["isSynthetic"] = true
			}
		};

		var children = new List<FeatureTreeNode>();

		// 1. Extract Segments (Lines, Arcs, Splines)
		try
		{
			object[]? segments = sketch.GetSketchSegments() as object[];
			if (segments != null)
			{
				// sketchSegmentCount counts every array entry, while child nodes are made only for
				// entries that are sketch segments; the i in each name and index still follows the
				// raw array position.
				featureNode.Properties["sketchSegmentCount"] = segments.Length;
				for (int i = 0; i < segments.Length; i++)
				{
					if (segments[i] is ISketchSegment seg)
					{
						var segNode = new FeatureTreeNode
						{
							Id = $"node_{nodeCounter++}",
							Name = $"Segment[{i}]",
							NodeType = "Entity",
							TypeName = "SketchSegment"
						};
						var segProps = segNode.Properties;
						segProps["isSynthetic"] = true;
						segProps["index"] = i;

						// Construction status
						try
						{
							var isConstruction = ComInteropHelpers.SafeInvokeBool(seg, "ConstructionGeometry") ??
												 ComInteropHelpers.SafeInvokeBool(seg, "IsConstructionGeometry");
							if (isConstruction != null) segProps["isConstruction"] = isConstruction.Value;
						}
						catch { }

						// Basic properties
						var type = ComInteropHelpers.SafeInvokeInt(seg, "GetType");
						if (type != null)
						{
							segProps["segmentType"] = type.Value;
							segProps["segmentTypeName"] = SketchSegmentTypeToName(type.Value);

							// Try to construct a sensible name for the segment.
							// Prefer the model's name; otherwise synthesize from type and position, and
							// include the parent sketch name for context.
							string? entityName = null;
							try
							{
								entityName = ComInteropHelpers.SafeInvokeObject(seg, "GetName") as string;
								if (string.IsNullOrEmpty(entityName))
								{
									entityName = ComInteropHelpers.SafeInvokeObject(seg, "GetNameForSelection") as string;
								}
								if (string.IsNullOrEmpty(entityName))
								{
									// Fallback to ModelDoc2 helper
									try
									{
										entityName = modelDoc.GetEntityName(seg);
									}
									catch { }
								}
							}
							catch { }

							if (string.IsNullOrEmpty(entityName))
							{
								// A generated name is only used when all three lookups come back
								// empty; it is built from the type name and the one-based array
								// position, for example "Arc3@Sketch2" for index 2.
								var parentName = featureNode.Name ?? "";
								var typeName = SketchSegmentTypeToName(type.Value);
								var suggested = $"{typeName}{i + 1}";
								if (!string.IsNullOrEmpty(parentName))
								{
									suggested = $"{suggested}@{parentName}";
								}
								entityName = suggested;
							}

							segNode.Name = entityName;
							
							// For Text segments (swSketchTEXT = 4), extract text content
							// Only extract if type is explicitly Text, not based on name matching
							if (type.Value == (int)swSketchSegments_e.swSketchTEXT)
							{
								try
								{
									var textContent = ComInteropHelpers.SafeInvokeObject(seg, "GetText") as string;
									if (!string.IsNullOrEmpty(textContent))
									{
										segProps["textContent"] = textContent;
										// Also store in sketch-level properties for easy access
										featureNode.Properties["hasText"] = true;
										if (!featureNode.Properties.ContainsKey("textLabels"))
										{
											featureNode.Properties["textLabels"] = new List<string>();
										}
										// If something other than a string list is already under
										// textLabels, the cast gives null and the label is skipped
										// without error.
										var textLabels = featureNode.Properties["textLabels"] as List<string>;
										textLabels?.Add(textContent);
									}
								}
								catch { }
							}
						}

						// Geometry details - extract actual coordinates
						try
						{
							var len = ComInteropHelpers.SafeInvokeDouble(seg, "GetLength");
							if (len != null) segProps["length"] = len.Value;
						}
						catch { }
						
						// Extract start and end points for all segment types
						try
						{
							// The start and end points are read through ArrayData, and only arrays
							// with at least three values are stored, so a partial point array is
							// dropped rather than padded.
							var startPt = ComInteropHelpers.SafeInvokeObject(seg, "GetStartPoint2");
							var endPt = ComInteropHelpers.SafeInvokeObject(seg, "GetEndPoint2");
							
							if (startPt != null)
							{
								var startData = ComInteropHelpers.SafeInvokeObject(startPt, "ArrayData") as double[];
								if (startData != null && startData.Length >= 3)
								{
									segProps["startPoint"] = new[] { startData[0], startData[1], startData[2] };
								}
							}
							if (endPt != null)
							{
								var endData = ComInteropHelpers.SafeInvokeObject(endPt, "ArrayData") as double[];
								if (endData != null && endData.Length >= 3)
								{
									segProps["endPoint"] = new[] { endData[0], endData[1], endData[2] };
								}
							}
						}
						catch { }
						
						// Extract type-specific geometry
						if (type != null)
						{
							// These helpers run after the generic start and end points, so line
							// and arc endpoint values from the sketch points overwrite the
							// ArrayData values read above.
							var segType = type.Value;
							
							// For Lines (swSketchLINE = 0)
							if (segType == (int)swSketchSegments_e.swSketchLINE)
							{
								ExtractLineGeometry(seg, segNode);
							}
							// For Arcs (swSketchARC = 1)
							else if (segType == (int)swSketchSegments_e.swSketchARC)
							{
								ExtractArcGeometry(seg, segNode);
							}
							// For Splines (swSketchSPLINE = 3)
							else if (segType == (int)swSketchSegments_e.swSketchSPLINE)
							{
								ExtractSplineGeometry(seg, segNode);
							}
							// For Ellipses (swSketchELLIPSE = 2)
							else if (segType == (int)swSketchSegments_e.swSketchELLIPSE)
							{
								ExtractEllipseGeometry(seg, segNode);
							}
						}
						
						// For Circles (arcs that are full circles), extract center point and radius
						// Note: SolidWorks stores circles as arcs (swSketchARC = 1)
						// We already extracted start/end points above, now add center and radius
						if (type != null && (type.Value == (int)swSketchSegments_e.swSketchARC ||
											 type.Value == (int)swSketchSegments_e.swSketchELLIPSE ||
											 type.Value == (int)swSketchSegments_e.swSketchELLIPSE ||
											 type.Value == (int)swSketchSegments_e.swSketchTEXT))
						{
							// Extract center point for arcs (circles) and ellipses
							try
							{
								// For arcs and ellipses these keys may already be set by the
								// type-specific extractor above, and a value returned here
								// overwrites them.
								var centerData = ComInteropHelpers.SafeInvokeObject(seg, "GetCenterPoint2") as double[];
								if (centerData != null && centerData.Length >= 3)
								{
									segProps["centerPoint"] = new[] { centerData[0], centerData[1], centerData[2] };
								}
							}
							catch { }

							// Extract radius for arcs (circles) and ellipses
							try
							{
								var radius = ComInteropHelpers.SafeInvokeDouble(seg, "GetRadius");
								if (radius != null)
								{
									segProps["radius"] = radius.Value;
								}
							}
							catch { }
							
							// Extract start/end angles for arcs and ellipses
							if (type.Value == (int)swSketchSegments_e.swSketchARC ||
								type.Value == (int)swSketchSegments_e.swSketchELLIPSE)
							{
								try
								{
									var startAngle = ComInteropHelpers.SafeInvokeDouble(seg, "GetStartAngle");
									var endAngle = ComInteropHelpers.SafeInvokeDouble(seg, "GetEndAngle");
									if (startAngle != null)
									{
										segProps["startAngle"] = startAngle.Value;
									}
									if (endAngle != null)
									{
										segProps["endAngle"] = endAngle.Value;
									}
								}
								catch { }
							}
						}

						// Extract persistent reference ID for this sketch entity
						var segRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, seg);
						if (!string.IsNullOrWhiteSpace(segRefId))
						{
							segNode.PersistentReferenceId = segRefId;
						}

						// Extract individual relationships for this sketch entity
						ExtractEntityRelationships(segNode, seg, sketch, modelDoc);

						// Extract individual dimensions for this sketch entity
						ExtractEntityDimensions(segNode, seg, sketch, modelDoc);

						// Extract additional properties for this sketch entity
						if (type != null)
						{
							// This runs last because the angle, orientation and sweep are worked
							// out from the startPoint, endPoint, startAngle and endAngle already
							// stored on the node.
							ExtractEntityAdditionalProperties(segNode, seg, type.Value);
						}

						children.Add(segNode);
					}
				}
			}
		}
		catch { }

		// 2. Extract Vertices (Points)
		try
		{
			object[]? vertices = null;
			try
			{
				vertices = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchPoints") as object[];
			}
			catch { }
			if (vertices == null)
			{
				// The typed call is used only when the late-bound one yields null; if it throws,
				// the whole point step is left out.
				vertices = sketch.GetSketchPoints2() as object[];
			}
			if (vertices != null)
			{
				// sketchPointCount is the raw array length, including any entries that are not
				// sketch points and so get no child node.
				featureNode.Properties["sketchPointCount"] = vertices.Length;
				for (int i = 0; i < vertices.Length; i++)
				{
					if (vertices[i] is ISketchPoint pt)
					{
						// Try to get point name - Points are also named like Lines (e.g., "Point1@Sketch1")
						string? pointName = null;
						try
						{
							pointName = ComInteropHelpers.SafeInvokeObject(pt, "GetName") as string;
							if (string.IsNullOrEmpty(pointName))
							{
								pointName = ComInteropHelpers.SafeInvokeObject(pt, "GetNameForSelection") as string;
							}
							if (string.IsNullOrEmpty(pointName))
							{
								// Try to get entity name via ModelDoc2 helper
								try
								{
									pointName = modelDoc.GetEntityName(pt);
								}
								catch { }
							}
						}
						catch { }

						// Fall back to a synthesized name; otherwise remove the @ suffix
						if (string.IsNullOrEmpty(pointName))
						{
							// Generated point names use the one-based array position, so index 0
							// gives "Point1"; only names taken from the model have the text after
							// '@' cut off.
							pointName = $"Point{i + 1}";
						}
						else if (pointName.Contains("@"))
						{
							pointName = pointName.Split('@')[0];
						}

						var ptNode = new FeatureTreeNode
						{
							Id = $"node_{nodeCounter++}",
							Name = pointName,
							NodeType = "Entity",
							TypeName = "SketchPoint"
						};
						var ptProps = ptNode.Properties;
						ptProps["isSynthetic"] = true;
						ptProps["index"] = i;

						try
						{
							var isFixed = ComInteropHelpers.SafeInvokeBool(pt, "IsFixed");
							if (isFixed != null) ptProps["isFixed"] = isFixed.Value;
						}
						catch { }

						try
						{
							ptProps["point"] = new[] { pt.X, pt.Y, pt.Z };
						}
						catch { }

						// Extract persistent reference ID for this sketch point
						var ptRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, pt);
						if (!string.IsNullOrWhiteSpace(ptRefId))
						{
							ptNode.PersistentReferenceId = ptRefId;
						}

						// Extract relationships and dimensions for sketch points too
						ExtractEntityRelationships(ptNode, pt, sketch, modelDoc);
						ExtractEntityDimensions(ptNode, pt, sketch, modelDoc);

						children.Add(ptNode);
					}
				}
			}
		}
		catch { }

		// 3. Extract Relations (Geometric Relationships)
		try
		{
			// The count here comes from the sketch-level relation methods only and can differ from
			// constraintCount, which prefers the RelationManager list.
			var relations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations") as object[];
			if (relations == null)
			{
				relations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations2") as object[];
			}
			if (relations != null)
			{
				featureNode.Properties["sketchRelationCount"] = relations.Length;
			}
		}
		catch { }

		if (children.Count > 0)
		{
			entitiesFolder.Children = children;
			featureNode.Children ??= new List<FeatureTreeNode>();
			// The Entities folder is added only when there is at least one child; its node id is
			// taken first, so it numbers before every entity node.
			featureNode.Children.Add(entitiesFolder);
		}
	}

	/// <summary>
	/// Gets the name of a sketch constraint (relation) type
	/// </summary>
	private static string GetConstraintTypeName(int type)
	{
		try
		{
			var constraintType = (swConstraintType_e)type;
			// Enum values in this map win over the numeric table below; anything not listed here,
			// or a failed cast, falls back to the number-keyed names.
			return constraintType switch
			{
				swConstraintType_e.swConstraintType_COINCIDENT => "Coincident",
				swConstraintType_e.swConstraintType_HORIZONTAL => "Horizontal",
				swConstraintType_e.swConstraintType_VERTICAL => "Vertical",
				swConstraintType_e.swConstraintType_PARALLEL => "Parallel",
				swConstraintType_e.swConstraintType_PERPENDICULAR => "Perpendicular",
				swConstraintType_e.swConstraintType_TANGENT => "Tangent",
				swConstraintType_e.swConstraintType_COLINEAR => "Collinear",
				swConstraintType_e.swConstraintType_CONCENTRIC => "Concentric",
				swConstraintType_e.swConstraintType_SYMMETRIC => "Symmetric",
				swConstraintType_e.swConstraintType_SAMELENGTH => "Equal/Same Length",
				swConstraintType_e.swConstraintType_MERGEPOINTS => "Merge Points",
				_ => GetConstraintTypeNameFallback(type)
			};
		}
		catch
		{
			return GetConstraintTypeNameFallback(type);
		}
	}

	/// <summary>
	/// Gets the name of a constraint type from its numeric value
	/// </summary>
	private static string GetConstraintTypeNameFallback(int type)
	{
		return type switch
		{
			0 => "InvalidCType",
			1 => "Distance",
			2 => "Angle",
			3 => "Radius",
			4 => "Horizontal",
			5 => "Vertical",
			6 => "Tangent",
			7 => "Parallel",
			8 => "Perpendicular",
			9 => "Coincident",
			10 => "Concentric",
			11 => "Symmetric",
			12 => "At Middle",
			13 => "At Intersection",
			14 => "Same Length",
			15 => "Diameter",
			16 => "Offset Edge",
			17 => "Fixed",
			18 => "Arc Angle 90",
			19 => "Arc Angle 180",
			20 => "Arc Angle 270",
			21 => "Arc Angle Top",
			22 => "Arc Angle Bottom",
			23 => "Arc Angle Left",
			24 => "Arc Angle Right",
			25 => "Horizontal Points",
			26 => "Vertical Points",
			27 => "Collinear",
			28 => "Coradial",
			29 => "Snap Grid",
			30 => "Snap Length",
			31 => "Snap Angle",
			32 => "Use Edge",
			33 => "Ellipse Angle 90",
			34 => "Ellipse Angle 180",
			35 => "Ellipse Angle 270",
			36 => "Ellipse Angle Top",
			37 => "Ellipse Angle Bottom",
			38 => "Ellipse Angle Left",
			39 => "Ellipse Angle Right",
			40 => "At Pierce",
			41 => "Double Distance",
			42 => "Merge Points",
			43 => "Angle 3P",
			44 => "Arc Length",
			45 => "Normal",
			46 => "Normal Points",
			47 => "Sketch Offset",
			48 => "Along X",
			49 => "Along Y",
			50 => "Along Z",
			51 => "Along X Points",
			52 => "Along Y Points",
			53 => "Along Z Points",
			54 => "Parallel YZ",
			55 => "Parallel ZX",
			56 => "Intersection",
			57 => "Patterned",
			58 => "ISO by Point",
			59 => "Same Iso Param",
			60 => "Fit Spline",
			61 => "Equal Curvature",
			62 => "Equal Tangent",
			63 => "Tangent Face",
			64 => "Along X 3D",
			65 => "Along Y 3D",
			66 => "Along X Points 3D",
			67 => "Along Y Points 3D",
			68 => "Traction",
			69 => "Belt Traction",
			70 => "Block Fixed Lock",
			71 => "Block Normal Lock",
			72 => "Block Rotate Lock",
			73 => "Fake Slot Constraint",
			74 => "Fixed Slot",
			75 => "Same Slots",
			76 => "Linear Pattern Count",
			77 => "Circular Pattern Count",
			78 => "Radial Offset",
			79 => "Planar Offset",
			80 => "Equal Curvature 3D Align",
			81 => "Flange Face Distance",
			82 => "Conic Rho",
			83 => "C3 Touch",
			84 => "Double Angle",
			85 => "Same Curve Length",
			_ => $"Unknown({type})"
		};
	}

	/// <summary>
	/// Gets the name of a constraint status
	/// </summary>
	private static string GetConstraintStatusName(int status)
	{
		return status switch
		{
			0 => "FullyDefined",
			1 => "UnderDefined",
			2 => "OverDefined",
			3 => "CannotSolve",
			_ => $"Unknown({status})"
		};
	}

	/// <summary>
	/// Converts a sketch segment type to its name
	/// </summary>
	private static string SketchSegmentTypeToName(int segmentType)
	{
		return segmentType switch
		{
			0 => "Line",              // swSketchLINE
			1 => "Arc",               // swSketchARC
			2 => "Ellipse",           // swSketchELLIPSE
			3 => "Spline",           // swSketchSPLINE
			4 => "Text",             // swSketchTEXT
			_ => $"SegmentType_{segmentType}"
		};
	}

	/// <summary>
	/// Extracts geometry properties for line segments
	/// </summary>
	private static void ExtractLineGeometry(ISketchSegment seg, FeatureTreeNode segNode)
	{
		try
		{
			// Try to get line-specific properties
			if (seg is ISketchLine line)
			{
				// Get start and end points
				try
				{
					var startPt = line.GetStartPoint2() as ISketchPoint;
					var endPt = line.GetEndPoint2() as ISketchPoint;

					if (startPt != null)
					{
						segNode.Properties["startPoint"] = new[] { startPt.X, startPt.Y, startPt.Z };
					}
					if (endPt != null)
					{
						segNode.Properties["endPoint"] = new[] { endPt.X, endPt.Y, endPt.Z };
					}
				}
				catch { }
			}

			// Try GetCurve for more detailed info
			if (!segNode.Properties.ContainsKey("startPoint"))
			{
				try
				{
					var curve = seg.GetCurve();
					if (curve != null)
					{
						// LineParams: [originX, originY, originZ, directionX, directionY, directionZ, ...]
						var paramsObj = ComInteropHelpers.SafeInvokeObject(curve, "LineParams") as double[];
						if (paramsObj != null && paramsObj.Length >= 6)
						{
							segNode.Properties["lineOrigin"] = new[] { paramsObj[0], paramsObj[1], paramsObj[2] };
							segNode.Properties["direction"] = new[] { paramsObj[3], paramsObj[4], paramsObj[5] };
						}
					}
				}
				catch { }
			}
		}
		catch { }
	}

	/// <summary>
	/// Extracts geometry properties for arc segments
	/// </summary>
	private static void ExtractArcGeometry(ISketchSegment seg, FeatureTreeNode segNode)
	{
		try
		{
			// Try to get arc-specific properties
			if (seg is ISketchArc arc)
			{
				// Get center point
				try
				{
					var centerPt = arc.GetCenterPoint2() as ISketchPoint;
					
					if (centerPt != null)
					{
						segNode.Properties["centerPoint"] = new[] { centerPt.X, centerPt.Y, centerPt.Z };
					}

					// Get start and end points
					var startPt = arc.GetStartPoint2() as ISketchPoint;
					var endPt = arc.GetEndPoint2() as ISketchPoint;
					
					if (startPt != null)
					{
						segNode.Properties["startPoint"] = new[] { startPt.X, startPt.Y, startPt.Z };
					}
					if (endPt != null)
					{
						segNode.Properties["endPoint"] = new[] { endPt.X, endPt.Y, endPt.Z };
					}

					// Get radius
					var radius = ComInteropHelpers.SafeInvokeDouble(arc, "GetRadius");
					if (radius != null)
					{
						segNode.Properties["radius"] = radius.Value;
					}
				}
				catch { }

				// Try to get angles
				try
				{
					var startAngle = ComInteropHelpers.SafeInvokeDouble(arc, "GetStartAngle");
					var endAngle = ComInteropHelpers.SafeInvokeDouble(arc, "GetEndAngle");
					
					if (startAngle != null)
					{
						segNode.Properties["startAngle"] = startAngle.Value;
					}
					if (endAngle != null)
					{
						segNode.Properties["endAngle"] = endAngle.Value;
					}
				}
				catch { }
			}

			// Try GetCurve for more detailed info
			if (!segNode.Properties.ContainsKey("centerPoint"))
			{
				try
				{
					var curve = seg.GetCurve();
					if (curve != null)
					{
						// CircleParams: [centerX, centerY, centerZ, axisX, axisY, axisZ, radius, ...]
						var paramsObj = ComInteropHelpers.SafeInvokeObject(curve, "CircleParams") as double[];
						if (paramsObj != null && paramsObj.Length >= 7)
						{
							segNode.Properties["centerPoint"] = new[] { paramsObj[0], paramsObj[1], paramsObj[2] };
							segNode.Properties["axisVector"] = new[] { paramsObj[3], paramsObj[4], paramsObj[5] };
							segNode.Properties["radius"] = paramsObj[6];
						}
					}
				}
				catch { }
			}

			// Determine if it's a full circle (start and end points coincide)
			if (segNode.Properties.ContainsKey("startPoint") && segNode.Properties.ContainsKey("endPoint"))
			{
				var startPt = segNode.Properties["startPoint"] as double[];
				var endPt = segNode.Properties["endPoint"] as double[];
				if (startPt != null && endPt != null && startPt.Length >= 3 && endPt.Length >= 3)
				{
					// Check if start and end points are the same (full circle)
					var distance = Math.Sqrt(
						Math.Pow(startPt[0] - endPt[0], 2) +
						Math.Pow(startPt[1] - endPt[1], 2) +
						Math.Pow(startPt[2] - endPt[2], 2));
					
					// Start and end closer than 1e-10 model units count as coincident, so an arc
					// whose endpoints meet is flagged as a full circle; any measurable gap, even
					// 1e-9, leaves it false.
					segNode.Properties["isFullCircle"] = distance < 0.0000000001; // Very small threshold for floating point
				}
			}
		}
		catch { }
	}

	/// <summary>
	/// Extracts geometry properties for spline segments
	/// </summary>
	private static void ExtractSplineGeometry(ISketchSegment seg, FeatureTreeNode segNode)
	{
		try
		{
			// Try to get spline-specific properties
			if (seg is ISketchSpline spline)
			{
				// Get control points
				try
				{
					var pointsObj = spline.GetPoints2() as object[];
					if (pointsObj != null && pointsObj.Length > 0)
					{
						var pointsList = new List<double[]>();
						foreach (var pt in pointsObj)
						{
							if (pt is ISketchPoint sketchPt)
							{
								pointsList.Add(new[] { sketchPt.X, sketchPt.Y, sketchPt.Z });
							}
						}
						if (pointsList.Count > 0)
						{
							segNode.Properties["controlPoints"] = pointsList;
							segNode.Properties["controlPointCount"] = pointsList.Count;
						}
					}
				}
				catch { }

				// Check if spline is closed
				try
				{
					var isClosed = ComInteropHelpers.SafeInvokeBool(spline, "IsClosed");
					if (isClosed != null)
					{
						segNode.Properties["isClosed"] = isClosed.Value;
					}
				}
				catch { }
			}

			// Try GetCurve for BCurve parameters
			if (!segNode.Properties.ContainsKey("controlPoints"))
			{
				try
				{
					var curve = seg.GetCurve();
					if (curve != null)
					{
						// Read as: [dimension, order, numPoints, closed, controlPoints...]
						var paramsObj = ComInteropHelpers.SafeInvokeObject(curve, "GetBCurveParams5", false, false, false, null, null, null) as double[];
						// An array of 10 or fewer values cannot hold the four header values plus
						// any control points, so the older GetBCurveParams call is tried in that
						// case as well as when the first call returns nothing.
						if (paramsObj == null || paramsObj.Length <= 10)
						{
							paramsObj = ComInteropHelpers.SafeInvokeObject(curve, "GetBCurveParams", false) as double[];
						}
						if (paramsObj != null && paramsObj.Length > 10)
						{
							// The header values come back as doubles and are truncated to
							// integers.
							int dimension = (int)paramsObj[0];
							int order = (int)paramsObj[1];
							int numPoints = (int)paramsObj[2];
							// Any positive value in the closed slot counts as closed.
							bool isClosed = paramsObj[3] > 0;
							
							segNode.Properties["splineDimension"] = dimension;
							segNode.Properties["splineOrder"] = order;
							segNode.Properties["isClosed"] = isClosed;
							
							// Extract control points
							var pointsList = new List<double[]>();
							int startIdx = 4; // After [dimension, order, numPoints, closed]
							for (int i = 0; i < numPoints && startIdx + 1 < paramsObj.Length; i++)
							{
								// A 2D spline keeps a Z of 0.0 here, since only dimension 3 reads
								// a third value at this stride.
								pointsList.Add(new[] { paramsObj[startIdx], paramsObj[startIdx + 1], dimension == 3 && startIdx + 2 < paramsObj.Length ? paramsObj[startIdx + 2] : 0.0 });
								startIdx += dimension;
							}
							if (pointsList.Count > 0)
							{
								segNode.Properties["controlPoints"] = pointsList;
								segNode.Properties["controlPointCount"] = pointsList.Count;
							}
						}
					}
				}
				catch { }
			}
		}
		catch { }
	}

	/// <summary>
	/// Extracts geometry properties for ellipse segments
	/// </summary>
	private static void ExtractEllipseGeometry(ISketchSegment seg, FeatureTreeNode segNode)
	{
		try
		{
			// Try to get ellipse-specific properties
			if (seg is ISketchEllipse ellipse)
			{
				try
				{
					// Get center point
					var centerPt = ellipse.GetCenterPoint2() as ISketchPoint;
					
					if (centerPt != null)
					{
						segNode.Properties["centerPoint"] = new[] { centerPt.X, centerPt.Y, centerPt.Z };
					}

					// Try GetMajorRadius and GetMinorRadius
					var majorRadius = ComInteropHelpers.SafeInvokeDouble(ellipse, "GetMajorRadius");
					var minorRadius = ComInteropHelpers.SafeInvokeDouble(ellipse, "GetMinorRadius");
					
					if (majorRadius != null)
					{
						segNode.Properties["majorRadius"] = majorRadius.Value;
					}
					if (minorRadius != null)
					{
						segNode.Properties["minorRadius"] = minorRadius.Value;
					}
					
					// Try to get major axis point
					var majorPt = ellipse.GetMajorPoint() as ISketchPoint;
					// The major axis point is stored only when a center was also read, so a
					// consumer can take it for granted that a center is present whenever this is
					// present.
					if (majorPt != null && centerPt != null)
					{
						segNode.Properties["majorAxisPoint"] = new[] { majorPt.X, majorPt.Y, majorPt.Z };
					}
				}
				catch { }
			}

			// Try GetCurve for ellipse parameters
			if (!segNode.Properties.ContainsKey("centerPoint"))
			{
				try
				{
					var curve = seg.GetCurve();
					if (curve != null)
					{
						// EllipseParams returns: [centerX, centerY, centerZ, majorAxisX, majorAxisY, majorAxisZ, minorAxisX, minorAxisY, minorAxisZ, majorRadius, minorRadius]
						var paramsObj = ComInteropHelpers.SafeInvokeObject(curve, "EllipseParams") as double[];
						if (paramsObj != null && paramsObj.Length >= 11)
						{
							segNode.Properties["centerPoint"] = new[] { paramsObj[0], paramsObj[1], paramsObj[2] };
							segNode.Properties["majorAxis"] = new[] { paramsObj[3], paramsObj[4], paramsObj[5] };
							segNode.Properties["minorAxis"] = new[] { paramsObj[6], paramsObj[7], paramsObj[8] };
							segNode.Properties["majorRadius"] = paramsObj[9];
							segNode.Properties["minorRadius"] = paramsObj[10];
						}
					}
				}
				catch { }
			}
		}
		catch { }
	}

	/// <summary>
	/// Extracts relationships for a specific sketch entity (segment or point)
	/// </summary>
	private static void ExtractEntityRelationships(
		FeatureTreeNode entityNode,
		object entity,
		ISketch sketch,
		IModelDoc2 modelDoc)
	{
		try
		{
			var relationshipsList = new List<Dictionary<string, object?>>();

			// Get all relations for this entity - use RelationManager to get all relations
			object[]? allRelations = null;
			try
			{
				var relationManager = ComInteropHelpers.SafeInvokeObject(sketch, "RelationManager");
				if (relationManager != null)
				{
					allRelations = ComInteropHelpers.SafeInvokeObject(relationManager, "GetRelations", 0) as object[]; // 0 = swAllRelations
				}
			}
			catch { }

			if (allRelations == null)
			{
				// Fallback to sketch methods
				try
				{
					allRelations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations") as object[];
				}
				catch
				{
					try
					{
						allRelations = ComInteropHelpers.SafeInvokeObject(sketch, "GetRelations2") as object[];
					}
					catch { }
				}
			}

			if (allRelations != null)
			{
				// Filter relations that involve this specific entity
				foreach (var rel in allRelations)
				{
					if (rel is ISketchRelation relation)
					{
						try
						{
							// Check if this entity is involved in this relation
							var relEntities = ComInteropHelpers.SafeInvokeObject(relation, "GetEntities") as object[];
							if (relEntities != null)
							{
								bool involvesThisEntity = false;
								foreach (var relEntity in relEntities)
								{
									if (relEntity != null)
									{
										// Compare objects - they should be the same COM object reference
										if (relEntity == entity)
										{
											involvesThisEntity = true;
											break;
										}
										
										// Alternative: compare persistent reference IDs
										var relEntityRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, relEntity);
										// The entity's own ID is looked up again for every related
										// entity of every relation, so the cost grows with
										// relation count times entity count.
										var entityRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, entity);
										if (!string.IsNullOrWhiteSpace(relEntityRefId) && !string.IsNullOrWhiteSpace(entityRefId) &&
											relEntityRefId == entityRefId)
										{
											involvesThisEntity = true;
											break;
										}
									}
								}

								if (involvesThisEntity)
								{
									var relInfo = new Dictionary<string, object?>();

									// Get relation type
									var relType = ComInteropHelpers.SafeInvokeInt(relation, "GetRelationType");
									if (relType == null)
									{
										relType = ComInteropHelpers.SafeInvokeInt(relation, "GetType");
									}
									if (relType != null)
									{
										relInfo["type"] = relType.Value;
										relInfo["typeName"] = GetConstraintTypeName(relType.Value);
									}

									// Get relation status
									var relStatus = ComInteropHelpers.SafeInvokeInt(relation, "GetStatus");
									if (relStatus != null)
									{
										relInfo["status"] = relStatus.Value;
										relInfo["statusName"] = GetRelationStatusName(relStatus.Value);
									}

									// Get all entities in this relation (for context)
									// Since this relation involves the current entity, include all entities
									var entityList = new List<Dictionary<string, object?>>();
									int entityIdx = 0;
									foreach (var relatedEntity in relEntities)
									{
										if (relatedEntity != null)
										{
											var entityInfo = ExtractSketchEntityReference(relatedEntity, entityIdx++, modelDoc);
											if (entityInfo.Count > 0)
											{
												entityList.Add(entityInfo);
											}
										}
									}
									
									if (entityList.Count > 0)
									{
										relInfo["entities"] = entityList;
										relInfo["entityCount"] = entityList.Count;
									}

									// Get entity types
									try
									{
										var entityTypes = ComInteropHelpers.SafeInvokeObject(relation, "GetEntitiesType") as object[];
										if (entityTypes != null && entityTypes.Length > 0)
										{
											var typeNames = new List<string>();
											foreach (var et in entityTypes)
											{
												if (et != null)
												{
													var typeInt = Convert.ToInt32(et);
													var typeName = ComInteropHelpers.SelectTypeToName(typeInt);
													typeNames.Add(typeName);
												}
											}
											if (typeNames.Count > 0)
											{
												relInfo["entityTypes"] = typeNames;
											}
										}
									}
									catch { }

									// For symmetric constraint, store the symmetry line
									if (relType == (int)swConstraintType_e.swConstraintType_SYMMETRIC)
									{
										try
										{
											var symmetryLine = ComInteropHelpers.SafeInvokeObject(relation, "GetSymmetryLine");
											if (symmetryLine != null)
											{
												var lineRef = ExtractSketchEntityReference(symmetryLine, -1, modelDoc);
												if (lineRef.Count > 0)
												{
													relInfo["symmetryLine"] = lineRef;
												}
											}
										}
										catch { }
									}

									relationshipsList.Add(relInfo);
								}
							}
						}
						catch
						{
							// Continue if one relation fails
						}
					}
				}
			}

			if (relationshipsList.Count > 0)
			{
				entityNode.Properties["relationships"] = relationshipsList;
				entityNode.Properties["relationshipCount"] = relationshipsList.Count;
			}
		}
		catch
		{
			// Not critical if extraction fails
		}
	}

	/// <summary>
	/// Extracts dimensions for a specific sketch entity (segment or point)
	/// </summary>
	private static void ExtractEntityDimensions(
		FeatureTreeNode entityNode,
		object entity,
		ISketch sketch,
		IModelDoc2 modelDoc)
	{
		try
		{
			var dimensionsList = new List<Dictionary<string, object?>>();

			// Get all dimensions
			object[]? allDimensions = null;
			try
			{
				allDimensions = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchDimensions") as object[];
			}
			catch { }
			
			if (allDimensions == null || allDimensions.Length == 0)
			{
				try
				{
					allDimensions = ComInteropHelpers.SafeInvokeObject(sketch, "GetDimensions") as object[];
				}
				catch { }
			}

			if (allDimensions != null)
			{
				// Check each dimension to see if it involves this entity
				foreach (var dim in allDimensions)
				{
					if (dim != null)
					{
						try
						{
							// Get entities attached to this dimension
							object[]? dimEntities = null;
							try
							{
								dimEntities = ComInteropHelpers.SafeInvokeObject(dim, "GetEntities") as object[];
							}
							catch
							{
								try
								{
									dimEntities = ComInteropHelpers.SafeInvokeObject(dim, "GetAttachedEntities") as object[];
								}
								catch { }
							}

							if (dimEntities != null)
							{
								// Check if this entity is attached to this dimension
								bool isAttached = false;
								foreach (var dimEntity in dimEntities)
								{
									if (dimEntity != null)
									{
										// Compare objects
										if (dimEntity == entity)
										{
											isAttached = true;
											break;
										}
										
										// Alternative: compare persistent reference IDs
										var dimEntityRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, dimEntity);
										// The entity's own ID is worked out again for each
										// attached entity of each dimension, which repeats the
										// lookup many times on large sketches.
										var entityRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, entity);
										if (!string.IsNullOrWhiteSpace(dimEntityRefId) && !string.IsNullOrWhiteSpace(entityRefId) &&
											dimEntityRefId == entityRefId)
										{
											isAttached = true;
											break;
										}
									}
								}

								if (isAttached)
								{
									var dimInfo = new Dictionary<string, object?>();

									// Get dimension name
									var dimName = ComInteropHelpers.SafeInvokeObject(dim, "GetNameForSelection") as string;
									if (!string.IsNullOrEmpty(dimName))
									{
										dimInfo["name"] = dimName;
										dimInfo["fullName"] = dimName;
									}

									// Get dimension value (in meters)
									var dimValue = ComInteropHelpers.SafeInvokeDouble(dim, "GetSystemValue");
									if (dimValue == null)
									{
										dimValue = ComInteropHelpers.SafeInvokeDouble(dim, "GetValue");
									}
									if (dimValue != null)
									{
										dimInfo["valueMeters"] = dimValue.Value;
									}

									// Get display value
									var displayValue = ComInteropHelpers.SafeInvokeDouble(dim, "GetValue");
									if (displayValue != null)
									{
										dimInfo["displayValue"] = displayValue.Value;
									}

									// Get driven state
									var drivenState = ComInteropHelpers.SafeInvokeBool(dim, "DrivenState");
									if (drivenState != null)
									{
										dimInfo["isDriven"] = drivenState.Value;
									}

									// Get dimension type
									var dimType = ComInteropHelpers.SafeInvokeInt(dim, "GetType");
									if (dimType != null)
									{
										dimInfo["dimensionType"] = dimType.Value;
										dimInfo["dimensionTypeName"] = GetDimensionTypeName(dimType.Value);
									}

									// Get persistent reference ID
									var dimRefId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, dim);
									if (!string.IsNullOrWhiteSpace(dimRefId))
									{
										dimInfo["persistentReferenceId"] = dimRefId;
									}

									// Get all entities attached to this dimension (for context)
									var attachedEntities = new List<Dictionary<string, object?>>();
									int attIndex = 0;
									foreach (var dimEntity in dimEntities)
									{
										if (dimEntity != null)
										{
											var attInfo = ExtractSketchEntityReference(dimEntity, attIndex++, modelDoc);
											if (attInfo.Count > 0)
											{
												attachedEntities.Add(attInfo);
											}
										}
									}
									if (attachedEntities.Count > 0)
									{
										dimInfo["attachedEntities"] = attachedEntities;
										dimInfo["attachedEntityCount"] = attachedEntities.Count;
									}

									dimensionsList.Add(dimInfo);
								}
							}
						}
						catch
						{
							// Continue if one dimension fails
						}
					}
				}
			}

			if (dimensionsList.Count > 0)
			{
				entityNode.Properties["dimensions"] = dimensionsList;
				entityNode.Properties["dimensionCount"] = dimensionsList.Count;
			}
		}
		catch
		{
			// Not critical if extraction fails
		}
	}

	/// <summary>
	/// Extracts additional properties for a specific sketch entity
	/// </summary>
	private static void ExtractEntityAdditionalProperties(
		FeatureTreeNode entityNode,
		ISketchSegment seg,
		int segmentType)
	{
		try
		{
			// For Lines - extract angle/orientation
			if (segmentType == (int)swSketchSegments_e.swSketchLINE)
			{
				try
				{
					if (seg is ISketchLine line)
					{
						// Get start and end points to calculate angle
						if (entityNode.Properties.ContainsKey("startPoint") && entityNode.Properties.ContainsKey("endPoint"))
						{
							var startPt = entityNode.Properties["startPoint"] as double[];
							var endPt = entityNode.Properties["endPoint"] as double[];
							// Only X and Y feed the angle, so this is the in-plane angle; the Z
							// difference is ignored here and used only for the 3D direction below.
							if (startPt != null && endPt != null && startPt.Length >= 2 && endPt.Length >= 2)
							{
								// Calculate angle from start to end (in radians)
								var deltaX = endPt[0] - startPt[0];
								var deltaY = endPt[1] - startPt[1];
								// A line whose start and end agree in X and Y within 1e-10 gives
								// no angle or orientation, since Atan2 on two near-zero deltas
								// would give a direction that means nothing.
								if (Math.Abs(deltaX) > 1e-10 || Math.Abs(deltaY) > 1e-10)
								{
									var angleRad = Math.Atan2(deltaY, deltaX);
									entityNode.Properties["angleRadians"] = angleRad;
									entityNode.Properties["angleDegrees"] = angleRad * 180.0 / Math.PI;
									
									// Determine orientation
									if (Math.Abs(angleRad) < 1e-6 || Math.Abs(angleRad - Math.PI) < 1e-6 || Math.Abs(angleRad + Math.PI) < 1e-6)
									{
										entityNode.Properties["orientation"] = "Horizontal";
									}
									else if (Math.Abs(angleRad - Math.PI / 2.0) < 1e-6 || Math.Abs(angleRad + Math.PI / 2.0) < 1e-6)
									{
										entityNode.Properties["orientation"] = "Vertical";
									}
									else
									{
										entityNode.Properties["orientation"] = "Angled";
									}
								}
							}
						}
						
						// Try to get line direction vector
						try
						{
							var startPt = line.GetStartPoint2();
							var endPt = line.GetEndPoint2();
							if (startPt != null && endPt != null)
							{
								var startData = ComInteropHelpers.SafeInvokeObject(startPt, "ArrayData") as double[];
								var endData = ComInteropHelpers.SafeInvokeObject(endPt, "ArrayData") as double[];
								if (startData != null && endData != null && startData.Length >= 3 && endData.Length >= 3)
								{
									var dx = endData[0] - startData[0];
									var dy = endData[1] - startData[1];
									var dz = endData[2] - startData[2];
									var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
									// Dividing by a near-zero length would blow up, so a
									// degenerate line gets no direction vector; for example deltas
									// (3, 4, 0) give length 5 and direction (0.6, 0.8, 0).
									if (length > 1e-10)
									{
										entityNode.Properties["direction"] = new[] { dx / length, dy / length, dz / length };
									}
								}
							}
						}
						catch { }
					}
				}
				catch { }
			}
			
			// For Arcs - extract sweep angle
			if (segmentType == (int)swSketchSegments_e.swSketchARC)
			{
				try
				{
					if (entityNode.Properties.ContainsKey("startAngle") && entityNode.Properties.ContainsKey("endAngle"))
					{
						var startAngle = Convert.ToDouble(entityNode.Properties["startAngle"]);
						var endAngle = Convert.ToDouble(entityNode.Properties["endAngle"]);
						var sweepRad = endAngle - startAngle;
						
						// Normalize to [0, 2*PI]
						while (sweepRad < 0) sweepRad += 2.0 * Math.PI;
						while (sweepRad > 2.0 * Math.PI) sweepRad -= 2.0 * Math.PI;
						
						entityNode.Properties["sweepAngleRadians"] = sweepRad;
						entityNode.Properties["sweepAngleDegrees"] = sweepRad * 180.0 / Math.PI;
						
						// Check if it's a full circle
						if (Math.Abs(sweepRad - 2.0 * Math.PI) < 1e-6 || Math.Abs(sweepRad) < 1e-6)
						{
							entityNode.Properties["isFullCircle"] = true;
						}
					}
				}
				catch { }
			}
		}
		catch
		{
			// Not critical if extraction fails
		}
	}
}
