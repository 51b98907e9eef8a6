// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface ISldWorks
{
    /// <summary>
    /// Nothing is returned here, unlike SolidWorks, where ActivateDoc2 returns the activated
    /// document.
    /// </summary>
    void ActivateDoc2(string candidate, bool arg2, ref int errors);
    object ActivateDoc3(string title, bool arg2, int rebuildOnActivation, ref int activateErrors);
    object ActiveDoc { get; }
    void CloseDoc(string name);
    void ExitApp();
    int GetDocumentCount();
    object GetDocumentDependencies2(string candidate, bool arg2, bool arg3, bool arg4);
    object GetDocuments();
    int GetErrorMessages(out object arg1, out object arg2, out object arg3);
    string GetExecutablePath();
    object GetExportFileData(int exportDataFileType);
    object GetFirstDocument();
    object GetImportFileData(string path);
    object GetMathUtility();
    object GetOpenDocumentByName(string path);
    object GetRecentFiles();
    double GetUserPreferenceDoubleValue(int option);
    int GetUserPreferenceIntegerValue(int option);
    string GetUserPreferenceStringValue(int swHoleWizardToolBoxFolder);
    bool GetUserPreferenceToggle(int option);
    object IActivateDoc3(string title, bool arg2, ref int errors);
    IModelDoc2 IActiveDoc2 { get; }
    object IFrameObject();
    IModelDoc2 INewDocument2(string template, int paperSizeValue, double widthMetres, double heightMetres);
    int IsSame(object observed, object wanted);
    IModelDoc2 LoadFile4(string path, string empty, object fileDetails, ref int errors);
    object NewDocument(string template, int arg2, int arg3, int arg4);
    IModelDoc2 OpenDoc6(string path, int @type, int openDocOptions, string empty, ref int errors, ref int warnings);
    string RevisionNumber();
    bool RunMacro2(string macroPath, string moduleName, string procedureName, int options, out int errors);
    /// <summary>
    /// These setters return object in this stub, while SolidWorks returns a bool from the double
    /// and integer setters to report success.
    /// </summary>
    object SetUserPreferenceDoubleValue(int option, double value);
    object SetUserPreferenceIntegerValue(int option, int value);
    object SetUserPreferenceToggle(int option, bool value);
}

public partial interface SldWorks : ISldWorks, DSldWorksEvents_Event
{
}

public partial interface DSldWorksEvents_Event
{
    event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
    event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
}

public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string fileName, int reason);
