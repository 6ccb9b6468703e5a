/*
 * Tests the banking and wallet report exports and the month-closing delete against a seeded
 * current month. A shared fixture opens the month with an opening balance of 1000 and adds four
 * CD, ATMCW and LU - entries, one of them voided. The tests check the report balances and totals,
 * then the files each export writes. They also check that an exported Excel file reads back
 * through the import preview. The closing test checks what the delete refuses, then that it
 * removes every ledger row while the transaction modes and exported files remain.
 */
using System.Text;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace KioskOperatorsTransactionManagement.Tests;

public class ReportAndClosingJobTests : LedgerTestBase
{
    private static readonly DateTime SecondDay = MonthStart.AddDays(1);
    /// <summary>
    /// The last day of the current month, e.g. 31 for a 31-day month.
    /// </summary>
    private static readonly DateTime MonthEnd = MonthStart.AddMonths(1).AddDays(-1);

    /// <summary>
    /// Opening 1000: CD 300 on the 1st, then ATMCW 500, a voided CD 50 and LU - 20 on the 2nd.
    /// </summary>
    private static async Task<LedgerPeriod> OpenMonthWithEntriesAsync()
    {
        // The opening balance is 1000 and the opening cash in hand is 500.
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        await AddAsync(period.Id, "CD", 300m, MonthStart, "J-1");
        await AddAsync(period.Id, "ATMCW", 500m, SecondDay, "J-2");
        var voided = await AddAsync(period.Id, "CD", 50m, SecondDay, "J-3");
        // The voided row stays in the ledger, so later reports leave it out but the closing delete
        // still counts it.
        await new TransactionService().VoidTransactionAsync(voided.Id, "wrong customer");
        await AddAsync(period.Id, "LU -", 20m, SecondDay, "J-4");
        return period;
    }

    /// <summary>
    /// Reads at most the first five bytes, so a shorter file gives a shorter string and the
    /// assertion fails.
    /// </summary>
    private static string ReadHeader(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[5];
        return Encoding.ASCII.GetString(header, 0, stream.Read(header, 0, 5));
    }

    [Fact]
    public async Task J13_MonthlyBankingReport_ExportsAnExcelThatPreviewsBackAndAPdf()
    {
        var period = await OpenMonthWithEntriesAsync();
        var reports = new ReportExportService();

        var report = await reports.GetReportDataAsync(period.Id, ReportScope.Monthly, MonthStart, MonthEnd);
        // The expected figures follow 1000 - 300 (CD) + 500 (ATMCW) - 20 (LU -) = 1180, with the
        // voided CD 50 left out of both the balance and the count of 3.
        Assert.Equal((1000m, 1180m, 3), (report.OpeningBalance, report.ClosingBalance, report.Transactions.Count));
        Assert.Equal((1, 1, 20m), (report.Summary.DepositCount, report.Summary.WithdrawalCount, report.Summary.AdjustmentDecreaseAmount));
        Assert.Equal($"{report.PeriodName} Transaction Register", ReportExportService.GetSuggestedBaseName(report));

        var files = await reports.ExportBothToPathsAsync(period.Id, ReportScope.Monthly, MonthStart, MonthEnd,
            Path.Combine(WorkFolder, "month.xlsx"), Path.Combine(WorkFolder, "month.pdf"));
        Assert.True(files.BothExist);
        // Every PDF file starts with the bytes "%PDF-".
        Assert.Equal("%PDF-", ReadHeader(files.PdfFilePath));

        var preview = await new ExcelImportService().PreviewAsync(files.ExcelFilePath);
        // The preview recomputes 1180 from the exported rows with no errors or balance mismatches,
        // so the export and the import agree.
        Assert.Equal((1000m, 1180m, 0, 0), (preview.OpeningBalance, preview.CalculatedClosingBalance, preview.ErrorRows, preview.BalanceMismatchCount));
        // The source serials skip 3, the voided J-3 entry, so serials keep their place in the full
        // ledger.
        Assert.Equal(new[] { 1, 2, 4 }, preview.Rows.Select(x => x.SourceSerialNumber!.Value));
        Assert.Equal(new[] { "CD", "ATMCW", "LU -" }, preview.Rows.Select(x => x.ModeCode));
    }

    [Fact]
    public async Task DailyAndRangeReports_OpenAtTheEarlierDaysClosing()
    {
        var period = await OpenMonthWithEntriesAsync();
        var reconciliation = await new ReconciliationService().SaveReconciliationAsync(
            period.Id, SecondDay, ReconciliationScope.Daily, 1180m, "");
        var reports = new ReportExportService();

        // With Daily scope the report covers only SecondDay, even though MonthEnd is passed as the
        // end date.
        var daily = await reports.GetReportDataAsync(period.Id, ReportScope.Daily, SecondDay, MonthEnd);
        // The opening 700 is the closing of the 1st (1000 - 300), then +500 - 20 gives 1180.
        Assert.Equal((SecondDay, SecondDay, 700m, 1180m), (daily.FromDate, daily.ToDate, daily.OpeningBalance, daily.ClosingBalance));
        // The daily reconciliation saved for SecondDay is attached to the daily report.
        Assert.Equal(reconciliation.Id, daily.Reconciliation!.Id);

        var range = await reports.GetReportDataAsync(period.Id, ReportScope.DateRange, SecondDay, MonthEnd);
        // Only the two live SecondDay entries count; the voided one is left out.
        Assert.Equal((700m, 1180m, 2), (range.OpeningBalance, range.ClosingBalance, range.Summary.TotalTransactions));
        // The same dates under DateRange scope do not pick up the daily reconciliation.
        Assert.Null(range.Reconciliation);
        Assert.Equal("%PDF-", ReadHeader(await reports.ExportPdfToPathAsync(
            period.Id, ReportScope.DateRange, SecondDay, MonthEnd, Path.Combine(WorkFolder, "range.pdf"))));
    }

