// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): the class-named interfaces the FeatureEngine
// names directly. SolidWorks is the host CAD system and is not rebuilt; worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface SketchRelation : ISketchRelation
{
}

public partial interface Edge : IEdge
{
}

public partial interface IVariableFilletFeatureData2
{
    double GetControlPointRadiusAtIndex(int index, ref double location, ref Edge edge);
}

public partial interface ILinearPatternFeatureData
{
    bool AccessSelections(IModelDoc2 topDoc, IComponent2? component);
    void ReleaseSelectionAccess();
    bool D1ReverseDirection { get; set; }
    bool D2ReverseDirection { get; set; }
    object? SkippedItemArray { get; set; }
    void ISetSkippedItemArray(int count, int[] items);
}

public partial interface ICircularPatternFeatureData
{
    bool AccessSelections(IModelDoc2 topDoc, IComponent2? component);
    void ReleaseSelectionAccess();
    bool ReverseDirection { get; set; }
    object? SkippedItemArray { get; set; }
    void ISetSkippedItemArray(int count, int[] items);
}

public partial interface ISheetMetalFeatureData
{
    /// <summary>
    /// BendRadius is read-only in this stub, unlike SolidWorks, where the sheet metal definition
    /// lets it be set as well as read.
    /// </summary>
    double BendRadius { get; }
}

public partial interface IFeatureManager
{
    object InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOption);
}

public partial interface ISldWorks
{
    object GetMaterialDatabases();
}

public partial interface IFeatureManager
{
    object CreateCustomBendAllowance();
}

public partial interface ICustomBendAllowance
{
    int Type { get; set; }
    double KFactor { get; set; }
}

public partial interface IModelDocExtension
{
    object GetObjectByPersistReference3(byte[] persistReference, ref int status);
}
