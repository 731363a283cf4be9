/*
 * Builds the one stylesheet that the exported workbook uses. It defines two fonts, three fills and
 * two borders, and combines them into five cell formats that cells select by StyleIndex. Each
 * font, fill, border and cell format is identified by its position in its list. Reordering any
 * list therefore changes what every existing StyleIndex or FontId, FillId and BorderId value
 * points to.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RoleSheetExporter
{
    public partial class ExcelHelper
    {
        /// <summary>
        /// Gives the workbook the cell formats that AddDataToExcel refers to by StyleIndex:
        /// 0 default, 1 data cell, 2 section title, 3 column header, 4 Entity/Privilege name.
        /// </summary>
        private static void GeneratePartContent(WorkbookStylesPart part)
        {
            // Font 0 is the default, font 1 its bold form.
            Fonts fonts = new Fonts(
                new Font(new FontSize() { Val = 11D }, new FontName() { Val = "Calibri" }),
                new Font(new Bold(), new FontSize() { Val = 11D }, new FontName() { Val = "Calibri" })) { Count = 2U };

            // Excel requires the first two fills to be none and gray125; fill 2 is the title's.
            Fills fills = new Fills(
                new Fill(new PatternFill() { PatternType = PatternValues.None }),
                new Fill(new PatternFill() { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor() { Rgb = "FFD9E1F2" }) { PatternType = PatternValues.Solid })) { Count = 3U };

            // Border 0 is none, border 1 thin on every side.
            Borders borders = new Borders(
                new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()),
                new Border(
                    new LeftBorder(new Color() { Indexed = 64U }) { Style = BorderStyleValues.Thin },
                    new RightBorder(new Color() { Indexed = 64U }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color() { Indexed = 64U }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color() { Indexed = 64U }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder())) { Count = 2U };

            // The single master cell style, at index 0. It uses the default font, no fill and no
            // border, and every cell format below inherits from it through FormatId = 0.
            CellStyleFormats cellStyleFormats = new CellStyleFormats(
                new CellFormat() { NumberFormatId = 0U, FontId = 0U, FillId = 0U, BorderId = 0U }) { Count = 1U };

            // Count must match the number of children. With five entries, the valid StyleIndex
            // range is 0 to 4. Formats 3 and 4 are identical, bold text inside a thin border, so
            // header and name cells look the same.
            CellFormats cellFormats = new CellFormats(
                new CellFormat() { NumberFormatId = 0U, FontId = 0U, FillId = 0U, BorderId = 0U, FormatId = 0U },
                new CellFormat() { NumberFormatId = 0U, FontId = 0U, FillId = 0U, BorderId = 1U, FormatId = 0U, ApplyBorder = true },
                new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center })
                {
                    // The title format combines bold font 1, solid light fill 2 and thin border 1,
                    // centred. The Apply flags mark each of these as applied over the master
                    // style.
                    NumberFormatId = 0U, FontId = 1U, FillId = 2U, BorderId = 1U, FormatId = 0U,
                    ApplyFont = true, ApplyFill = true, ApplyBorder = true, ApplyAlignment = true
                },
                new CellFormat() { NumberFormatId = 0U, FontId = 1U, FillId = 0U, BorderId = 1U, FormatId = 0U, ApplyFont = true, ApplyBorder = true },
                new CellFormat() { NumberFormatId = 0U, FontId = 1U, FillId = 0U, BorderId = 1U, FormatId = 0U, ApplyFont = true, ApplyBorder = true }) { Count = 5U };

            // Names master format 0 as the built-in Normal style, BuiltinId 0.
            CellStyles cellStyles = new CellStyles(
                new CellStyle() { Name = "Normal", FormatId = 0U, BuiltinId = 0U }) { Count = 1U };

            // The children follow the schema's sequence for a stylesheet: fonts, fills, borders,
            // cell style formats, cell formats, then cell styles. A styles part with these
            // elements out of that order does not validate.
            part.Stylesheet = new Stylesheet(fonts, fills, borders, cellStyleFormats, cellFormats, cellStyles);
        }
    }
}
