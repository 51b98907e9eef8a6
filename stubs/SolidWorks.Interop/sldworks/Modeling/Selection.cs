// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface ISelectionMgr
{
    bool AddSelectionListObject(object target, SelectData data);
    SelectData CreateSelectData();
    void DeSelect2(int[] arg1, int allMarks);
    object GetSelectedObject6(int i, int arg2);
    int GetSelectedObjectCount2(int arg1);
    int GetSelectedObjectMark(int index);
    int GetSelectedObjectType3(int i, int arg2);
    object GetSelectedObjectsComponent4(int arg1, int arg2);
}

public partial interface SelectData
{
    int Mark { get; set; }
    View View { get; set; }
}
