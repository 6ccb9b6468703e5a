/*
 * Tests for workbook import. Each test builds a small workbook in the test's work folder with
 * ClosedXML, previews it and checks the readiness errors; where the workbook is ready, it imports
 * it into the current month's ledger.
 */
using ClosedXML.Excel;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Xunit;

namespace KioskOperatorsTransactionManagement.Tests;

public class ExcelImportJobTests : LedgerTestBase
{
    /// <summary>
    /// Lays out a sheet the importer reads: a title in row 1, the nine headings in row 3, and the
    /// opening balance in column H of row 4 beside an "Opening Balance" label. Data rows follow,
    /// one per array, starting at row 5, so the first data row is Excel row 5 in messages.
    /// </summary>
    private string WriteWorkbook(decimal openingBalance, params object?[][] rows)
    {
        var path = Path.Combine(WorkFolder, "ledger.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Ledger");
        sheet.Cell(1, 1).Value = "KO LEDGER";
        string[] headings = { "Sl. No.", "Date", "Name of Customer", "Particulars", "Mode", "Amount", "Balance Before", "Balance After", "Journal Number" };
        for (int column = 0; column < headings.Length; column++)
        {
            sheet.Cell(3, column + 1).Value = headings[column];
        }

        sheet.Cell(4, 3).Value = "Opening Balance";
        sheet.Cell(4, 8).Value = openingBalance;
        for (int row = 0; row < rows.Length; row++)
        {
            for (int column = 0; column < rows[row].Length; column++)
            {
                // FromObject lets each array mix numbers, dates, text and nulls; the
                // missing-amount test relies on null entries standing for empty cells.
                sheet.Cell(5 + row, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
            }
        }

        workbook.SaveAs(path);
        return path;
    }

    [Fact]
    public async Task J11_Import_PreviewsReadyAndImportsWithSheetSerialsAndAudit()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        // 1000 less the 300 deposit is 700, and the 200 withdrawal makes 900, matching the balance
        // columns, so no mismatch is counted. The lower-case "cd" still resolves to CD.
        var path = WriteWorkbook(1000m,
            new object?[] { 1, MonthStart, "Ann", "Cash deposit", "cd", 300, 1000, 700, "J-1" },
            new object?[] { 2, MonthStart.AddDays(1), "Bob", "Withdrawal", "ATMCW", 200, 700, 900, "J-2" });
        var service = new ExcelImportService();

        var preview = await service.PreviewAsync(path);
        Assert.Equal((2, 0, 0, 900m), (preview.ValidRows, preview.ErrorRows, preview.BalanceMismatchCount, preview.CalculatedClosingBalance));
        Assert.All(preview.Rows, x => Assert.Equal("READY", x.Status));
        Assert.Empty(await service.GetImportReadinessErrorsAsync(preview));

        var result = await service.ImportAsync(preview);
        Assert.Equal((2, 1000m, 900m, 0), (result.ImportedTransactions, result.OpeningBalance, result.ClosingBalance, result.WarningCount));

        var imported = await new TransactionService().GetTransactionsForPeriodAsync(period.Id);
        Assert.Equal(new[] { 1, 2 }, imported.Select(x => x.SerialNumber));
        Assert.Equal(new[] { 700m, 900m }, imported.Select(x => x.BalanceAfter));
        Assert.Equal("CD", imported[0].TransactionMode!.Code);

        var audit = await new AuditLogService().GetLedgerHistoryAsync(period.Id);
        // Two transactions yield three import audit rows, and exactly one audit row of the ledger
        // has no transaction id.
        Assert.Equal(3, audit.Count(x => x.Action == AuditAction.Import));
        Assert.Single(audit, x => x.TransactionId == null);
    }

    [Fact]
    public async Task Readiness_RefusesAnotherOpeningBalanceAndALedgerWithHistory()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var service = new ExcelImportService();
        // The workbook's opening of 1500 differs from the ledger's 1000, so readiness reports a
        // mismatch.
        var path = WriteWorkbook(1500m,
            new object?[] { 1, Today, "Ann", "", "CD", 300, 1500, 1200, "J-1" });
        var preview = await service.PreviewAsync(path);

        var errors = await service.GetImportReadinessErrorsAsync(preview);
        Assert.Contains(errors, x => x.StartsWith("Opening Balance mismatch"));

        // One live entry adds a second refusal, and ImportAsync itself throws, not only the
        // readiness check.
        await AddAsync(period.Id, "CD", 1m);
        errors = await service.GetImportReadinessErrorsAsync(preview);
        Assert.Contains(errors, x => x.Contains("already contains transaction history"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportAsync(preview));
    }

    [Fact]
    public async Task Preview_UnknownModeOrMissingAmountIsAnErrorRowThatBlocksImport()
    {
        await OpenCurrentMonthAsync(1000m, 500m);
        var service = new ExcelImportService();
        // Row one has an unknown mode and row two has no amount. Row three has valid values but
        // empty balance columns, which the preview marks only as a warning.
        var path = WriteWorkbook(1000m,
            new object?[] { 1, Today, "Ann", "", "CASHX", 300, null, null, "J-1" },
            new object?[] { 2, Today, "Bob", "", "CD", null, null, null, "J-2" },
            new object?[] { 3, Today, "Cy", "", "CD", 100, null, null, "J-3" });

        var preview = await service.PreviewAsync(path);

        Assert.Equal(new[] { "ERROR", "ERROR", "WARNING" }, preview.Rows.Select(x => x.Status));
        Assert.False(preview.CanImport);
        var errors = await service.GetImportReadinessErrorsAsync(preview);
        Assert.Contains("Excel row 5, Sl. 1: Unknown transaction mode 'CASHX'.", errors);
        Assert.Contains("Excel row 6, Sl. 2: Transaction amount must be greater than zero.", errors);
    }
}
