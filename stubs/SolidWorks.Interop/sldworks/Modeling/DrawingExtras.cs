// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface ICThread
{
    object GetAnnotation();
    object GetNext();
    INote ThreadCallout { get; }
}

public partial interface IDetailCircle
{
    string GetLabel();
    string GetName();
}

public partial interface IDrSection
{
    object GetArrowInfo();
    bool GetAutoHatch();
    string GetLabel();
    string GetName();
    bool GetReversedCutDirection();
    void SetAutoHatch(bool arg1);
    void SetReversedCutDirection(bool arg1);
}

public partial interface IProjectionArrow
{
    string GetLabel();
    bool Visible { get; }
}

public partial interface IMultiJogLeader
{
    object GetAnnotation();
    object GetLineAtIndex(int index);
    int GetLineCount();
    object GetNext();
}

public partial interface IParagraphs
{
    int Count { get; }
    int CurrentParagraph { get; set; }
    void GetBulletsAndNumbering(out int arg1, out int arg2, out int arg3, out int arg4, out int arg5);
    void GetFormatting(out double arg1, out double arg2);
    void GetIndentation(out double arg1, out double arg2, out double arg3);
    void SetBulletsAndNumbering(int paragraphType, int numberingType, int startAt, int @type, int format);
    void SetFormatting(double paragraphSpacing, double lineSpacing);
    void SetIndentation(double firstLineIndentM, double indentM, double indentIncrementM);
    void UpdateParagraph();
}

public partial interface IRevisionCloud
{
    object GetAnnotation();
    object GetNext();
    int Shape { get; }
}

public partial interface IRevisionTableAnnotation
{
    int AddRevision(string revision);
    bool DeleteRevision(int id, bool arg2);
    int GetRowNumberForId(int id);
    object RevisionTableFeature { get; }
}
