// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// Tables: general, BOM and revision tables.

namespace SolidWorks.Interop.sldworks;

public partial interface ITableAnnotation
{
    bool Anchored { get; set; }
    int AnchorType { get; set; }
    int ColumnCount { get; }
    IList<bool> ColumnHidden { get; }
    bool DeleteColumn(int index);
    bool DeleteRow2(int row, bool arg1);
    string get_DisplayedText2(int row, int column, bool includesHiddenCells);
    IAnnotation GetAnnotation();
    ITextFormat GetCellTextFormat(int row, int column);
    bool GetCellUseDocTextFormat(int row, int column);
    string GetColumnTitle(int column);
    int GetColumnType(int column);
    object GetColumnWidth();
    double GetColumnWidth(int column);
    object GetRowHeight();
    double GetRowHeight(int row);
    TextFormat GetTextFormat();
    bool InsertColumn2(int position, int referenceColumn, string title, int arg3);
    bool InsertRow(int tableItemInsertPosition, int last);
    bool IsCellMerged(int row, int column, ref int withRow, ref int withColumn);
    bool IsCellTextEditable(int row, int column);
    bool MergeCells(int top, int left, int bottom, int right);
    bool MoveColumn(int index, int tableItemInsertPosition, int destination);
    int RowCount { get; }
    bool get_RowHidden(int row);
    void set_RowHidden(int row, bool hidden);
    bool SetCellTextFormat(int row, int column, bool documentFormat, object format);
    bool SetColumnTitle(int column, string title);
    void SetColumnType2(int clamped, int columnType, bool countingHiddenColumns);
    double SetColumnWidth(int column, double width, int sizeCanChange);
    double SetRowHeight(int row, double height, int sizeCanChange);
    bool SetTextFormat(bool useDocumentFormat, object format);
    string get_Text2(int row, int column, bool includeHiddenColumns);
    void set_Text2(int row, int column, bool includeHiddenColumns, string text);
    string Title { get; set; }
    bool TitleVisible { get; set; }
    int TotalColumnCount { get; }
    int TotalRowCount { get; }
    int Type { get; }
}

public partial interface IBomTableAnnotation
{
    IBomFeature BomFeature { get; }
    bool Dissolve(int index);
    IBomTableSortData GetBomTableSortData();
    string GetColumnCustomProperty(int column);
    object GetComponents2(int row, string arg1);
    object GetModelPathNames(int row, out string item, out string part);
    bool SetColumnCustomProperty(int index, string property);
    bool Sort(IBomTableSortData data);
}

public partial interface IBomTableSortData
{
    void set_Ascending(int index, bool ascending);
    void set_ColumnIndex(int index, int column);
    bool DoNotChangeItemNumber { get; set; }
    int SortMethod { get; set; }
}

public partial interface IBomFeature
{
    bool DetailedCutList { get; }
    string Name { get; }
    int NumberingTypeOnIndentedBOM { get; }
    int TableType { get; }
}
