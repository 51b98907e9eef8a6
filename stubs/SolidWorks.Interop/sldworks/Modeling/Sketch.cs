// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface ISketchManager
{
    ISketch ActiveSketch { get; }
    bool AddToDB { get; set; }
    void ConvertEntities();
    ISketchSegment Create3PointArc(double startX, double startY, double startZ, double endX, double endY, double endZ, double throughX, double throughY, double throughZ);
    object Create3PointCenterRectangle(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3);
    object Create3PointCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3);
    /// <summary>
    /// In SolidWorks the ten arguments are the centre, the start point and the end point, each as
    /// an x, y, z triple in that order, followed by the direction in which the arc runs from start
    /// to end.
    /// </summary>
    SketchSegment CreateArc(double x1, double y1, double z1, double rOuterEnd1X, double rOuterEnd1Y, double az, double x3, double y3, double az2, short direction);
    SketchSegment CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2);
    object CreateCenterRectangle(double x0, double y0, double z0, double x1, double y1, double z1);
    SketchSegment CreateChamfer(int chamferType, double chamferDistance, double chamferDistance2);
    /// <summary>
    /// In SolidWorks the first three arguments are the centre and the last three are the x, y, z of
    /// a point on the circle, not a radius and two coordinates; CreateCircleByRadius is the call
    /// that takes a radius.
    /// </summary>
    SketchSegment CreateCircle(double x1, double y1, double z1, double radiusM, double y12, double z12);
    SketchSegment CreateCircleByRadius(double x, double y, double z, double radius);
    SketchSegment CreateConic(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3, double x4, double y4, double z4);
    SketchSegment CreateEllipse(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3);
    SketchSegment CreateEllipticalArc(double cx, double cy, double cz, double majX, double majY, double majZ, double minX, double minY, double minZ, double sx, double sy, double sz, double ex, double ey, double ez, short arg16);
    ISketchSegment CreateEquationSpline2(string arg1, string arg2, string arg3, string arg4, string arg5, bool isAngleRange, double arg7, double xOffset, double yOffset, bool lockStart, bool lockEnd);
    SketchSegment CreateFillet(double filletRadius, int arg2);
    SketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2);
    SketchSegment CreateParabola(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3, double x4, double y4, double z4);
    object CreateParallelogram(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3);
    object CreatePoint(double x1, double y1, double z1);
    object CreatePolygon(double x1, double y1, double z1, double x2, double y2, double z2, int numSides, bool inscribed);
    ISketchSlot CreateSketchSlot(int creationType, int lengthType, double width, double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3, int arcDirection, bool arg14);
    ISketchSegment CreateSpline2(double[] arr, bool simulateNaturalEnds);
    SketchSegment CreateTangentArc(double x2, double y2, double z2, double x3, double y3, double z3, int direction);
    bool DisplayWhenAdded { get; set; }
    ModelDoc2 Document { get; }
    int FullyDefineSketch(bool arg1, bool addRelations, int relationTypesThatDoNotFightFilletRadii, bool addDimensions, int arg5, object arg6, int arg7, object arg8, int arg9, int arg10);
    object GetSketchBlockDefinitions();
    void Insert3DSketch(bool arg1);
    void InsertSketch(bool arg1);
    ISketchBlockDefinition MakeSketchBlockFromSelected(MathPoint position);
    bool SketchExtend(int arg1, int arg2, int arg3);
    bool SketchOffset(double distance, bool bothDirections, bool chain, bool capEnds, bool arg5, bool arg6);
    bool SketchTrim(int option, double x, double y, double z);
    bool SketchUseEdge3(bool chain, bool arg2);
    object SplitClosedSegment(double arg1, double arg2, double arg3, double arg4, double arg5, double arg6);
    object SplitOpenSegment(double arg1, double arg2, double arg3);
}

public partial interface ISketch
{
    int GetArcCount();
    int GetConstrainedStatus();
    int GetEllipseCount();
    int GetLineCount();
    object GetReferenceEntity(ref int @type);
    object GetSketchBlockInstances();
    object GetSketchContours();
    object GetSketchPoints2();
    object GetSketchSegments();
    bool Is3D();
    object ModelToSketchTransform { get; }
    ISketchRelationManager RelationManager { get; }
}

public partial interface ISketchSegment
{
    bool ConstructionGeometry { get; set; }
    object GetCurve();
    object GetID();
    string GetName();
    ISketch GetSketch();
    string Layer { get; set; }
    bool Select2(bool arg1, int arg2);
    bool Select4(bool arg1, object arg2);
    int Style { get; set; }
    object Width { get; set; }
    new int GetType();
}

public partial interface ISketchPoint
{
    object GetID();
    ISketch GetSketch();
    bool Select4(bool append, object data);
    bool SelectByMark(bool append, int mark);
    double X { get; set; }
    double Y { get; set; }
    double Z { get; set; }
}

public partial interface ISketchLine
{
    object GetEndPoint2();
    object GetStartPoint2();
}

public partial interface ISketchArc
{
    object GetCenterPoint2();
    object GetEndPoint2();
    double GetRadius();
    object GetStartPoint2();
    int IsCircle();
    void SetRadius(double radiusMeters);
}

public partial interface ISketchSpline
{
    object GetPoints2();
}

public partial interface ISketchRelation
{
    object GetEntities();
    object GetEntitiesCount();
    object GetEntitiesType();
    int GetRelationType();
    object Suppressed { get; }
}

public partial interface ISketchRelationManager
{
    bool DeleteRelation(object handle);
    object GetRelations(int filter);
    int GetRelationsCount(int allRelations);
}

public partial interface ISketchSlot
{
    double Length { get; }
    double Width { get; }
}

public partial interface SketchSegment : ISketchSegment
{
}

public partial interface ISketchContour
{
    object GetSketchSegments();
    object IsClosed();
}

public partial interface ISketchEllipse
{
    object GetCenterPoint2();
    object GetEndPoint2();
    object GetMajorPoint();
    object GetMajorPoint2();
    object GetMinorPoint2();
    object GetStartPoint2();
}

public partial interface ISketchParabola
{
    object GetEndPoint2();
    object GetStartPoint2();
}

public partial interface ISketchText
{
    object GetTextFormat();
    void SetTextFormat(bool arg1, ITextFormat fmt);
    string Text { get; }
}

public partial interface ISketchBlockDefinition
{
    IFeature GetFeature();
    int GetInstanceCount();
    object GetInstances();
}

public partial interface ISketchBlockInstance
{
    IMathPoint InstancePosition { get; }
    string Name { get; set; }
}
