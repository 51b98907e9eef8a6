// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IMathUtility
{
    object CreatePoint(double[] arg1);
    object CreateTransform(double[] arg1);
}

public partial interface IMathTransform
{
    object ArrayData { get; }
    object Inverse();
}

public partial interface MathTransform : IMathTransform
{
}

public partial interface IMathVector
{
    object ArrayData { get; }
}

public partial interface MathVector : IMathVector
{
}

public partial interface IMathPoint
{
    object ArrayData { get; }
}

public partial interface MathPoint : IMathPoint
{
}
