/*
 * Checks ExcelHelper.GetExcel end to end. The first test builds role DataSets shaped like
 * RoleSheet's and waits for the save callback. It then opens the saved file with the Open XML SDK
 * and checks sheet names, section titles, merges, cell text and row order. The second test checks
 * that a failing export reaches the exception handler, and removes any workbook the export left in
 * the profile folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RoleSheetExporter;
using Xunit;

public class ExcelHelperTests
{
    // The sections in the order worker_DoWork writes them, with their titles.
    static readonly string[][] Sections =
    {
        new[] { "cre_table", "Core Records" }, new[] { "crm_table", "Core Records - Miscellaneous Privileges" },
        new[] { "me_table", "Marketing" }, new[] { "mm_table", "Marketing - Miscellaneous Privileges" },
        new[] { "sae_table", "Sales" }, new[] { "sam_table", "Sales - Miscellaneous Privileges" },
        new[] { "see_table", "Services" }, new[] { "sem_table", "Services - Miscellaneous Privileges" },
        new[] { "bme_table", "Business Management" }, new[] { "bmm_table", "Business Management - Miscellaneous Privileges" },
        new[] { "sme_table", "Service Management" }, new[] { "smm_table", "Service Management - Miscellaneous Privileges" },
        new[] { "ce_table", "Customization" }, new[] { "cm_table", "Customization - Miscellaneous Privileges" },
        new[] { "cee_table", "Custom Entities" }
    };

    /// <summary>
    /// Builds the same tables and columns as RoleSheet.GetDataSet, with four rows: one core record,
    /// one core miscellaneous privilege with an empty level, and two custom entities added out of
    /// alphabetical order.
    /// </summary>
    static DataSet RoleDataSet(string name)
    {
        var dataSet = new DataSet(name);
        foreach (var section in Sections)
        {
            var table = dataSet.Tables.Add(section[0]);
            if (section[1].EndsWith("Privileges"))
                table.Columns.AddRange(new[] { new DataColumn("Privilege"), new DataColumn("Level") });
            else
                foreach (var column in new[] { "Entity", "Create", "Read", "Write", "Delete", "Append", "Append To", "Assign", "Share" })
                    table.Columns.Add(column);
        }
        dataSet.Tables["cre_table"].Rows.Add("Account", "Organization", "User", "", "", "", "", "", "");
        dataSet.Tables["crm_table"].Rows.Add("prvPublishDuplicateRule", "");
        dataSet.Tables["cee_table"].Rows.Add("Zeta", "User");
        dataSet.Tables["cee_table"].Rows.Add("Alpha", "Business Unit");
        return dataSet;
    }

    [Fact]
    public void GetExcelWritesOneSheetPerRoleWithItsSections()
    {
        string path = null;
        var done = new ManualResetEventSlim();
        var role = RoleDataSet("Sales Manager");
        // Three roles: the second name contains characters that sheet names can't hold, and the
        // third repeats the first name.
        ExcelHelper.GetExcel(new Dictionary<string, DataSet> { { "1", role }, { "2", RoleDataSet("a/b:c") }, { "3", RoleDataSet("Sales Manager") } },
            p => { path = p; done.Set(); }, ex => done.Set());
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));

        try
        {
            using (var document = SpreadsheetDocument.Open(path, false))
            {
                var workbook = document.WorkbookPart;
                // Roles of one name in two business units get sheets of their own names.
                Assert.Equal(new[] { "Sales Manager", "abc", "Sales Manager (3)" }, workbook.Workbook.Sheets.Elements<Sheet>().Select(s => s.Name.Value));

                // Only the first sheet, the first role's, is checked cell by cell.
                var sheet = ((WorksheetPart)workbook.GetPartById(workbook.Workbook.Sheets.Elements<Sheet>().First().Id)).Worksheet;
                // Cells without a reference are skipped, since they can't be keyed.
                var cells = sheet.Descendants<Cell>().Where(c => c.CellReference != null)
                    // Read as a spreadsheet program does: an inline string's text is in <is>, not <v>.
                    .ToDictionary(c => c.CellReference.Value, c => c.DataType == CellValues.InlineString ? c.InlineString?.InnerText : c.CellValue.Text);
                var merges = sheet.Descendants<MergeCell>().Select(m => m.Reference.Value).ToList();

                // Sections follow each other in a fixed layout starting at row 1; row tracks where
                // the next section's title should be.
                int row = 1;
                foreach (var section in Sections)
                {
                    bool misc = section[1].EndsWith("Privileges");
                    Assert.Equal(section[1], cells["B" + row]);
                    Assert.Contains("B" + row + ":" + (misc ? "C" : "J") + row, merges);
                    // A section takes 2 rows before its data, then its data rows, then 2 more rows
                    // for a miscellaneous section or 3 for an entity section. For cre_table with
                    // one row, 1 + 2 + 1 + 3 = 7, so the Core Records miscellaneous section starts
                    // at row 7.
                    row += 2 + role.Tables[section[0]].Rows.Count + (misc ? 2 : 3);
                }

                // Data starts two rows below the title. Empty levels are written as NONE, as E3
                // (Account's Write) and C9 (the misc privilege's Level) show.
                Assert.Equal("Account", cells["B3"]);
                Assert.Equal("Organization", cells["C3"]);
                Assert.Equal("NONE", cells["E3"]);
                Assert.Equal("NONE", cells["C9"]);
                // After the loop, row is the custom entities' title row plus 7. So row - 6 is
                // their header and row - 5 and row - 4 are the data rows. Alpha appearing before
                // Zeta shows the rows are written in name order, not insertion order.
                Assert.Equal("Entity", cells["B" + (row - 6)]);
                Assert.Equal("Alpha", cells["B" + (row - 5)]);
                Assert.Equal("Zeta", cells["B" + (row - 4)]);
            }
        }
        finally
        {
            // The saved file is removed even if an assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public void GetExcelHandsAFailedExportToTheExceptionHandler()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Workbooks already in the profile folder are listed first, so only files this test
        // creates are removed afterwards.
        var before = Directory.GetFiles(home, "*.xlsx");
        var role = RoleDataSet("Sales Manager");
        // Removing cee_table makes the worker fail on a table it reads by name.
        role.Tables.Remove("cee_table");
        Exception caught = null;
        var done = new ManualResetEventSlim();
        ExcelHelper.GetExcel(new Dictionary<string, DataSet> { { "1", role } }, p => done.Set(), ex => { caught = ex; done.Set(); });

        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        Assert.NotNull(caught);
        foreach (var partial in Directory.GetFiles(home, "*.xlsx").Except(before))
            File.Delete(partial);
    }
}
