/*
 * Renders one report layout to Excel with ClosedXML and to PDF with PdfSharpCore: a title, a block
 * of label/value figures, then a headed table. Callers pass headings and rows as parallel arrays,
 * and each row value is placed by index under its heading. Both writers resolve the output path
 * through PrepareOutputPath and return the full path they saved to. In the PDF, DrawRow starts a
 * new landscape page, and repeats the headings there, whenever the next line would cross the
 * bottom margin.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// Writes one report layout for both report services: a title, label/value figures, then a
/// table. Decimals are shown with two decimals and dates as dd-MM-yyyy.
/// </summary>
internal static class ReportDocumentWriter
{
    // Arial is on every Windows machine; where it is missing the PDF font resolver falls back to
    // an installed font.
    private const string PdfFontFamily = "Arial";

    public static string WriteExcel(
        string filePath,
        string title,
        IReadOnlyList<(string Label, object? Value)> figures,
        string[] headings,
        IEnumerable<object?[]> rows)
    {
        // A blank path throws here, before any workbook is built.
        var fullPath = PrepareOutputPath(filePath);

        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Report");

        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;

        // Row 2 is left empty between the title and the figures.
        int rowNumber = 3;

        foreach (var (label, value) in figures)
        {
            sheet.Cell(rowNumber, 1).Value = label;
            SetCell(sheet.Cell(rowNumber, 2), value);
            rowNumber++;
        }

        // Leaves one empty row between the figures and the table headings.
        rowNumber++;

        for (int column = 0; column < headings.Length; column++)
        {
            sheet.Cell(rowNumber, column + 1).Value = headings[column];
            sheet.Cell(rowNumber, column + 1).Style.Font.Bold = true;
        }

        // rowNumber still points at the heading row, so it is advanced before each data row is
        // written.
        foreach (var row in rows)
        {
            rowNumber++;

            // Loops over the row's own length, not the heading count.
            for (int column = 0; column < row.Length; column++)
            {
                SetCell(sheet.Cell(rowNumber, column + 1), row[column]);
            }
        }

        // Column widths are fitted only after every cell has its value.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(fullPath);
        return fullPath;
    }

    public static string WritePdf(
        string filePath,
        string title,
        IReadOnlyList<(string Label, object? Value)> figures,
        string[] headings,
        double[] columnWeights,
        IEnumerable<object?[]> rows)
    {
        var fullPath = PrepareOutputPath(filePath);

        const double margin = 30;
        const double lineHeight = 14;
        var titleFont = new XFont(PdfFontFamily, 13, XFontStyle.Bold);
        var boldFont = new XFont(PdfFontFamily, 8, XFontStyle.Bold);
        var font = new XFont(PdfFontFamily, 8, XFontStyle.Regular);

        using var document = new PdfDocument();
        document.Info.Title = title;

        // page and graphics are assigned by the first NewPage call, before any drawing takes
        // place.
        PdfPage page = null!;
        XGraphics graphics = null!;
        double y = 0;
        double[] columnWidths = Array.Empty<double>();

        void NewPage()
        {
            // Disposes the previous page's graphics before moving to a new page; on the first call
            // graphics is still null.
            graphics?.Dispose();
            page = document.AddPage();
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            graphics = XGraphics.FromPdfPage(page);
            y = margin;

            // Widths are worked out per page from the page width less both margins. On a page 842
            // points wide, 782 remain, so a weight of 10 out of 100 gets 78.2 points.
            var totalWeight = columnWeights.Sum();
            columnWidths = columnWeights
                .Select(x => (page.Width.Point - 2 * margin) * x / totalWeight)
                .ToArray();
        }

        void DrawRow(IReadOnlyList<string> cells, XFont rowFont)
        {
            // On overflow, a new page is started and the headings are drawn at its top first. They
            // fit on the fresh page, so the recursion goes only one level deep.
            if (y + lineHeight > page.Height.Point - margin)
            {
                NewPage();
                DrawRow(headings, boldFont);
            }

            double x = margin;

            for (int column = 0; column < cells.Count; column++)
            {
                // Each cell is cut to its column width minus 4 points and drawn 2 points in,
                // leaving a gap on both sides; the baseline sits 10 points below the row top.
                graphics.DrawString(Fit(graphics, cells[column], rowFont, columnWidths[column] - 4),
                    rowFont, XBrushes.Black, new XPoint(x + 2, y + 10));
                x += columnWidths[column];
            }

            // x now stands at the right edge of the last cell, so the rule spans only the drawn
            // columns.
            graphics.DrawLine(XPens.LightGray, margin, y + lineHeight, x, y + lineHeight);
            y += lineHeight;
        }

        NewPage();
        graphics.DrawString(title, titleFont, XBrushes.Black, new XPoint(margin, y + 12));
        // The title takes 26 points; each figure line then takes 12.
        y += 26;

        foreach (var (label, value) in figures)
        {
            graphics.DrawString(label, boldFont, XBrushes.Black, new XPoint(margin, y + 10));
            graphics.DrawString(Format(value), font, XBrushes.Black, new XPoint(margin + 180, y + 10));
            y += 12;
        }

        y += 10;
        DrawRow(headings, boldFont);

        foreach (var row in rows)
        {
            DrawRow(row.Select(Format).ToList(), font);
        }

        // The last page's graphics must be disposed before Save so its drawing is flushed.
        graphics.Dispose();
        document.Save(fullPath);
        return fullPath;
    }

    private static string PrepareOutputPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("An output file path is required.", nameof(filePath));
        }

        // A relative path is resolved against the current directory; the folder is created if it
        // is missing.
        var fullPath = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return fullPath;
    }

    private static void SetCell(IXLCell cell, object? value)
    {
        // FromObject turns null into an empty cell and keeps numbers and dates as typed values, so
        // Excel can sum and sort them.
        cell.Value = XLCellValue.FromObject(value);

        // Only the display changes: decimals show with thousands separators and two places, and
        // dates as dd-MM-yyyy.
        if (value is decimal)
        {
            cell.Style.NumberFormat.Format = "#,##0.00";
        }
        else if (value is DateTime)
        {
            cell.Style.DateFormat.Format = "dd-MM-yyyy";
        }
    }

    /// <summary>
    /// Produces the PDF text. Decimals follow the current culture with two places, dates always use
    /// dd-MM-yyyy, and null becomes empty. For example, 1234.5m is shown as 1,234.50 under an
    /// English culture.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        decimal amount => amount.ToString("N2", CultureInfo.CurrentCulture),
        DateTime date => date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Shortens text that would run into the next column, ending it with "…".
    /// </summary>
    private static string Fit(XGraphics graphics, string text, XFont font, double width)
    {
        // Text that fits is returned unchanged. Otherwise characters are removed from the end
        // until the text plus an ellipsis fits. If even the ellipsis alone is too wide, the loop
        // ends at empty text and only the ellipsis is returned.
        if (graphics.MeasureString(text, font).Width <= width)
        {
            return text;
        }

        while (text.Length > 0 && graphics.MeasureString(text + "…", font).Width > width)
        {
            text = text[..^1];
        }

        return text + "…";
    }
}
