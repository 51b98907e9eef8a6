// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// The application frame, model views and the feature tree control.

namespace SolidWorks.Interop.sldworks;

public partial interface IFrame
{
    nint GetHWnd();
}

public partial interface IModelView
{
    MathTransform Orientation3 { get; set; }
    int DisplayMode { get; set; }
    double Scale2 { get; set; }
    MathVector Translation3 { get; set; }
}

public partial interface ITreeControlItem
{
    object Object { get; }
    int ObjectType { get; }
    string Text { get; }
    TreeControlItem GetFirstChild();
    TreeControlItem GetNext();
}

public partial interface TreeControlItem : ITreeControlItem
{
}
