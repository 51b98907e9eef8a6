namespace Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>When a preserved selection is put back.</summary>
public enum SelectionRestorePolicy
{
    IfChanged,
    IfCleared,
}
