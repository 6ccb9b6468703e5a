/*
 * Builds the banking transaction report for a ledger month, one day or a date range, and writes it
 * to Excel, PDF or both through ReportDocumentWriter. GetReportDataAsync validates the dates with
 * ResolveRangeAsync and loads the non-voided transactions in range. It takes the opening and
 * closing balances from SummaryService and, for monthly and daily scope, the latest
 * reconciliation. The date rules, file naming and period text are internal static so
 * NonBankingReportExportService applies them too.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// The banking transaction report for the ledger month, one day or a date range inside it, and
/// its Excel and PDF files. The Excel table uses the headings and opening-balance row that
/// ExcelImportService reads, so an exported register previews cleanly.
/// </summary>
public class ReportExportService
{
    /// <summary>
    /// Nine headings. GetRows yields nine values in the same order and RegisterColumnWeights has
    /// nine weights, so all three must change together.
    /// </summary>
    private static readonly string[] RegisterHeadings =
    {
        "Sl. No.", "Date", "Name of Customer", "Particulars", "Mode", "Amount",
        "Balance Before", "Balance After", "Journal Number"
    };

    /// <summary>
    /// Relative PDF widths; Particulars and Name of Customer get the widest columns.
    /// </summary>
    private static readonly double[] RegisterColumnWeights = { 5, 8, 18, 20, 7, 10, 10, 10, 12 };

    /// <summary>
    /// Both helper services are created with the export service and reused across its calls.
    /// </summary>
    private readonly SummaryService _summaryService;
    private readonly ReconciliationService _reconciliationService;

    public ReportExportService()
    {
        _summaryService = new SummaryService();
        _reconciliationService = new ReconciliationService();
    }

    public async Task<ReportData> GetReportDataAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate)
    {
        // Throws before the database is queried for transactions when the ledger is missing or the
        // dates are invalid.
        var (period, from, to) = await ResolveRangeAsync(ledgerPeriodId, scope, fromDate, toDate);

        using var db = new AppDbContext();

        // Read without tracking, since nothing is saved. The mode is included so GetRows can print
        // its Code. Voided rows are left out, and ordering by SerialNumber then Id keeps ties in
        // insertion order.
        var transactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted &&
                x.TransactionDate >= from &&
                x.TransactionDate <= to)
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // A range opens where the daily summary of its first day opens: the period opening with
        // every earlier day replayed.
        var summary = scope switch
        {
            ReportScope.Monthly => await _summaryService.GetMonthlySummaryAsync(ledgerPeriodId),
            ReportScope.Daily => await _summaryService.GetDailySummaryAsync(ledgerPeriodId, from),
            _ => _summaryService.BuildSummary(
                ledgerPeriodId,
                period.Year,
                period.Month,
                TransactionSummaryScope.Monthly,
                from,
                to,
                (await _summaryService.GetDailySummaryAsync(ledgerPeriodId, from)).OpeningBalance,
                transactions)
        };

        // Only monthly and daily reports carry a reconciliation; a date range gets null, so
        // GetFigures adds no reconciliation line.
        var reconciliation = scope switch
        {
            ReportScope.Monthly => await _reconciliationService.GetLatestMonthlyAsync(ledgerPeriodId),
            ReportScope.Daily => await _reconciliationService.GetLatestDailyAsync(ledgerPeriodId, from),
            _ => null
        };

        // The opening and closing balances are copied from the summary, so the figures block and
        // the opening row agree with it.
        return new ReportData
        {
            LedgerPeriodId = ledgerPeriodId,
            Year = period.Year,
            Month = period.Month,
            Scope = scope,
            FromDate = from,
            ToDate = to,
            OpeningBalance = summary.OpeningBalance,
            ClosingBalance = summary.ClosingBalance,
            Summary = summary,
            Reconciliation = reconciliation,
            Transactions = transactions
        };
    }

    public static string GetSuggestedBaseName(ReportData report)
        => GetSuggestedBaseName("Transaction Register", report.Scope, report.PeriodName, report.FromDate, report.ToDate);

    public async Task<string> ExportExcelToPathAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate,
        string filePath)
    {
        // Each single-format export reads the ledger again.
        return WriteExcel(await GetReportDataAsync(ledgerPeriodId, scope, fromDate, toDate), filePath);
    }

    public async Task<string> ExportPdfToPathAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate,
        string filePath)
    {
        return WritePdf(await GetReportDataAsync(ledgerPeriodId, scope, fromDate, toDate), filePath);
    }

    /// <summary>
    /// Both files are written from one read of the ledger, so they always show the same figures.
    /// </summary>
    public async Task<ExportedReportFiles> ExportBothToPathsAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate,
        string excelFilePath,
        string pdfFilePath)
    {
        var report = await GetReportDataAsync(ledgerPeriodId, scope, fromDate, toDate);

        return new ExportedReportFiles
        {
            ExcelFilePath = WriteExcel(report, excelFilePath),
            PdfFilePath = WritePdf(report, pdfFilePath)
        };
    }

    /// <summary>
    /// Checks that the ledger exists, that From is not after To and that both lie inside the
    /// ledger month; then Monthly covers the whole month and Daily the From date alone.
    /// </summary>
    internal static async Task<(LedgerPeriod Period, DateTime From, DateTime To)> ResolveRangeAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate)
    {
        // A short-lived context used only to look up the ledger period.
        using var db = new AppDbContext();

        var period = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId)
            ?? throw new InvalidOperationException("Ledger period was not found.");

        // monthEnd is the last calendar day of the month: for month 2 of a leap year, day 1 plus
        // one month minus one day gives day 29.
        var monthStart = new DateTime(period.Year, period.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        // Dates are compared without their time of day, so a From and To on the same day pass.
        if (fromDate.Date > toDate.Date)
        {
            throw new InvalidOperationException("From Date cannot be later than To Date.");
        }

        // Checked for every scope, including Monthly, which then replaces both dates with the
        // month bounds.
        if (fromDate.Date < monthStart || toDate.Date > monthEnd)
        {
            throw new InvalidOperationException($"Report dates must be within {monthStart:MMMM yyyy}.");
        }

        // Daily ignores the To date and covers the From day alone; any scope other than Monthly or
        // Daily keeps both dates as given, with times removed.
        return scope switch
        {
            ReportScope.Monthly => (period, monthStart, monthEnd),
            ReportScope.Daily => (period, fromDate.Date, fromDate.Date),
            _ => (period, fromDate.Date, toDate.Date)
        };
    }

    /// <summary>
    /// Daily names carry the From date, DateRange names carry both dates, and every other scope
    /// puts the period name before the report name.
    /// </summary>
    internal static string GetSuggestedBaseName(
        string reportName,
        ReportScope scope,
        string periodName,
        DateTime fromDate,
        DateTime toDate) => scope switch
    {
        ReportScope.Daily => $"{reportName} {fromDate:dd-MM-yyyy}",
        ReportScope.DateRange => $"{reportName} {fromDate:dd-MM-yyyy} to {toDate:dd-MM-yyyy}",
        _ => $"{periodName} {reportName}"
    };

    /// <summary>
    /// Monthly shows the period name; every other scope shows From to To, so Daily repeats the same
    /// date twice.
    /// </summary>
    internal static string GetPeriodText(ReportScope scope, string periodName, DateTime fromDate, DateTime toDate)
        => scope == ReportScope.Monthly ? periodName : $"{fromDate:dd-MM-yyyy} to {toDate:dd-MM-yyyy}";

    private static string WriteExcel(ReportData report, string filePath)
        => ReportDocumentWriter.WriteExcel(filePath, report.ReportTitle, GetFigures(report), RegisterHeadings, GetRows(report));

    private static string WritePdf(ReportData report, string filePath)
        => ReportDocumentWriter.WritePdf(filePath, report.ReportTitle, GetFigures(report), RegisterHeadings, RegisterColumnWeights, GetRows(report));

    /// <summary>
    /// Count/amount pairs are preformatted strings with two decimals in the current culture, while
    /// the balances stay decimals so the Excel cells remain numeric.
    /// </summary>
    private static List<(string Label, object? Value)> GetFigures(ReportData report)
    {
        var summary = report.Summary;

        var figures = new List<(string Label, object? Value)>
        {
            ("Period", GetPeriodText(report.Scope, report.PeriodName, report.FromDate, report.ToDate)),
            ("Opening KO Cash Holding Balance", report.OpeningBalance),
            ("Closing KO Cash Holding Balance", report.ClosingBalance),
            ("Deposits", $"{summary.DepositCount} / ₹{summary.DepositAmount:N2}"),
            ("Withdrawals", $"{summary.WithdrawalCount} / ₹{summary.WithdrawalAmount:N2}"),
            ("Fund Transfers", $"{summary.FundTransferCount} / ₹{summary.FundTransferAmount:N2}"),
            ("Adjustments", $"{summary.AdjustmentCount} / +₹{summary.AdjustmentIncreaseAmount:N2} / -₹{summary.AdjustmentDecreaseAmount:N2}"),
            ("Total Transactions", summary.TotalTransactions),
            ("Total Transaction Value", summary.TotalTransactionValue)
        };

        // Added only when a reconciliation was found for the scope.
        if (report.Reconciliation is { } reconciliation)
        {
            figures.Add(("Cash Reconciliation",
                $"{reconciliation.ReconciliationDate:dd-MM-yyyy} • Physical Cash ₹{reconciliation.PhysicalCash:N2} • " +
                $"Difference ₹{reconciliation.Difference:N2} • {(reconciliation.IsReconciled ? "RECONCILED" : "NOT RECONCILED")}"));
        }

        return figures;
    }

    /// <summary>
    /// The opening-balance row comes first, its amount in the Balance After column.
    /// </summary>
    private static IEnumerable<object?[]> GetRows(ReportData report)
    {
        // Null cells become empty cells in Excel and empty text in the PDF.
        yield return new object?[] { null, null, "Opening Balance", null, null, null, null, report.OpeningBalance, null };

        foreach (var transaction in report.Transactions)
        {
            // The mode column is empty when the transaction's mode was not loaded.
            yield return new object?[]
            {
                transaction.SerialNumber,
                transaction.TransactionDate,
                transaction.CustomerName,
                transaction.Particulars,
                transaction.TransactionMode?.Code,
                transaction.Amount,
                transaction.BalanceBefore,
                transaction.BalanceAfter,
                transaction.JournalNumber
            };
        }
    }
}
