namespace RoleSheetExporter
{
    /// <summary>
    /// Called on the export worker's completion event with the full path of the saved workbook.
    /// </summary>
    public delegate void ExcelSaveCallback(string path);
}
