/*
 * Builds JSON Schema-shaped anonymous objects that describe how a tool input can name one model
 * entity (by persistent id, by name, by a sketch-local point or by a model-space point) and joins
 * them into one object schema.
 */
namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Schema fields shared by the read-only resolvers (locate_face,
    /// get_body_topology): how to pick one entity out of a model.
    /// </summary>
    internal static class EntityReferenceFields
    {
        /// <summary>
        /// This is expression-bodied, so each read builds a new anonymous object, and callers can
        /// embed it in several schemas without sharing an instance.
        /// </summary>
        internal static object Pid => new
        {
            type = "string",
            description = "Persistent id from get_selection / locate_face / get_body_topology.",
        };

        internal static object Name => new
        {
            type = "string",
            description = "Entity or feature name — 'Fillet1', or 'Point1@Sketch3' with entityType.",
        };

        internal static object EntityType => new
        {
            type = "string",
            description = "SelectByID2 type for `name`: EXTSKETCHPOINT, SKETCHPOINT, "
                + "EXTSKETCHSEGMENT, FACE, EDGE, VERTEX, BODYFEATURE, PLANE.",
        };

        internal static object SketchName => new
        {
            type = "string",
            description = "Sketch feature name, e.g. 'Sketch3'; needed by sketchXMm/sketchYMm.",
        };

        internal static object SketchXMm => new
        {
            type = "number", description = "X in mm in the SKETCH's own space.",
        };

        internal static object SketchYMm => new
        {
            type = "number", description = "Y in mm in the SKETCH's own space (default 0).",
        };

        /// <summary>
        /// The three model-space axes differ only in their description text.
        /// </summary>
        internal static object XMm => new { type = "number", description = "X in mm in MODEL space." };
        internal static object YMm => new { type = "number", description = "Y in mm in MODEL space." };
        internal static object ZMm => new { type = "number", description = "Z in mm in MODEL space." };

        /// <summary>
        /// The default quoted here is read from ProbeLimits, so the description follows that shared
        /// value rather than a number written in this file.
        /// </summary>
        internal static object ToleranceMm => new
        {
            type = "number",
            description = "How far a sketch point may sit and still match, mm (default "
                + ProbeLimits.SketchPointMatchToleranceMmText + ").",
        };

        /// <summary>
        /// The full property block, for the tools that carry all of them.
        /// </summary>
        internal static object Properties => new
        {
            pid = Pid,
            name = Name,
            entityType = EntityType,
            sketchName = SketchName,
            sketchXMm = SketchXMm,
            sketchYMm = SketchYMm,
            x_mm = XMm,
            y_mm = YMm,
            z_mm = ZMm,
            toleranceMm = ToleranceMm,
        };

        /// <summary>
        /// The parameter name becomes the "description" property. The object declares no required
        /// list, so a caller may send any subset of the ten fields.
        /// </summary>
        internal static object Schema(string description) => new
        {
            type = "object",
            description,
            properties = Properties,
        };
    }
}
