/*
 * Exports role privilege data to an .xlsx workbook in the user's profile folder without blocking
 * the caller. GetExcel starts a BackgroundWorker whose DoWork builds one worksheet per DataSet.
 * Each sheet is filled by fifteen AddDataToExcel calls in a fixed order, with a row counter passed
 * by ref so every table starts below the last. Each table's title row is merged across its columns
 * through MergeTwoCells, which places the merge list where the spreadsheet schema expects it. The
 * completion handler then passes the file path to the caller's callback, or passes any exception
 * thrown while writing to the exception handler.
 */
using AsyncServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace RoleSheetExporter
{
    public partial class ExcelHelper
    {
        /// <summary>
        /// Returns at once. The workbook is written on a BackgroundWorker, and the callback
        /// receives the saved file's path once the work is done, or the exception handler its
        /// error.
        /// </summary>
        public static void GetExcel(Dictionary<string, DataSet> dataSets, ExcelSaveCallback excelSaveCallback, ExceptionHandler exceptionHandler)
        {
            // The argument and the result travel as string-keyed dictionaries. "callback" and
            // "datasets" go in, and DoWork puts "callback" and "path" into e.Result, so the two
            // handlers depend on those exact keys.
            var worker = new BackgroundWorker();
            worker.DoWork += worker_DoWork;
            // BackgroundWorker raises RunWorkerCompleted on the synchronization context captured
            // at RunWorkerAsync when there is one, so the callback and the exception handler may
            // run on the caller's UI thread rather than the worker thread.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // An exception in worker_DoWork, including one caused by a missing table in a data
                // set, arrives here as e.Error and goes to the exception handler instead of the
                // callback.
                if (e.Error != null)
                    exceptionHandler(e.Error);
                else
                    worker_RunWorkerCompleted(sender, e);
            };
            worker.RunWorkerAsync(new Dictionary<string, object> { { "callback", excelSaveCallback }, { "datasets", dataSets } });
        }

        private static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a DoWork that did not throw gets here, as accessing e.Result would rethrow its
            // error.
            ExcelSaveCallback callback = (ExcelSaveCallback)((Dictionary<string, object>)e.Result)["callback"];
            callback(((Dictionary<string, object>)e.Result)["path"].ToString());
        }

        public static string RandomString(int length)
        {
            // Builds a file name stem from 36 letters and digits, each character picked
            // independently; for length 10 that gives 36^10 possible names.
            Random random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Repeat yields the alphabet length times and each copy contributes one random
            // character, so a length of 0 gives an empty string.
            return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Records a merge of the range cell1Name:cell2Name. It creates the worksheet's MergeCells
        /// element on first use and reuses it afterwards, so each call appends one MergeCell.
        /// </summary>
        private static void MergeTwoCells(Worksheet worksheet, string cell1Name, string cell2Name)
        {
            // Get the MergeCells object 
            // in your Excel file.  
            var mergeCells = worksheet.Elements<MergeCells>().Count() > 0 ?
            worksheet.Elements<MergeCells>().First()
            : new MergeCells();

            // Insert the MergeCells object at the end of the worksheet.
            if (worksheet.Elements<MergeCells>().Count() <= 0)
            {
                // SpreadsheetML fixes the order of worksheet children, and mergeCells must follow
                // these elements. The new list therefore goes after the first one found, checked
                // from CustomSheetView down to SheetData. On the sheets built here only SheetData
                // exists, so the list lands right after it.
                if (worksheet.Elements<CustomSheetView>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<CustomSheetView>().First());
                }
                else
                {
                    if (worksheet.Elements<DataConsolidate>().Count() > 0)
                    {
                        worksheet.InsertAfter(mergeCells, worksheet.Elements<DataConsolidate>().First());
                    }
                    else
                    {
                        if (worksheet.Elements<SortState>().Count() > 0)
                        {
                            worksheet.InsertAfter(mergeCells, worksheet.Elements<SortState>().First());
                        }
                        else
                        {
                            if (worksheet.Elements<AutoFilter>().Count() > 0)
                            {
                                worksheet.InsertAfter(mergeCells, worksheet.Elements<AutoFilter>().First());
                            }
                            else
                            {
                                if (worksheet.Elements<Scenarios>().Count() > 0)
                                {
                                    worksheet.InsertAfter(mergeCells, worksheet.Elements<Scenarios>().First());
                                }
                                else
                                {
                                    if (worksheet.Elements<ProtectedRanges>().Count() > 0)
                                    {
                                        worksheet.InsertAfter(mergeCells, worksheet.Elements<ProtectedRanges>().First());
                                    }
                                    else
                                    {
                                        if (worksheet.Elements<SheetProtection>().Count() > 0)
                                        {
                                            worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetProtection>().First());
                                        }
                                        else
                                        {
                                            if (worksheet.Elements<SheetCalculationProperties>().Count() > 0)
                                            {
                                                worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetCalculationProperties>().First());
                                            }
                                            else
                                            {
                                                // This fallback needs a SheetData child; First
                                                // throws if the worksheet has none.
                                                worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetData>().First());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Create the merged cell and append it to the MergeCells  
            // collection.  
            string cn = cell1Name + ":" + cell2Name;
            MergeCell mergeCell = new MergeCell() { Reference = new StringValue(cn) };
            mergeCells.Append(mergeCell);
            // Saving writes the whole worksheet part after every merge, so each table added costs
            // one save.
            worksheet.Save();
        }

        /// <summary>
        /// Writes one titled table to sheetData starting at rowCounter and leaves rowCounter at the
        /// row where the next table should start. Column A stays empty in every row and the table
        /// fills from B. isMisc sets the title's width: B:C for miscellaneous tables, B:J
        /// otherwise.
        /// </summary>
        private static void AddDataToExcel(Worksheet sheet, SheetData sheetData, ref int rowCounter, DataTable refTable, string tableHeader, bool isMisc)
        {
            // Data columns map to B onward, so a table may have at most nine columns; a tenth
            // would index past J and throw.
            string[] colIndices = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J" };

            Row headRow = new Row();
            // The blank column-A cell carries no CellReference, while the cells after it do, built
            // from rowCounter.
            headRow.AppendChild(new Cell() { DataType = CellValues.String, CellValue = new CellValue(string.Empty) });

            // For a miscellaneous table the loop writes only C, giving B:C; otherwise it writes C
            // through J. Every cell repeats the title and style 2, so the whole merged range is
            // formatted.
            headRow.AppendChild(new Cell() { DataType = CellValues.String, CellReference = "B" + rowCounter.ToString(), StyleIndex = 2, CellValue = new CellValue(tableHeader) });
            for (int i = 2, col = (isMisc ? 2 : 9); i <= col; i++)
                headRow.AppendChild(new Cell() { DataType = CellValues.String, CellReference = colIndices[i] + rowCounter.ToString(), StyleIndex = 2, CellValue = new CellValue(tableHeader) });
            sheetData.Append(headRow);
            // The merge uses the same row number as the cells just written, so rowCounter must be
            // incremented only after this call.
            MergeTwoCells(sheet, "B" + rowCounter.ToString(), (isMisc ? "C" : "J") + rowCounter.ToString());
            rowCounter++;


            headRow = new Row();

            headRow.AppendChild(new Cell() { DataType = CellValues.String, CellValue = new CellValue(string.Empty) });
            int colCounter = 1;
            foreach (DataColumn col in refTable.Columns)
            {
                // Column names go in the table's second row with style 3, in the table's column
                // order.
                headRow.AppendChild(new Cell() { DataType = CellValues.String, CellReference = colIndices[colCounter] + rowCounter.ToString(), StyleIndex = 3, CellValue = new CellValue(col.ColumnName) });
                colCounter++;
            }
            sheetData.AppendChild(headRow);
            rowCounter++;

            foreach (DataRow dr in refTable.Rows)
            {
                headRow = new Row();

                headRow.AppendChild(new Cell() { DataType = CellValues.String, CellValue = new CellValue(string.Empty) });
                colCounter = 1;
                foreach (DataColumn dc in refTable.Columns)
                {
                    // Entity and Privilege columns take style 4 and all other values take style 1.
                    // The numbers index the cell formats in the styles part written by
                    // GeneratePartContent.
                    headRow.AppendChild(new Cell()
                    {
                        DataType = CellValues.String,
                        CellReference = colIndices[colCounter] + rowCounter.ToString(),
                        StyleIndex = (dc.ColumnName == "Entity" || dc.ColumnName == "Privilege") ? (uint)4 : (uint)1,
                        CellValue = new CellValue(string.IsNullOrEmpty(dr[dc].ToString()) ? "NONE" : dr[dc].ToString())
                    });
                    colCounter++;
                }
                sheetData.AppendChild(headRow);
                rowCounter++;
            }
            // Spacer rows keep rowCounter in step with the rows actually appended: two after a
            // miscellaneous table, three after the others. For example, a table starting at row 1
            // with five data rows uses rows 1 to 7, the spacers take rows 8 to 10, and the next
            // title lands on row 11.
            sheetData.AppendChild(new Row());
            rowCounter++;
            sheetData.AppendChild(new Row());
            rowCounter++;
            if (!isMisc)
            {
                sheetData.AppendChild(new Row());
                rowCounter++;
            }
        }

        /// <summary>
        /// Builds the workbook at a random path under the user profile and hands back the path once
        /// the document is disposed and so written. The data sets' dictionary keys are not used,
        /// only their values in enumeration order.
        /// </summary>
        private static void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, DataSet> dataSets = (Dictionary<string, DataSet>)((Dictionary<string, object>)e.Argument)["datasets"];
            var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = System.IO.Path.Combine(userProfilePath, RandomString(10) + ".xlsx");

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookpart = document.AddWorkbookPart();

                // The styles part is created before any sheet so that the style indices used by
                // AddDataToExcel resolve.
                WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();
                GeneratePartContent(stylesPart);

                document.WorkbookPart.Workbook = new Workbook();
                document.WorkbookPart.Workbook.Sheets = new Sheets();

                // SheetId is recomputed from the existing sheets on each pass, so the first sheet
                // gets 1 and each later sheet gets the current maximum plus 1.
                uint SheetId = 1;
                foreach (DataSet dataSet in dataSets.Values)
                {
                    // Add a WorksheetPart to the WorkbookPart.
                    WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();

                    var workSheetData = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(new OpenXmlElement[] { worksheetPart.Worksheet, workSheetData });

                    Sheets sheets = document.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                    var relationshipId = workbookpart.GetIdOfPart(worksheetPart);

                    if (sheets.Elements<Sheet>().Count() > 0)
                    {
                        SheetId = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                    }

                    var sheetName = dataSet.DataSetName;
                    // Excel rejects sheet names containing / \ * [ ] : so they are stripped; a
                    // name left empty after stripping is not handled here and Excel will refuse
                    // the workbook.
                    sheetName = sheetName.Replace("/", string.Empty).Replace(@"\", string.Empty).Replace(@"*", string.Empty).Replace(@"[", string.Empty).Replace(@"]", string.Empty).Replace(@":", string.Empty);
                    // Cutting at 30 characters keeps the name under Excel's 31-character limit.
                    if (sheetName.Length > 30)
                        sheetName = sheetName.Substring(0, 30);
                    // Excel also refuses two sheets of one name, whatever their case, as roles of
                    // one name in two business units would give, so a repeated name takes the
                    // sheet's id.
                    if (sheets.Elements<Sheet>().Any(s => string.Equals(s.Name.Value, sheetName, StringComparison.OrdinalIgnoreCase)))
                        sheetName = sheetName.Substring(0, Math.Min(sheetName.Length, 24)) + " (" + SheetId + ")";

                    Sheet sheet = new Sheet() { Id = relationshipId, SheetId = SheetId, Name = sheetName };

                    sheets.Append(sheet);

                    // Every sheet restarts at row 1, and the fifteen calls below share this
                    // counter, so their order sets the order of sections on the sheet.
                    int rowCounter = 1;

                    // Each named table must exist in the data set. The DataTableCollection indexer
                    // returns null for a missing name, and AddDataToExcel then throws on its
                    // Columns, failing the whole export through the exception handler.
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["cre_table"], "Core Records", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["crm_table"], "Core Records - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["me_table"], "Marketing", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["mm_table"], "Marketing - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["sae_table"], "Sales", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["sam_table"], "Sales - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["see_table"], "Services", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["sem_table"], "Services - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["bme_table"], "Business Management", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["bmm_table"], "Business Management - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["sme_table"], "Service Management", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["smm_table"], "Service Management - Miscellaneous Privileges", true);

                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["ce_table"], "Customization", false);
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["cm_table"], "Customization - Miscellaneous Privileges", true);

                    // Sorting through DefaultView and ToTable writes a sorted copy of the custom
                    // entities and needs an Entity column. The stored table keeps its row order,
                    // but its default view stays sorted.
                    dataSet.Tables["cee_table"].DefaultView.Sort = "Entity ASC";
                    AddDataToExcel(worksheetPart.Worksheet, workSheetData, ref rowCounter, dataSet.Tables["cee_table"].DefaultView.ToTable(), "Custom Entities", false);
                }
            }

            // The result is set only after the using block closes, so the path reaches the
            // callback after the file has been saved.
            e.Result = new Dictionary<string, object> { { "callback", ((Dictionary<string, object>)e.Argument)["callback"] }, { "path", path } };
        }
    }
}
