/*
 * Declares the read-only document queries: metadata, display material, mass properties, bounding
 * box, custom properties, equations, body listing, assembly status and the bill of materials. Six
 * of the nine take no input and share NoProperties. get_equations, get_assembly_status and get_bom
 * take only optional parameters. The schema for get_bom comes from a local function, so its
 * page-size ceiling is tied to ProbeLimits.BomMaxRows.
 */
using Vellafen.AddIn.Core.Registry;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// Returns a new array per call. Probes places this group right after the planning tool and
    /// ahead of the feature reads.
    /// </summary>
    private static ProbeToolContract[] DocumentReadTools()
    {
        // Several descriptions point at one another by name: get_mass_properties sends per-part
        // assembly mass to get_bom, list_bodies sends per-body mass to get_mass_properties, and
        // get_assembly_status says its componentCount matches list_components. Those texts need
        // editing together when either side's output changes.
        return
        [
            Tool(
                "get_doc_meta",
                "Get document metadata: docType, fileName, filePath, activeConfig, units.",
                NoProperties),

            Tool(
                "get_document_display_material",
                "Read the active document's display color / shading: MaterialPropertyValues (RGB 0-1 plus ambient, diffuse, specular, shininess, transparency, emission), optional assigned material name from the part database, and an inferred display color (hex) when available. Use for 'what color is this part' without screenshots; on assemblies it also samples child part colors. Not for drawings.",
                NoProperties),

            Tool(
                "get_mass_properties",
                "Mass, volume, surface area, density and center of mass for the active part or assembly — the answer to any mass / weight / volume / surface area / density / centre of mass question. Returns: massKg (kg), volumeM3 (m³), volumeMm3 (mm³), surfaceAreaM2 (m²), surfaceAreaMm2 (mm²), densityKgPerM3 (kg/m³), centerOfMassM [x,y,z] (m), centerOfMassMm [x,y,z] (mm), materialName. boundingBoxMm [dx,dy,dz] is the SIZE; boundingBoxMinMm and boundingBoxMaxMm [x,y,z] are WHERE it sits in model space — a part modelled from a corner has a min of [0,0,0], one modelled about the origin has a negative min, and only those two tell you which. ON A PART it also returns solidBodyCount and bodies[] — the SAME totals broken down PER SOLID BODY (name, massG, volumeMm3, centerOfMassMm, extentsMm). On an ASSEMBLY those two fields are absent and the totals aggregate every resolved component. To attribute assembly mass per part, call get_bom — one call, one row per part, with material and mass. Do NOT open each component to do it by hand. bodies[] answers what the totals cannot: WHERE the mass is — cut the member that holds it, not the lightest one. For a build meant to be ONE part, solidBodyCount must be 1 and a higher count means an extrude landed detached — bodies[].extentsMm shows where the stray one went. For a deliberate MULTI-BODY part (several sub-parts in one part file, built with merge=false) a count equal to the number of parts is the REQUIRED result, not a fault. Body count never says whether the bodies touch — structure.islandCount does (1 = all connected), and loneBodies names anything floating. Not available for drawings. Errors if no material or no solid body is assigned.",
                NoProperties),

            Tool(
                "get_bounding_box",
                "Axis-aligned bounding box (stock envelope) of the active part or assembly in mm: min[x,y,z], max[x,y,z], and dimensions {xMm,yMm,zMm} — the overall size, and the stock it needs. Not available for drawings.",
                NoProperties),

            Tool(
                "get_custom_properties",
                "Read the document's custom/file properties AND the active configuration's properties (part number, revision, description, material note, author, etc.). No input. Returns fileProperties[], activeConfiguration, and configurationProperties[] as {name,value} pairs (resolved values). Use for part number / revision / description / author questions.",
                NoProperties),

            Tool(
                "get_equations",
                "Read the equations and global variables — the parametric design intent. Returns equations[] and globalVariables[] as {index, expression, lhs, value, drivenBy, drives, drivesFeatures}: drivenBy is what the right-hand side reads, drives is every equation that reads this one's left-hand side, and drivesFeatures follows that chain to the features whose dimensions it ends up setting — so a variable named for a length can be checked against what it actually shapes. A dimension on the left of an equation is equation-driven, not free. On an ASSEMBLY the document's own list does NOT contain its components' equations — componentEquations[] counts those per component and totalEquationCount / totalGlobalVariableCount span both; scanComplete=false means components were left unread, so an empty result there is not proof the model is non-parametric. Pass componentName/componentPid to read one component's equations directly.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        componentName = new { type = "string", description = "Read this assembly component's equations instead of the assembly's own" },
                        componentPid = new { type = "string", description = "Read this assembly component's equations (PRID) instead of the assembly's own" }
                    }
                }),

            Tool(
                "list_bodies",
                "List the solid bodies in the active part: bodyCount and bodies[] with {name, faceCount, visible, volumeMm3, boxMm}. boxMm is [xMin,yMin,zMin,xMax,yMax,zMax] mm — where the body SITS, so it is how you check N copies landed at N stations, not on top of each other. volumeMm3 is geometric volume — for per-body MASS use get_mass_properties. No input. Use to detect a multi-body part and enumerate its separate solids. Part documents only.",
                NoProperties),

            Tool(
                "get_assembly_status",
                "Assembly grounding & constraint status: componentCount, fixedCount, floatingCount, unreadableFixedStateCount, components[] {name, isFixed, suppressionState, suppressionLabel, constrainedStatus, dof}. Walks every level by default so componentCount matches list_components; topLevelOnly=true for the top level alone. isFixed null = the read failed — unknown, not floating. dof is the free motion that is LEFT on each component: remainingCount, rotationAxes[] (pointMm + directionUnit) and translationDirections[] in assembly space — use it to say WHICH way a part can still move, and which mate would remove that freedom. It is present only where there IS freedom left: a Fixed or FullyConstrained row carries no dof because constrainedStatus already says it has none. Answers 'which parts are fixed vs floating / is the base grounded / what can still move'. Assembly only.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        topLevelOnly = new
                        {
                            type = "boolean",
                            description = "Only the top-level components (default false — every level is walked)."
                        },
                        includeDof = new
                        {
                            type = "boolean",
                            description = "Every row carries dof either way. True (default) measures it; false skips the per-component read on a very large assembly and those rows carry dof.unavailableReason instead — unknown freedom, never zero."
                        }
                    }
                }),

            Tool(
                "get_bom",
                "Bill of materials for the active assembly in ONE call — the only read returning MATERIAL per part. Use for materials, weight, sourcing and cost instead of looping get_component_details. Assembly only. One row per unique document+configuration, keyed on FULL path: document, documentPath, configuration, componentType, quantity, suppressedQuantity, material, materialStatus, massG, totalMassG, volumeMm3, boundingBoxMm, excludedFromBom, isEnvelope, instances. Totals: distinctParts, totalInstances, totalMassG (leaf Parts only), partsWithoutMaterial. A null massG or material carries why it was unreadable — never that the part has none.",
                GetBomSchema())
        ];

        // A local function declared after the return, which C# allows; being static, it captures
        // nothing. pageSize is bounded below by 1 and above by ProbeLimits.BomMaxRows. The 200 and
        // 1000 in its description are literals, not read from that constant.
        static object GetBomSchema() => new
        {
            type = "object",
            properties = new
            {
                includeSuppressed = new { type = "boolean", description = "Include suppressed instances as suppressedQuantity (default true). They are counted separately and never added to totalMassG." },
                pageSize = new { type = "integer", minimum = 1, maximum = ProbeLimits.BomMaxRows, description = "Maximum BOM rows to return (default 200, max 1000). rowsTruncated reports whether any were withheld." }
            }
        };
    }
}
