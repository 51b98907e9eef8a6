// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IEntity
{
    object GetComponent();
    string ModelName { get; }
    bool Select2(bool append, int mark);
    bool Select4(bool append, SelectData selectData);
}

public partial interface Entity : IEntity
{
}

public partial interface IBody2
{
    bool ApplyTransform(object transform);
    object Copy();
    object GetBodyBox();
    int GetEdgeCount();
    object GetEdges();
    bool GetExtremePoint(double directionX, double directionY, double directionZ, out double x, out double y, out double z);
    int GetFaceCount();
    object GetFaces();
    object GetMassProperties(int massPropertyAccuracy);
    object GetVertices();
    int IGetIntersectionEdgeCount(Body2 b);
    double[] MaterialPropertyValues2 { get; set; }
    string Name { get; set; }
    object Operations2(int intersectOperation, IBody2 bCopy, out int arg3);
    bool Select2(bool arg1, object arg2);
    object Visible { get; }
}

public partial interface Body2 : IBody2
{
}

public partial interface IFace2
{
    bool FaceInSurfaceSense();
    double GetArea();
    object GetBody();
    object GetBox();
    object GetClosestPointOn(double x, double y, double z);
    object GetEdges();
    object GetFeature();
    object GetFirstLoop();
    object GetSurface();
    object GetTessNorms();
    object GetTessTriangles(bool arg1);
    object GetUVBounds();
    bool IsSame(object wanted);
    object Normal { get; }
}

public partial interface IEdge
{
    object GetCurve();
    object GetCurveParams2();
    object GetCurveParams3();
    object GetEndVertex();
    object GetStartVertex();
    object GetTwoAdjacentFaces2();
}

public partial interface IVertex
{
    object GetPoint();
}

public partial interface ILoop2
{
    int GetEdgeCount();
    object GetEdges();
    object GetNext();
    bool IsOuter();
}

public partial interface ISurface
{
    object ConeParams { get; }
    object ConeParams2 { get; }
    object CylinderParams { get; }
    object EvaluateAtPoint(double x, double y, double z);
    int Identity();
    bool IsCone();
    bool IsCylinder();
    bool IsPlane();
    bool IsSphere();
    bool IsTorus();
    object PlaneParams { get; }
    object SphereParams { get; }
    object TorusParams { get; }
}

public partial interface ICurve
{
    object CircleParams { get; }
    object Evaluate2(double pMid, int arg2);
    object GetClosestPointOn(double refX, double refY, double refZ);
    object GetEllipseParams();
    void GetEndParams(out double arg1, out double arg2, out bool arg3, out bool arg4);
    double GetLength3(object uMinValue, object uMaxValue);
    object IntersectCurve(ICurve curve, double[] candS, double[] candE, double[] selfS, double[] selfE);
    bool IsBcurve();
    bool IsCircle();
    bool IsEllipse();
    bool IsLine();
}

public partial interface Curve : ICurve
{
}

public partial interface ICurveParamData
{
    object EndPoint { get; }
    object StartPoint { get; }
    double UMaxValue { get; }
    double UMinValue { get; }
}

public partial interface ISilhouetteEdge
{
    ICurve GetCurve();
    IMathPoint GetEndPoint();
    IFace2 GetFace();
    IMathPoint GetStartPoint();
    bool Select2(bool append, SelectData data);
}

public partial interface IInterference
{
    object Components { get; }
    int GetComponentCount();
    object GetInterferenceBody();
    object IGetComponents(object n);
    object IsFastener { get; }
    object IsPossibleInterference { get; }
}
