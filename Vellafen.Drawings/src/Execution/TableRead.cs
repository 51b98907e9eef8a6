using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>Single guarded reads of a live table annotation's facts.</summary>
internal static class TableRead
{
    /// <summary>
    /// Failures come back inside the result rather than as an exception.
    /// </summary>
    public static ComRead<int> RowCount(ITableAnnotation table)
        => ComRead.Attempt("ITableAnnotation.RowCount", () => table.RowCount);

    public static ComRead<int> ColumnCount(ITableAnnotation table)
        => ComRead.Attempt("ITableAnnotation.ColumnCount", () => table.ColumnCount);

    /// <summary>The table's annotation name, or empty when it cannot be read.</summary>
    public static string Name(ITableAnnotation table)
    {
        // A failed read yields a null value rather than throwing, which the check below turns into
        // an empty name.
        var annotation = ComRead.Attempt("ITableAnnotation.GetAnnotation",
            () => (IAnnotation)table.GetAnnotation()).Value;
        if (annotation is null)
            return "";

        // Either a failed read or a null name gives empty, so callers always get a string.
        return ComRead.Attempt("IAnnotation.GetName",
            () => Supplied.Text(annotation.GetName())).Value ?? "";
    }
}
