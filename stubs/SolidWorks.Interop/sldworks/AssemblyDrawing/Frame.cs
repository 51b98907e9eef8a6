// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// The application frame, model views and the feature tree control.

namespace SolidWorks.Interop.sldworks;

public partial interface IFrame
{
    nint GetHWnd();
}

public partial interface IModelView
{
    int DisplayMode { get; set; }
    MathTransform Orientation3 { get; set; }
    double Scale2 { get; set; }
    MathTransform Transform { get; }
    MathVector Translation3 { get; set; }
}

public partial interface ITreeControlItem
{
    TreeControlItem GetFirstChild();
    TreeControlItem GetNext();
    object Object { get; }
    int ObjectType { get; }
    string Text { get; }
}

public partial interface TreeControlItem : ITreeControlItem
{
}
