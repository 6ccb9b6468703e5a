/*
 * Permanently removes a month's ledger period and all rows tied to it, but only after checking
 * proof that the month was exported and reconciled. GetClosingStateAsync combines the period, the
 * monthly summary from SummaryService and the latest monthly reconciliation from
 * ReconciliationService into one state object. PermanentlyDeleteCurrentLedgerAsync checks the
 * confirmation text and validates both export files, which ValidateExportFile routes by extension
 * to a ZIP-entry check or a header check. It then recomputes the state and deletes the rows inside
 * one transaction on an explicitly opened SQLite connection, and compacts the database only after
 * the commit.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.EntityFrameworkCore;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// Performs final month closure.
///
/// 1. The latest fully reconciled MONTHLY reconciliation proves the cash balance.
/// 2. Monthly Excel and PDF exports are verified before deletion.
/// 3. Only the selected month's ledger, transactions, daily cash wallet rows,
///    reconciliations, and linked audit logs are deleted.
/// 4. Deletion is committed first, then SQLite is compacted.
/// </summary>
public class MonthClosingService
{
    /// <summary>
    /// Both helper services are created once in the constructor and reused for every call on this
    /// instance.
    /// </summary>
    private readonly SummaryService _summaryService;
    private readonly ReconciliationService _reconciliationService;

    public MonthClosingService()
    {
        _summaryService = new SummaryService();
        _reconciliationService = new ReconciliationService();
    }

    /// <summary>
    /// Returns the current state of a ledger period:
    /// summary, latest monthly reconciliation, and whether it is safe to close.
    /// </summary>
    public async Task<MonthClosingState> GetClosingStateAsync(int ledgerPeriodId)
    {
        // This context only reads the period; the summary and the reconciliation are loaded by the
        // helper services through their own calls.
        using var db = new AppDbContext();

        var period = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (period is null)
        {
            throw new InvalidOperationException("Ledger period was not found.");
        }

        var summary = await _summaryService.GetMonthlySummaryAsync(ledgerPeriodId);
        var latestMonthlyReconciliation =
            await _reconciliationService.GetLatestMonthlyAsync(ledgerPeriodId);

        // All five conditions must hold. Example: with a closing balance of 1200, a reconciliation
        // with IsReconciled true, Difference 0, SystemBalance 1200 and PhysicalCash 1200 gives
        // true. A PhysicalCash of 1190, or no monthly reconciliation at all, gives false.
        var monthlyReconciliationMatchesBalance =
            latestMonthlyReconciliation is not null &&
            latestMonthlyReconciliation.IsReconciled &&
            latestMonthlyReconciliation.Difference == 0m &&
            latestMonthlyReconciliation.SystemBalance == summary.ClosingBalance &&
            latestMonthlyReconciliation.PhysicalCash == summary.ClosingBalance;

        // DaysInMonth gives the last calendar day, including leap years; February in a leap year
        // ends on the 29th.
        var monthEndDate = new DateTime(
            period.Year,
            period.Month,
            DateTime.DaysInMonth(period.Year, period.Month));

        // MonthCompleted compares against today's date at midnight, so it is false on the last day
        // of the month itself and true from the following day onward.
        return new MonthClosingState
        {
            LedgerPeriod = period,
            Summary = summary,
            LatestMonthlyReconciliation = latestMonthlyReconciliation,
            MonthEndDate = monthEndDate,
            MonthCompleted = DateTime.Today > monthEndDate,
            ReconciliationMatchesCurrentBalance = monthlyReconciliationMatchesBalance
        };
    }

    /// <summary>
    /// Deletes a ledger month after verifying both export files and a
    /// current, fully reconciled monthly cash balance.
    /// </summary>
    /// <param name="ledgerPeriodId">Month to delete.</param>
    /// <param name="excelFilePath">Verified monthly Excel file.</param>
    /// <param name="pdfFilePath">Verified monthly PDF file.</param>
    /// <param name="confirmationText">Must be "DELETE".</param>
    public async Task<MonthClosingResult> PermanentlyDeleteCurrentLedgerAsync(
        int ledgerPeriodId,
        string excelFilePath,
        string pdfFilePath,
        string confirmationText)
    {
        // Surrounding whitespace is trimmed, but the case must match: " DELETE " passes, while
        // "delete" or a null text fails.
        if (!string.Equals(confirmationText?.Trim(), "DELETE", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Type DELETE exactly to confirm permanent deletion.");
        }

        // Fail before any irreversible work if the required proof files are absent,
        // empty, or clearly not valid Excel/PDF documents.
        ValidateExportFile(excelFilePath, ".xlsx", "monthly Excel");
        ValidateExportFile(pdfFilePath, ".pdf", "monthly PDF");

        // The state is rebuilt here from the database rather than taken from the caller, so the
        // reconciliation check reflects the data at the moment of deletion.
        var state = await GetClosingStateAsync(ledgerPeriodId);

        if (!state.ReconciliationMatchesCurrentBalance)
        {
            throw new InvalidOperationException(
                "A current, fully reconciled MONTHLY cash reconciliation is required before permanent month deletion.");
        }

        // This is checked separately from the reconciliation match, so a negative balance is
        // rejected even when a reconciliation agrees with it.
        if (state.Summary.ClosingBalance < 0m)
        {
            throw new InvalidOperationException(
                "The month cannot be closed with a negative cash balance. Correct the ledger first.");
        }

        // Captured before deletion because the period and its rows no longer exist once the
        // transaction commits.
        var closingBalance = state.Summary.ClosingBalance;
        var oldPeriod = state.LedgerPeriod;

        using var db = new AppDbContext();
        await db.Database.OpenConnectionAsync();

        try
        {
            /*
                Secure delete overwrites removed b-tree content instead of merely
                releasing it internally.
            */
            await db.Database.ExecuteSqlRawAsync("PRAGMA secure_delete = ON;");

            // Reloaded with tracking in this context so it can be removed; the state's copy came
            // from another, non-tracking context. The result is null if the period was deleted
            // after the state was read.
            var period = await db.LedgerPeriods
                .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

            if (period is null)
            {
                throw new InvalidOperationException("Ledger period was not found.");
            }

            // The dependent rows are read before the database transaction begins, and all of them
            // are matched by the period or cash wallet id.
            var auditLogs = await db.AuditLogs
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .ToListAsync();

            var reconciliations = await db.Reconciliations
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .ToListAsync();

            var transactions = await db.Transactions
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .ToListAsync();

            var cashWalletPeriod = await db.CashWalletPeriods
                .SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);

            // Without a cash wallet period, empty lists are used, so the RemoveRange calls below
            // do nothing.
            var cashWalletServiceReceipts = cashWalletPeriod is null
                ? new List<CashWalletServiceReceipt>()
                : await db.CashWalletServiceReceipts
                    .Where(x => x.CashWalletPeriodId == cashWalletPeriod.Id)
                    .ToListAsync();

            var cashWalletDailyOpenings = cashWalletPeriod is null
                ? new List<CashWalletDailyOpening>()
                : await db.CashWalletDailyOpenings
                    .Where(x => x.CashWalletPeriodId == cashWalletPeriod.Id)
                    .ToListAsync();

            // The count includes soft-deleted transactions, because the query above does not
            // filter on IsDeleted.
            var deletedTransactionCount = transactions.Count;

            await using var databaseTransaction = await db.Database.BeginTransactionAsync();

            try
            {
                // Every removal is only staged here; the single SaveChangesAsync below sends all
                // the deletes inside the open transaction.
                db.AuditLogs.RemoveRange(auditLogs);
                db.Reconciliations.RemoveRange(reconciliations);
                db.Transactions.RemoveRange(transactions);
                db.CashWalletServiceReceipts.RemoveRange(cashWalletServiceReceipts);
                db.CashWalletDailyOpenings.RemoveRange(cashWalletDailyOpenings);

                if (cashWalletPeriod is not null)
                {
                    db.CashWalletPeriods.Remove(cashWalletPeriod);
                }

                db.LedgerPeriods.Remove(period);

                await db.SaveChangesAsync();
                // If the save or the commit throws, the outer catch rolls back and rethrows, so no
                // partial deletion is kept.
                await databaseTransaction.CommitAsync();

                // Compaction is attempted only after the deletion is committed.
                try
                {
                    // VACUUM cannot run inside an open transaction, so it comes after the commit.
                    // The TRUNCATE checkpoint writes the WAL into the main file and empties it.
                    // Any failure here is swallowed so that the committed deletion is still
                    // reported as a success.
                    await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
                    await db.Database.ExecuteSqlRawAsync("VACUUM;");
                }
                catch
                {
                    // The deletion is already committed.
                }

                // The period name is formatted with the current culture, for example the full
                // month name followed by a four-digit year.
                return new MonthClosingResult
                {
                    DeletedLedgerPeriodId = ledgerPeriodId,
                    DeletedPeriodName = new DateTime(oldPeriod.Year, oldPeriod.Month, 1).ToString("MMMM yyyy"),
                    DeletedTransactionCount = deletedTransactionCount,
                    ClosingBalance = closingBalance,
                    ExcelFilePath = Path.GetFullPath(excelFilePath),
                    PdfFilePath = Path.GetFullPath(pdfFilePath)
                };
            }
            catch
            {
                await databaseTransaction.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // Runs on success and on failure, so the explicitly opened connection is always
            // closed.
            await db.Database.CloseConnectionAsync();
        }
    }

    // ─────────────────────────────────────────────────────────────
    // Export verification
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Performs a conservative structural validation of generated export files.
    /// It only proves the files exist and contain the basic package/header
    /// structure expected from Excel and PDF outputs.
    /// </summary>
    private static void ValidateExportFile(string filePath, string expectedExtension, string description)
    {
        // The checks run from cheapest to most expensive: a missing path, then the extension, then
        // whether the file exists, then its size, and finally its content.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new InvalidOperationException($"The required {description} file has not been generated.");
        }

        var fullPath = Path.GetFullPath(filePath);

        if (!string.Equals(Path.GetExtension(fullPath), expectedExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The required {description} file has an invalid file type.");
        }

        if (!File.Exists(fullPath))
        {
            throw new InvalidOperationException($"The required {description} file does not exist:\n{fullPath}");
        }

        var info = new FileInfo(fullPath);
        // A zero-length file is rejected before any attempt to parse its content.
        if (info.Length <= 0L)
        {
            throw new InvalidOperationException($"The required {description} file is empty:\n{fullPath}");
        }

        // Any other extension would pass with only the existence and size checks.
        if (string.Equals(expectedExtension, ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            ValidateExcelPackage(fullPath, description);
        }
        else if (string.Equals(expectedExtension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            ValidatePdfHeader(fullPath, description);
        }
    }

    /// <summary>
    /// An XLSX file is a ZIP package, so the check only requires the content-types entry and the
    /// workbook entry. Any failure, including a corrupt archive or the InvalidDataException thrown
    /// inside, is wrapped with the original kept as the inner exception.
    /// </summary>
    private static void ValidateExcelPackage(string fullPath, string description)
    {
        try
        {
            // FileShare.Read lets other readers in, but the open fails if another process already
            // holds the file for writing, and that failure is wrapped the same way.
            using var stream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

            var hasContentTypes = archive.GetEntry("[Content_Types].xml") is not null;
            var hasWorkbook = archive.GetEntry("xl/workbook.xml") is not null;

            if (!hasContentTypes || !hasWorkbook)
            {
                throw new InvalidDataException("The XLSX package is incomplete.");
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"The required {description} file could not be verified as a readable XLSX workbook:\n{fullPath}",
                ex);
        }
    }

    private static void ValidatePdfHeader(string fullPath, string description)
    {
        try
        {
            using var stream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A single Read may return fewer than five bytes; a shorter file produces a shorter
            // string, which then fails the StartsWith check.
            var header = new byte[5];
            var read = stream.Read(header, 0, header.Length);
            var pdfHeader = Encoding.ASCII.GetString(header, 0, read);

            if (!pdfHeader.StartsWith("%PDF-", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The PDF header is invalid.");
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"The required {description} file could not be verified as a readable PDF:\n{fullPath}",
                ex);
        }
    }
}
