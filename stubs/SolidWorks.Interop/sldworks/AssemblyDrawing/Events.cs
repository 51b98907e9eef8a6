// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// The assembly and drawing document events the add-in and the context pipeline subscribe to, as its handlers are written
// (each returns 0 to SolidWorks).

namespace SolidWorks.Interop.sldworks;

public delegate int DAssemblyDocEvents_ModifyNotifyEventHandler();
public delegate int DAssemblyDocEvents_RegenPostNotifyEventHandler();
public delegate int DAssemblyDocEvents_AddItemNotifyEventHandler(int entityType, string itemName);
public delegate int DAssemblyDocEvents_DeleteItemNotifyEventHandler(int entityType, string itemName);
public delegate int DAssemblyDocEvents_FileSavePostNotifyEventHandler(int saveType, string fileName);
public delegate int DAssemblyDocEvents_NewSelectionNotifyEventHandler();
public delegate int DAssemblyDocEvents_FileSaveNotifyEventHandler(string fileName);

public delegate int DDrawingDocEvents_RegenPostNotifyEventHandler();
public delegate int DDrawingDocEvents_FileSavePostNotifyEventHandler(int saveType, string fileName);
public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string fileName);

public partial interface DAssemblyDocEvents_Event
{
    event DAssemblyDocEvents_ModifyNotifyEventHandler ModifyNotify;
    event DAssemblyDocEvents_RegenPostNotifyEventHandler RegenPostNotify;
    event DAssemblyDocEvents_AddItemNotifyEventHandler AddItemNotify;
    event DAssemblyDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;
    event DAssemblyDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DAssemblyDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
    event DAssemblyDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
}

public partial interface DDrawingDocEvents_Event
{
    event DDrawingDocEvents_RegenPostNotifyEventHandler RegenPostNotify;
    event DDrawingDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
}

public partial interface AssemblyDoc : IAssemblyDoc, DAssemblyDocEvents_Event
{
}

public partial interface DrawingDoc : DDrawingDocEvents_Event
{
}
