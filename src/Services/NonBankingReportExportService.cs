/*
 * Builds the Cash Wallet report for a ledger month, one day or a date range, and writes it to
 * Excel, PDF or both. GetReportDataAsync checks and narrows the dates through
 * ReportExportService.ResolveRangeAsync, then keeps the wallet entries from CashWalletService that
 * fall in that range. The export methods turn the result into figures and rows and hand them to
 * ReportDocumentWriter. Totals and counts are read from properties of NonBankingReportData.
 */
using KioskOperatorsTransactionManagement.Models;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// The Cash Wallet report of service receipts and cash expenditure for the ledger month, one day
/// or a date range inside it, and its Excel and PDF files.
/// </summary>
public class NonBankingReportExportService
{
    /// <summary>
    /// Seven headings. GetRows yields seven values in the same order and EntryColumnWeights has
    /// seven weights, so all three must change together.
    /// </summary>
    private static readonly string[] EntryHeadings =
    {
        "Date", "Entry Type", "Customer / Paid To", "Service / Details", "Reference", "Cash In", "Cash Out"
    };

    /// <summary>
    /// Relative PDF column widths; the writer scales them to the page, so only the ratios matter.
    /// For example, 26 out of a total of 98 gives Service / Details about a quarter of the row.
    /// </summary>
    private static readonly double[] EntryColumnWeights = { 8, 12, 20, 26, 12, 10, 10 };

    private readonly CashWalletService _cashWalletService;

    public NonBankingReportExportService()
    {
        // Each export service builds its own CashWalletService.
        _cashWalletService = new CashWalletService();
    }

    public async Task<NonBankingReportData> GetReportDataAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate)
    {
        // Throws before any entry is read when the ledger is missing or the dates are reversed or
        // fall outside its month.
        var (period, from, to) = await ReportExportService.ResolveRangeAsync(ledgerPeriodId, scope, fromDate, toDate);

        // Every entry of the period is loaded and then filtered in memory. Comparing
        // ReceiptDate.Date keeps entries timed later on the To date: with To on the 15th, an entry
        // at 18:30 on the 15th has Date equal to the 15th and is kept.
        var entries = (await _cashWalletService.GetNonBankingEntriesAsync(ledgerPeriodId))
            .Where(x => x.ReceiptDate.Date >= from && x.ReceiptDate.Date <= to)
            .ToList();

        // Only the entries and dates are set here; the figures in GetFigures are computed from
        // Entries by NonBankingReportData.
        return new NonBankingReportData
        {
            LedgerPeriodId = ledgerPeriodId,
            Year = period.Year,
            Month = period.Month,
            Scope = scope,
            FromDate = from,
            ToDate = to,
            Entries = entries
        };
    }

    public static string GetSuggestedBaseName(NonBankingReportData report)
        => ReportExportService.GetSuggestedBaseName("Non-Banking Register", report.Scope, report.PeriodName, report.FromDate, report.ToDate);

    public async Task<string> ExportExcelToPathAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate,
        string filePath)
    {
        // The ledger is read again on each export call.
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

    public async Task<ExportedReportFiles> ExportBothToPathsAsync(
        int ledgerPeriodId,
        ReportScope scope,
        DateTime fromDate,
        DateTime toDate,
        string excelFilePath,
        string pdfFilePath)
    {
        // One read feeds both files, so the Excel and PDF copies list the same entries.
        var report = await GetReportDataAsync(ledgerPeriodId, scope, fromDate, toDate);

        return new ExportedReportFiles
        {
            ExcelFilePath = WriteExcel(report, excelFilePath),
            PdfFilePath = WritePdf(report, pdfFilePath)
        };
    }

    private static string WriteExcel(NonBankingReportData report, string filePath)
        => ReportDocumentWriter.WriteExcel(filePath, report.ReportTitle, GetFigures(report), EntryHeadings, GetRows(report));

    private static string WritePdf(NonBankingReportData report, string filePath)
        => ReportDocumentWriter.WritePdf(filePath, report.ReportTitle, GetFigures(report), EntryHeadings, EntryColumnWeights, GetRows(report));

    /// <summary>
    /// Figures are listed in this order under the title in both files; the Period text depends on
    /// scope.
    /// </summary>
    private static List<(string Label, object? Value)> GetFigures(NonBankingReportData report) => new()
    {
        ("Period", ReportExportService.GetPeriodText(report.Scope, report.PeriodName, report.FromDate, report.ToDate)),
        ("Total Transactions", report.TotalTransactions),
        ("Service Cash Received", report.TotalCashReceived),
        ("Cash Expenditure Paid", report.TotalCashPaid),
        ("Net Cash Movement", report.NetCashMovement),
        ("Distinct Customers", report.DistinctCustomers),
        ("Entries with Reference", report.ReferenceCount)
    };

    /// <summary>
    /// Each entry becomes one row whose values line up with EntryHeadings by position.
    /// </summary>
    private static IEnumerable<object?[]> GetRows(NonBankingReportData report)
        => report.Entries.Select(x => new object?[]
        {
            x.ReceiptDate,
            x.EntryType,
            x.CustomerName,
            x.ServiceDescription,
            x.ReferenceNumber,
            x.CashIn,
            x.CashOut
        });
}