    [Fact]
    public async Task NonBankingReport_TotalsReceivedPaidAndNet_RefusesBadDates()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var wallet = new CashWalletService();
        await wallet.AddServiceReceiptAsync(period.Id, Today, "Ann", "Photocopy", 120m, "R-1", "");
        await wallet.AddServiceReceiptAsync(period.Id, Today, "", "Lamination", 30m, "", "");
        await wallet.AddCashExpenditureAsync(period.Id, Today, "Shop", "Paper", 45m, "", "");
        var reports = new NonBankingReportExportService();

        var report = await reports.GetReportDataAsync(period.Id, ReportScope.Daily, Today, Today);
        // Three wallet entries: received 120 + 30 = 150, paid 45, net 150 - 45 = 105.
        Assert.Equal((3, 150m, 45m, 105m), (report.TotalTransactions, report.TotalCashReceived, report.TotalCashPaid, report.NetCashMovement));

        var excel = await reports.ExportExcelToPathAsync(period.Id, ReportScope.Monthly, MonthStart, MonthEnd, Path.Combine(WorkFolder, "wallet.xlsx"));
        // ExcelExists is checked on a new ExportedReportFiles holding only the returned path.
        Assert.True(new ExportedReportFiles { ExcelFilePath = excel }.ExcelExists);

        var inverted = await Assert.ThrowsAsync<InvalidOperationException>(
            () => reports.GetReportDataAsync(period.Id, ReportScope.DateRange, MonthEnd, MonthStart));
        // A from-date later than the to-date is refused with this message.
        Assert.Contains("cannot be later", inverted.Message);
        // A from-date the day before the month starts is also refused, here by the banking report
        // service.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ReportExportService().GetReportDataAsync(period.Id, ReportScope.DateRange, MonthStart.AddDays(-1), MonthEnd));
    }

    [Fact]
    public async Task J14_MonthClosing_ExportsThenDeletesEveryRowOfTheLedger()
    {
        var period = await OpenMonthWithEntriesAsync();
        await new CashWalletService().AddServiceReceiptAsync(period.Id, Today, "Ann", "Photocopy", 10m, "", "");
        var excelPath = Path.Combine(WorkFolder, "close.xlsx");
        var pdfPath = Path.Combine(WorkFolder, "close.pdf");
        var closing = new MonthClosingService();

        var files = await new ReportExportService().ExportBothToPathsAsync(period.Id, ReportScope.Monthly, MonthStart, MonthEnd, excelPath, pdfPath);
        // The files exist, but the delete is refused until a monthly reconciliation has been
        // saved.
        var unreconciled = await Assert.ThrowsAsync<InvalidOperationException>(
            () => closing.PermanentlyDeleteCurrentLedgerAsync(period.Id, excelPath, pdfPath, "DELETE"));
        Assert.Contains("reconciliation is required", unreconciled.Message);

        await new ReconciliationService().SaveReconciliationAsync(period.Id, Today, ReconciliationScope.Monthly, 1180m, "");
        // The confirmation word is case-sensitive, so "delete" fails and the period is kept.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => closing.PermanentlyDeleteCurrentLedgerAsync(period.Id, excelPath, pdfPath, "delete"));
        Assert.True(await new LedgerPeriodService().HasAnyLedgerPeriodAsync());

        // The padded " DELETE " is accepted, so surrounding spaces are trimmed before the word is
        // compared.
        var result = await closing.PermanentlyDeleteCurrentLedgerAsync(period.Id, files.ExcelFilePath, files.PdfFilePath, " DELETE ");

        // Four includes the voided transaction; 1180 is the same closing as the monthly report.
        Assert.Equal((4, 1180m), (result.DeletedTransactionCount, result.ClosingBalance));
        Assert.False(await new LedgerPeriodService().HasAnyLedgerPeriodAsync());
        using var db = new AppDbContext();
        // The sum is zero only if every one of these ledger and wallet tables is empty.
        Assert.Equal(0, await db.Transactions.CountAsync() + await db.AuditLogs.CountAsync() + await db.Reconciliations.CountAsync()
            + await db.CashWalletPeriods.CountAsync() + await db.CashWalletServiceReceipts.CountAsync() + await db.CashWalletDailyOpenings.CountAsync());
        // The transaction modes are not ledger data, so all 15 remain after closing.
        Assert.Equal(15, await db.TransactionModes.CountAsync());
        // The exported Excel and PDF files are still on disk after the database rows are gone.
        Assert.True(files.BothExist);
    }
}
