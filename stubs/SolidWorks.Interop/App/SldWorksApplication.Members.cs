// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// The application object's SldWorks members, each handed to the application's proxy (generated from the declarations;
// a member added to ISldWorks gets its line here).
using System.Drawing;
using System.Windows.Forms;

namespace SolidWorks.Interop.sldworks;

public partial class SldWorksApplication
{
    void ISldWorks.ActivateDoc2(string candidate, bool arg2, ref int errors) => Sw.ActivateDoc2(candidate, arg2, ref errors);
    object ISldWorks.ActivateDoc3(string title, bool arg2, int arg3, ref int activateErrors) => Sw.ActivateDoc3(title, arg2, arg3, ref activateErrors);
    object ISldWorks.ActiveDoc { get => Sw.ActiveDoc; }
    void ISldWorks.CloseDoc(string name) => Sw.CloseDoc(name);
    void ISldWorks.ExitApp() => Sw.ExitApp();
    int ISldWorks.GetDocumentCount() => Sw.GetDocumentCount();
    object ISldWorks.GetDocumentDependencies2(string candidate, bool arg2, bool arg3, bool arg4) => Sw.GetDocumentDependencies2(candidate, arg2, arg3, arg4);
    object ISldWorks.GetDocuments() => Sw.GetDocuments();
    int ISldWorks.GetErrorMessages(out object arg1, out object arg2, out object arg3) => Sw.GetErrorMessages(out arg1, out arg2, out arg3);
    string ISldWorks.GetExecutablePath() => Sw.GetExecutablePath();
    object ISldWorks.GetExportFileData(int arg1) => Sw.GetExportFileData(arg1);
    object ISldWorks.GetFirstDocument() => Sw.GetFirstDocument();
    object ISldWorks.GetImportFileData(string path) => Sw.GetImportFileData(path);
    object ISldWorks.GetMathUtility() => Sw.GetMathUtility();
    object ISldWorks.GetOpenDocumentByName(string path) => Sw.GetOpenDocumentByName(path);
    object ISldWorks.GetRecentFiles() => Sw.GetRecentFiles();
    double ISldWorks.GetUserPreferenceDoubleValue(int arg1) => Sw.GetUserPreferenceDoubleValue(arg1);
    int ISldWorks.GetUserPreferenceIntegerValue(int arg1) => Sw.GetUserPreferenceIntegerValue(arg1);
    string ISldWorks.GetUserPreferenceStringValue(int swHoleWizardToolBoxFolder) => Sw.GetUserPreferenceStringValue(swHoleWizardToolBoxFolder);
    bool ISldWorks.GetUserPreferenceToggle(int arg1) => Sw.GetUserPreferenceToggle(arg1);
    object ISldWorks.IActivateDoc3(string title, bool arg2, ref int errors) => Sw.IActivateDoc3(title, arg2, ref errors);
    IModelDoc2 ISldWorks.IActiveDoc2 { get => Sw.IActiveDoc2; }
    object ISldWorks.IFrameObject() => Sw.IFrameObject();
    IModelDoc2 ISldWorks.INewDocument2(string template, int paperSizeValue, double widthMetres, double heightMetres) => Sw.INewDocument2(template, paperSizeValue, widthMetres, heightMetres);
    int ISldWorks.IsSame(object observed, object wanted) => Sw.IsSame(observed, wanted);
    IModelDoc2 ISldWorks.LoadFile4(string path, string empty, object fileDetails, ref int errors) => Sw.LoadFile4(path, empty, fileDetails, ref errors);
    object ISldWorks.NewDocument(string template, int arg2, int arg3, int arg4) => Sw.NewDocument(template, arg2, arg3, arg4);
    IModelDoc2 ISldWorks.OpenDoc6(string path, int arg2, int arg3, string empty, ref int errors, ref int warnings) => Sw.OpenDoc6(path, arg2, arg3, empty, ref errors, ref warnings);
    bool ISldWorks.RunMacro2(string macroPath, string moduleName, string procedureName, int options, out int errors) => Sw.RunMacro2(macroPath, moduleName, procedureName, options, out errors);
    object ISldWorks.SetUserPreferenceDoubleValue(int arg1, double value) => Sw.SetUserPreferenceDoubleValue(arg1, value);
    object ISldWorks.SetUserPreferenceIntegerValue(int arg1, int value) => Sw.SetUserPreferenceIntegerValue(arg1, value);
    object ISldWorks.SetUserPreferenceToggle(int arg1, bool value) => Sw.SetUserPreferenceToggle(arg1, value);
    ITaskPaneView ISldWorks.CreateTaskPaneView(Control control, string title, string tooltip, Image? icon) => Sw.CreateTaskPaneView(control, title, tooltip, icon);
    string ISldWorks.RevisionNumber() => Sw.RevisionNumber();
    event DSldWorksEvents_ActiveDocChangeNotifyEventHandler DSldWorksEvents_Event.ActiveDocChangeNotify { add => Sw.ActiveDocChangeNotify += value; remove => Sw.ActiveDocChangeNotify -= value; }
    event DSldWorksEvents_FileCloseNotifyEventHandler DSldWorksEvents_Event.FileCloseNotify { add => Sw.FileCloseNotify += value; remove => Sw.FileCloseNotify -= value; }
}
