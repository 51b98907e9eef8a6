namespace Vellafen.Drawings.Replica;

/// <summary>
/// What a replica's own view sketch drew, and where (RFC-0036): the SolidWorks sketch
/// entity and its model-space extent, a point's <c>[x,y,z]</c> or a line's ordered
/// <c>[x1,y1,z1,x2,y2,z2]</c>.
/// </summary>
internal sealed record DrawnSketchEntity(object Entity, double[] At);
