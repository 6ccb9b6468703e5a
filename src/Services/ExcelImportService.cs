/*
 * Reads a kiosk transaction ledger from an Excel workbook, checks it, and writes its rows as
 * transactions into the ledger month the operator has already opened. PreviewAsync checks the file
 * and loads the active transaction modes. BuildPreview then finds the header row, the opening
 * balance row and the transaction rows, records per-row errors and warnings, and recomputes
 * running balances through BalanceService. GetImportReadinessErrorsAsync turns those findings into
 * a list of messages and compares the preview with the active ledger named by
 * AppSession.CurrentLedgerPeriodId. ImportAsync accepts only a preview that passes that check,
 * repeats the ledger checks inside a database transaction, inserts the transactions and writes
 * audit entries before committing.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// Each call opens its own AppDbContext, so the service keeps no database state between preview and
/// import; the preview object is the only thing carried from one step to the next.
/// </summary>
public class ExcelImportService
{
    #region Dependencies

    /// <summary>
    /// The preview's calculated balances and the stored balances both come from this one instance,
    /// so the figures shown in the preview follow the same rule as the imported transactions.
    /// </summary>
    private readonly BalanceService _balanceService;

    #endregion

    #region Constructor

    /// <summary>
    /// The balance calculator is created here rather than passed in, so every instance of this
    /// service has its own.
    /// </summary>
    public ExcelImportService()
    {
        _balanceService = new BalanceService();
    }

    #endregion

    #region Preview

    /// <summary>
    /// Throws only for a blank path, a missing file or a wrong extension. Problems with the
    /// workbook's content are recorded on the returned preview as general or row errors rather than
    /// thrown.
    /// </summary>
    public async Task<ExcelImportPreview> PreviewAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                "Excel file path is required.",
                nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(
                "The selected Excel file was not found.",
                filePath);
        }

        // Path.GetExtension returns an empty string for a file without an extension, which fails
        // both comparisons and is rejected; legacy .xls files are rejected as well.
        var extension = Path.GetExtension(filePath);

        if (!extension.Equals(
                ".xlsx",
                StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(
                ".xlsm",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Please select an Excel .xlsx or .xlsm file.");
        }

        // Modes are loaded here, before Task.Run, so the context is used and disposed on this
        // method's async flow. Inactive modes are left out, so a row naming an inactive mode is
        // reported as unknown.
        using var db = new AppDbContext();

        var transactionModes = await db.TransactionModes
            .AsNoTracking()
            .Where(x => x.IsActive)
            .ToListAsync();

        // Opening and scanning the workbook is synchronous, so it runs on a thread-pool thread
        // instead of blocking the caller.
        return await Task.Run(() => BuildPreview(
            filePath,
            transactionModes));
    }

    #endregion

    #region Import Readiness

    /// <summary>
    ///     Re-validates an Excel preview against the current database state.
    ///     Returning an empty list means the preview is allowed to import.
    /// </summary>
    public async Task<List<string>> GetImportReadinessErrorsAsync(ExcelImportPreview preview)
    {
        // Checks add to this list instead of returning at the first failure, so the operator sees
        // every problem at once. Early returns happen only where the later checks would have no
        // ledger to compare against.
        var errors = new List<string>();

        if (preview == null)
        {
            errors.Add(
                "No Excel preview is available. Select and preview a workbook first.");

            return errors;
        }

        // Preview errors must block import, otherwise a blank/unknown
        // transaction mode or an invalid row could be imported.
        foreach (var generalError in preview.GeneralErrors)
        {
            if (!string.IsNullOrWhiteSpace(generalError))
            {
                errors.Add(generalError.Trim());
            }
        }

        // Each line of a row's error text becomes its own entry, prefixed with the Excel row and
        // serial. For example, row 14 with serial 9 and no customer gives "Excel row 14, Sl. 9:
        // Customer name is missing."
        foreach (var row in preview.Rows.Where(x => !string.IsNullOrWhiteSpace(x.ErrorMessage)))
        {
            foreach (var message in SplitMessages(row.ErrorMessage))
            {
                var serialText = row.SourceSerialNumber.HasValue
                    ? $", Sl. {row.SourceSerialNumber.Value}"
                    : string.Empty;

                errors.Add($"Excel row {row.SourceRowNumber}{serialText}: {message}");
            }
        }

        // ValidRows is the preview's own count, so a workbook with no rows, or only invalid rows,
        // is blocked here.
        if (preview.ValidRows <= 0)
        {
            errors.Add(
                "The workbook does not contain any transaction row that is ready to import.");
        }

        // Year and Month stay unset when BuildPreview stopped early, for example when no dates
        // were found or the dates span two months, so this check catches those previews.
        if (preview.Year <= 0 ||
            preview.Month < 1 ||
            preview.Month > 12)
        {
            errors.Add(
                "A valid import month could not be determined from the Excel workbook.");
        }

        /*
         * Excel import intentionally does NOT open a ledger by itself.
         * The operator must manually start/open the month first and
         * enter the opening balance manually. Import then consumes
         * that manually-started ledger.
         */
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            errors.Add(
                "No active ledger exists. Before importing, use 'Start / Open " +
                "Ledger' and manually enter the Year, Month and Opening KO Cash " +
                "Holding Balance.");

            // Without an active ledger there is nothing to compare the preview with, so the
            // remaining checks are skipped and only the errors found so far are returned.
            return DistinctMessages(errors);
        }

        using var db = new AppDbContext();

        // Read without tracking because this method only inspects the ledger; ImportAsync loads it
        // again in its own context.
        var ledgerPeriod = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == AppSession.CurrentLedgerPeriodId.Value);

        if (ledgerPeriod == null)
        {
            errors.Add(
                "The active ledger could not be found in the database.");

            return DistinctMessages(errors);
        }

        if (ledgerPeriod.IsClosed)
        {
            errors.Add(
                "The active ledger is closed. Excel import is not allowed " +
                "into a closed ledger.");
        }

        // Runs only when the workbook month is valid, so an undetermined month yields the earlier
        // message and not a second, misleading mismatch message.
        if (preview.Year > 0 && preview.Month >= 1 && preview.Month <= 12)
        {
            if (ledgerPeriod.Year != preview.Year ||
                ledgerPeriod.Month != preview.Month)
            {
                var workbookPeriod = preview.PeriodName;

                var activePeriod = new DateTime(
                        ledgerPeriod.Year,
                        ledgerPeriod.Month,
                        1)
                    .ToString("MMMM yyyy");

                errors.Add(
                    $"Workbook period mismatch. " +
                    $"Excel workbook: {workbookPeriod}. " +
                    $"Active ledger: {activePeriod}. " +
                    $"Import is allowed only into the manually-started " +
                    $"active ledger for the same month.");
            }
        }

        /*
         * Historical months must be permanently locked. Import may proceed
         * only into a ledger for the current system month or later.
         */
        var currentSystemPeriodStart = new DateTime(
            DateTime.Today.Year,
            DateTime.Today.Month,
            1);

        var activeLedgerStart = new DateTime(
            ledgerPeriod.Year,
            ledgerPeriod.Month,
            1);

        // Both sides are first-of-month values, so the day plays no part. A ledger for the current
        // month or any later month passes, and a ledger for any earlier month is blocked.
        if (activeLedgerStart < currentSystemPeriodStart)
        {
            errors.Add(
                $"{activeLedgerStart:MMMM yyyy} is a previous-month ledger. " +
                $"Import remains locked until that ledger is exported and permanently deleted.");
        }

        // Any existing transaction in this ledger blocks import, so imported rows always begin the
        // ledger and their running balance starts from its opening balance.
        var hasTransactions = await db.Transactions
            .AsNoTracking()
            .AnyAsync(x => x.LedgerPeriodId == ledgerPeriod.Id);

        if (hasTransactions)
        {
            errors.Add(
                "The active ledger already contains transaction history. " +
                "Excel import is allowed only into a completely empty active ledger.");
        }

        // The opening-balance comparison is skipped when the workbook's opening
        // balance could not be located or read; that error is already reported.
        var openingBalanceWasRead = !preview.GeneralErrors.Any(x =>
            x.Contains("opening balance", StringComparison.OrdinalIgnoreCase));

        /*
         * Excel is authoritative for transactions, but NOT for the
         * operator's manually-entered opening balance.
         *
         * If the loaded ledger opening balance does not match the
         * opening balance row in Excel, import must be blocked.
         * This prevents a wrong local ledger opening amount from
         * silently carrying every imported transaction forward from
         * an incorrect base balance.
         */
        if (openingBalanceWasRead &&
            ledgerPeriod.OpeningBalance != preview.OpeningBalance)
        {
            // Decimal equality ignores trailing zeros, so 1500 and 1500.00 are equal, but any
            // difference in value, even 0.01, blocks import.
            errors.Add(
                $"Opening Balance mismatch. " +
                $"Active ledger Opening KO Cash Holding Balance: " +
                $"₹{ledgerPeriod.OpeningBalance:N2}. " +
                $"Excel workbook Opening Balance: " +
                $"₹{preview.OpeningBalance:N2}. " +
                $"Correct the workbook or, while the ledger is still empty, " +
                $"correct the ledger opening balance through Start / Open Ledger.");
        }

        // The final list is trimmed and de-duplicated ignoring case, so a message produced by
        // several checks appears once.
        return DistinctMessages(errors);
    }

    /// <summary>
    /// Drops blank entries, trims the rest and removes entries that differ only in case.
    /// </summary>
    private static List<string> DistinctMessages(IEnumerable<string> messages)
    {
        return messages
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Splits on either line-ending style, so messages joined by AddError with Environment.NewLine
    /// separate correctly on any platform. A null message yields no entries.
    /// </summary>
    private static IEnumerable<string> SplitMessages(string message)
    {
        return (message ?? string.Empty)
            .Split(
                new[] { "\r\n", "\n" },
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    #endregion

    #region Import

    /// <summary>
    /// Runs the readiness checks first and throws with every message bulleted if any fail. It then
    /// repeats the ledger checks inside a database transaction, so the state it writes against is
    /// read in the same context. Returns the counts and balances of what was stored.
    /// </summary>
    public async Task<ExcelImportResult> ImportAsync(
        ExcelImportPreview preview)
    {
        if (preview == null)
        {
            throw new ArgumentNullException(nameof(preview));
        }

        // Readiness uses its own context outside the transaction, which is why the ledger checks
        // below are repeated against this context before anything is written.
        var readinessErrors = await GetImportReadinessErrorsAsync(preview);

        if (readinessErrors.Count > 0)
        {
            throw new InvalidOperationException(
                "Excel import is blocked by the following error(s):\n\n" +
                "• " + string.Join("\n• ", readinessErrors));
        }

        using var db = new AppDbContext();

        // Every write below happens inside this one transaction, so a failure at any point leaves
        // neither transactions nor audit entries behind.
        var databaseTransaction =
            await db.Database.BeginTransactionAsync();

        try
        {
            /*
             * Excel import CONSUMES the ledger manually started by the
             * operator. It does NOT create a ledger automatically.
             *
             * Preview has already validated that this same month is:
             * 1. empty
             * 2. not closed
             * 3. the current active ledger
             * 4. opening-balance-matched with Excel
             */
            if (!AppSession.CurrentLedgerPeriodId.HasValue)
            {
                throw new InvalidOperationException(
                    "No active ledger exists.\n\n" +
                    "Before importing transactions, use 'Start / Open Ledger' " +
                    "and manually enter the Year, Month and Opening KO Cash " +
                    "Holding Balance.");
            }

            var ledgerPeriod = await db.LedgerPeriods
                .SingleOrDefaultAsync(x =>
                    x.Id == AppSession.CurrentLedgerPeriodId.Value);

            if (ledgerPeriod == null)
            {
                throw new InvalidOperationException(
                    "The active ledger could not be found.");
            }

            if (ledgerPeriod.IsClosed)
            {
                throw new InvalidOperationException(
                    "The active ledger is closed.");
            }

            // Unlike the readiness check, this comparison has no guard for an unset workbook
            // month, because readiness has already rejected any preview without a valid month.
            if (ledgerPeriod.Year != preview.Year ||
                ledgerPeriod.Month != preview.Month)
            {
                throw new InvalidOperationException(
                    $"The Excel workbook is for {preview.PeriodName}, but the " +
                    $"active ledger is " +
                    $"{new DateTime(ledgerPeriod.Year, ledgerPeriod.Month, 1):MMMM yyyy}." +
                    "\n\nImport is allowed only into the manually-started active ledger.");
            }

            /*
             * Same absolute ledger lock rule as preview:
             * Excel import may never modify a previous system month.
             */
            var currentSystemPeriodStart = new DateTime(
                DateTime.Today.Year,
                DateTime.Today.Month,
                1);

            var activeLedgerStart = new DateTime(
                ledgerPeriod.Year,
                ledgerPeriod.Month,
                1);

            if (activeLedgerStart < currentSystemPeriodStart)
            {
                throw new InvalidOperationException(
                    $"{activeLedgerStart:MMMM yyyy} is a previous-month ledger. " +
                    $"Import is locked until that ledger is exported and permanently deleted.");
            }

            var hasTransactions = await db.Transactions
                .AnyAsync(x =>
                    x.LedgerPeriodId == ledgerPeriod.Id);

            if (hasTransactions)
            {
                throw new InvalidOperationException(
                    $"{preview.PeriodName} already contains transaction " +
                    $"history.\n\n" +
                    $"Excel import is allowed only into a completely empty " +
                    $"active ledger.");
            }

            // No opening-balance-read guard is needed here. Readiness blocks any preview that
            // carries an opening-balance error, so a preview reaching this point has a value read
            // from the workbook.
            if (ledgerPeriod.OpeningBalance != preview.OpeningBalance)
            {
                throw new InvalidOperationException(
                    $"Excel import blocked because the Opening Balance does not " +
                    $"exactly match the active ledger.\n\n" +
                    $"Active ledger Opening KO Cash Holding Balance: " +
                    $"₹{ledgerPeriod.OpeningBalance:N2}\n" +
                    $"Excel workbook Opening Balance: " +
                    $"₹{preview.OpeningBalance:N2}\n\n" +
                    $"Correct the workbook or, while the ledger is still empty, " +
                    $"return to Start / Open Ledger and correct the Opening KO " +
                    $"Cash Holding Balance.");
            }

            // Keyed by the same normalized code that BuildPreview used, so a row that validated in
            // preview finds the same mode here. A mode deactivated since the preview makes the
            // lookup below throw. Two active modes that normalize to the same code make
            // ToDictionary throw, and the catch below rolls back.
            var transactionModes = (await db.TransactionModes
                .Where(x => x.IsActive)
                .ToListAsync())
                .ToDictionary(
                    x => NormalizeModeCode(x.Code),
                    x => x,
                    StringComparer.OrdinalIgnoreCase);

            // Starts from the ledger's stored opening balance, which readiness required to equal
            // the workbook's opening balance.
            decimal runningBalance = ledgerPeriod.OpeningBalance;

            var importedTransactions =
                new List<(
                    Transaction Transaction,
                    ExcelImportRow Row,
                    string TransactionModeCode)>();

            // Rows are applied in worksheet order, so each transaction's BalanceBefore is the
            // previous row's BalanceAfter; rows whose IsValid is false are left out. Each check
            // below repeats a preview rule and throws, which rolls back, if a row still lacks a
            // serial, a date, a positive amount or a known mode.
            foreach (var row in preview.Rows
                         .Where(x => x.IsValid)
                         .OrderBy(x => x.SourceRowNumber))
            {
                if (!row.SourceSerialNumber.HasValue)
                {
                    throw new InvalidOperationException(
                        $"Excel row {row.SourceRowNumber} " +
                        $"does not contain a serial number.");
                }

                if (!row.TransactionDate.HasValue)
                {
                    throw new InvalidOperationException(
                        $"Excel row {row.SourceRowNumber} " +
                        $"does not contain a valid date.");
                }

                if (!row.Amount.HasValue ||
                    row.Amount.Value <= 0)
                {
                    throw new InvalidOperationException(
                        $"Excel row {row.SourceRowNumber} " +
                        $"does not contain a valid amount.");
                }

                var modeCode = NormalizeModeCode(row.ModeCode);

                if (!transactionModes.TryGetValue(
                        modeCode,
                        out var transactionMode))
                {
                    throw new InvalidOperationException(
                        $"Unknown transaction mode " +
                        $"'{row.ModeCode}' at Excel row " +
                        $"{row.SourceRowNumber}.");
                }

                // With opening balance B, the first row stores BalanceBefore B and BalanceAfter
                // A1, the value CalculateBalanceAfter returns. The second row then stores
                // BalanceBefore A1, and so on down the rows.
                var balanceBefore = runningBalance;

                var balanceAfter =
                    _balanceService.CalculateBalanceAfter(
                        balanceBefore,
                        row.Amount.Value,
                        transactionMode);

                // The date is cut to midnight and the text fields are trimmed. The Excel balance
                // columns are never copied; only the balances computed here are stored.
                var transaction = new Transaction
                {
                    LedgerPeriodId = ledgerPeriod.Id,
                    SerialNumber = row.SourceSerialNumber.Value,

                    TransactionDate = row
                        .TransactionDate
                        .Value
                        .Date,

                    CustomerName = row.CustomerName.Trim(),
                    Particulars = row.Particulars.Trim(),
                    TransactionModeId = transactionMode.Id,
                    Amount = row.Amount.Value,

                    BalanceBefore = balanceBefore,
                    BalanceAfter = balanceAfter,

                    JournalNumber =
                        row.JournalNumber.Trim(),

                    Notes = string.Empty,

                    CreatedAt = DateTime.Now,
                    UpdatedAt = null,
                    IsDeleted = false
                };

                db.Transactions.Add(transaction);

                // Each transaction is kept together with its source row and mode code, so the
                // audit entries written after saving can cite the Excel row and the mode.
                importedTransactions.Add((
                    transaction,
                    row,
                    transactionMode.Code));

                runningBalance = balanceAfter;
            }

            // This first save assigns database Ids to the new transactions. The per-transaction
            // audit entries below need those Ids, so this save must come before they are built.
            await db.SaveChangesAsync();

            // One audit entry per imported transaction, with empty OldValues and the stored
            // transaction as JSON in NewValues.
            foreach (var imported in importedTransactions)
            {
                db.AuditLogs.Add(new AuditLog
                {
                    LedgerPeriodId = ledgerPeriod.Id,

                    TransactionId =
                        imported.Transaction.Id,

                    Action = AuditAction.Import,

                    OldValues = string.Empty,

                    NewValues =
                        SerializeTransactionSnapshot(
                            imported.Transaction,
                            imported.TransactionModeCode),

                    Reason =
                        $"Imported from {preview.FileName}, " +
                        $"Excel row {imported.Row.SourceRowNumber}",

                    PerformedBy = GetCurrentOperator(),

                    CreatedAt = DateTime.Now
                });
            }

            // Summary of the whole import for one audit entry tied to no single transaction.
            // ClosingBalance is the running balance after the last imported row, or the opening
            // balance if no row was imported.
            var importSummary = new
            {
                preview.FileName,
                preview.WorksheetName,
                preview.PeriodName,
                preview.OpeningBalance,
                ImportedTransactions =
                    importedTransactions.Count,

                ClosingBalance = runningBalance,

                preview.BalanceMismatchCount,
                preview.DuplicateJournalCount
            };

            db.AuditLogs.Add(new AuditLog
            {
                LedgerPeriodId = ledgerPeriod.Id,
                TransactionId = null,

                Action = AuditAction.Import,

                OldValues = string.Empty,

                NewValues =
                    JsonSerializer.Serialize(
                        importSummary,
                        JsonOptions),

                Reason =
                    $"Excel ledger import: " +
                    $"{preview.FileName}",

                PerformedBy = GetCurrentOperator(),

                CreatedAt = DateTime.Now
            });

            // The second save writes the audit entries; only the commit that follows makes both
            // saves visible.
            await db.SaveChangesAsync();

            await databaseTransaction.CommitAsync();

            return new ExcelImportResult
            {
                LedgerPeriodId = ledgerPeriod.Id,

                ImportedTransactions =
                    importedTransactions.Count,

                OpeningBalance =
                    ledgerPeriod.OpeningBalance,

                ClosingBalance = runningBalance,

                WarningCount =
                    preview.WarningRows +
                    preview.GeneralWarnings.Count,

                FileName = preview.FileName,
                WorksheetName = preview.WorksheetName
            };
        }
        catch
        {
            // Any failure, including the validation throws inside the try block, rolls back before
            // the original exception goes on to the caller.
            await databaseTransaction.RollbackAsync();
            throw;
        }
        finally
        {
            // Disposed in finally, so the transaction is released whether the commit or the
            // rollback ran.
            await databaseTransaction.DisposeAsync();
        }
    }

    #endregion

    #region Preview Builder

    /// <summary>
    /// Works in stages, each needing the one before: find the header and column map, find and read
    /// the opening balance, read the transaction rows below it, settle the single month, then run
    /// the cross-row checks and the balance recalculation. A failure at the header, opening balance
    /// or month stage adds general errors and returns the preview as far as it got.
    /// </summary>
    private ExcelImportPreview BuildPreview(
        string filePath,
        List<TransactionMode> transactionModes)
    {
        var preview = new ExcelImportPreview
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath)
        };

        // The workbook is opened here, so a file that cannot be opened throws out of the preview
        // instead of becoming a general error.
        using var workbook = new XLWorkbook(filePath);

        IXLWorksheet? ledgerWorksheet = null;
        int headerRow = 0;
        LedgerColumnMap? columnMap = null;

        /*
         * Search every worksheet for the transaction header row, so the
         * header position and column layout are not fixed.
         */
        foreach (var candidateWorksheet in workbook.Worksheets)
        {
            // The first worksheet, in workbook order, whose header search succeeds is used; later
            // sheets are ignored even if they also hold a ledger.
            if (TryFindLedgerHeader(
                    candidateWorksheet,
                    out var candidateHeaderRow,
                    out var candidateColumnMap))
            {
                ledgerWorksheet = candidateWorksheet;
                headerRow = candidateHeaderRow;
                columnMap = candidateColumnMap;
                break;
            }
        }

        // The worksheet, header row and column map are set together on success, so this catches a
        // workbook where no sheet matched, and it returns before any row is read.
        if (ledgerWorksheet == null || headerRow == 0 || columnMap == null)
        {
            preview.GeneralErrors.Add(
                "Could not locate the transaction ledger header row in any " +
                "worksheet. The importer accepts common header variants such " +
                "as 'Sl. No.', 'Sl No', 'S.No.', 'Serial No.' and 'DATE' / " +
                "'Transaction Date', and it searches across columns instead " +
                "of requiring them strictly in A/B.");

            preview.GeneralErrors.Add(
                "Required transaction headers are: Serial Number, Date, " +
                "Customer Name, Instrument/Mode and Amount. Particulars, " +
                "Journal Number, Balance Before and Balance After may use " +
                "common alternate headings.");

            return preview;
        }

        preview.WorksheetName = ledgerWorksheet.Name;
        preview.HeaderRowNumber = headerRow;

        // Missing optional columns produce warnings only. The balance columns feed only comparison
        // warnings. Without a journal column every journal number is empty, so each row also gets
        // the blank-journal warning.
        if (columnMap.BalanceBeforeColumn == 0)
        {
            preview.GeneralWarnings.Add(
                "Excel 'Balance Before' column was not found. " +
                "This does not block import because the application " +
                "calculates the running balance independently.");
        }

        if (columnMap.BalanceAfterColumn == 0)
        {
            preview.GeneralWarnings.Add(
                "Excel 'Balance After' column was not found. " +
                "This does not block import because the application " +
                "calculates the running balance independently.");
        }

        if (columnMap.JournalColumn == 0)
        {
            preview.GeneralWarnings.Add(
                "Excel Journal Number column was not found. " +
                "Import can continue, but journal numbers will be blank.");
        }

        /*
         * Find the opening balance row near the transaction ledger.
         *
         * Search up to 20 rows below the header for an exact label
         * match and then try several numeric cells on that row, so
         * the opening amount is not tied to a fixed cell.
         */
        int openingBalanceRow = 0;

        // Searches from the row after the header to 20 rows below it, stopping sooner at the last
        // used row; with the header on row 4, rows 5 to 24 are checked.
        var openingBalanceSearchLastRow = Math.Min(
            headerRow + 20,
            ledgerWorksheet.LastRowUsed()?.RowNumber() ?? (headerRow + 20));

        // Checks columns 1 up to the last used column, capped at 30.
        var openingBalanceSearchLastColumn = Math.Min(
            ledgerWorksheet.LastColumnUsed()?.ColumnNumber() ?? 12,
            30);

        for (int rowNumber = headerRow + 1;
             rowNumber <= openingBalanceSearchLastRow;
             rowNumber++)
        {
            for (int columnNumber = 1;
                 columnNumber <= openingBalanceSearchLastColumn;
                 columnNumber++)
            {
                // Labels are compared after NormalizeHeaderText, so "Opening Balance:" becomes
                // OPENINGBALANCE and "B/F" becomes BF. The cell must hold only the label: "Opening
                // Balance (Rs)" normalizes to OPENINGBALANCERS and does not match.
                var labelText = NormalizeHeaderText(
                    ReadCellText(
                        ledgerWorksheet.Cell(rowNumber, columnNumber)));

                if (labelText == "OPENINGBALANCE" ||
                    labelText == "OPENINGCASHBALANCE" ||
                    labelText == "OPENINGKOCASHHOLDINGBALANCE" ||
                    labelText == "BF" ||
                    labelText == "BALANCEBF")
                {
                    openingBalanceRow = rowNumber;
                    break;
                }
            }

            // The inner break leaves only the column loop; this check stops the row loop as well,
            // so the first matching row wins.
            if (openingBalanceRow > 0)
            {
                break;
            }
        }

        if (openingBalanceRow == 0)
        {
            preview.GeneralErrors.Add(
                "Opening Balance row could not be located. Accepted labels " +
                "include 'Opening Balance', 'Opening Cash Balance', " +
                "'Opening KO Cash Holding Balance' and 'B/F'.");

            return preview;
        }

        preview.OpeningBalanceRowNumber = openingBalanceRow;

        /*
         * Opening Balance in Excel may be entered in any of the common
         * amount columns depending on the ledger layout.
         *
         * Priority:
         * 1. Dedicated Balance After column, because opening B/F is
         *    the opening running balance after applying zero
         *    transactions.
         * 2. Dedicated Amount column.
         * 3. Dedicated Balance Before column.
         * 4. The rightmost numeric cell on the opening row.
         */
        decimal? openingBalance =
            TryReadOptionalDecimal(
                ledgerWorksheet,
                openingBalanceRow,
                columnMap.BalanceAfterColumn);

        // Each fallback runs only when the column tried before it is absent (column 0) or its cell
        // holds nothing that reads as a number.
        if (!openingBalance.HasValue)
        {
            openingBalance =
                TryReadOptionalDecimal(
                    ledgerWorksheet,
                    openingBalanceRow,
                    columnMap.AmountColumn);
        }

        if (!openingBalance.HasValue)
        {
            openingBalance =
                TryReadOptionalDecimal(
                    ledgerWorksheet,
                    openingBalanceRow,
                    columnMap.BalanceBeforeColumn);
        }

        if (!openingBalance.HasValue)
        {
            // The last resort scans the opening row from right to left, starting at the search
            // limit, and takes the first cell that parses. For a label in C and an amount in H, H
            // is read and the label is passed over.
            for (
                int columnNumber = openingBalanceSearchLastColumn;
                columnNumber >= 1;
                columnNumber--)
            {
                var candidateAmount = TryReadDecimal(
                    ledgerWorksheet.Cell(openingBalanceRow, columnNumber));

                if (candidateAmount.HasValue)
                {
                    openingBalance = candidateAmount.Value;
                    break;
                }
            }
        }

        if (!openingBalance.HasValue)
        {
            preview.GeneralErrors.Add(
                $"Opening Balance could not be read from Excel row " +
                $"{openingBalanceRow}. Enter the opening amount in the " +
                $"Amount / Balance Before / Balance After area of the " +
                $"opening row.");

            return preview;
        }

        // Stored as read; readiness and ImportAsync later require it to equal the active ledger's
        // opening balance exactly.
        preview.OpeningBalance = openingBalance.Value;

        // Uses the same normalized-code key as ImportAsync. Two active modes that normalize to one
        // code make ToDictionary throw out of the preview.
        var modeLookup = transactionModes.ToDictionary(
            x => NormalizeModeCode(x.Code),
            x => x,
            StringComparer.OrdinalIgnoreCase);

        // Transaction rows start on the row after the opening balance row and run to the last used
        // row; rows between the header and the opening row are never read as transactions.
        int lastLedgerRow =
            ledgerWorksheet.LastRowUsed()?.RowNumber()
            ?? openingBalanceRow;

        for (int rowNumber = openingBalanceRow + 1;
             rowNumber <= lastLedgerRow;
             rowNumber++)
        {
            var serialCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.SerialColumn);

            var dateCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.DateColumn);

            var customerCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.CustomerColumn);

            // Without a Particulars column the customer cell is read a second time, so particulars
            // then repeat the customer name.
            var particularsCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.ParticularsColumn > 0
                        ? columnMap.ParticularsColumn
                        : columnMap.CustomerColumn);

            var modeCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.ModeColumn);

            var amountCell =
                ledgerWorksheet.Cell(
                    rowNumber,
                    columnMap.AmountColumn);

            // Absent optional columns give null cells, which later read as a blank journal number
            // or a null Excel balance.
            var balanceBeforeCell =
                columnMap.BalanceBeforeColumn > 0
                    ? ledgerWorksheet.Cell(
                        rowNumber,
                        columnMap.BalanceBeforeColumn)
                    : null;

            var balanceAfterCell =
                columnMap.BalanceAfterColumn > 0
                    ? ledgerWorksheet.Cell(
                        rowNumber,
                        columnMap.BalanceAfterColumn)
                    : null;

            var journalCell =
                columnMap.JournalColumn > 0
                    ? ledgerWorksheet.Cell(
                        rowNumber,
                        columnMap.JournalColumn)
                    : null;

            var customerName = ReadCellText(customerCell);
            var particulars = ReadCellText(particularsCell);
            var modeCode = ReadCellText(modeCell);
            var amount = TryReadDecimal(amountCell);

            var journalNumber = journalCell == null
                ? string.Empty
                : ReadJournalNumber(journalCell);

            var transactionDate = TryReadDate(dateCell);

            // A row counts as blank only when date, customer, particulars, mode, amount and
            // journal are all empty. Serial and balance cells are not checked, so a row holding
            // only a serial or only balance figures is skipped without a message. A "-" amount
            // reads as no amount.
            bool isBlankRow =
                !transactionDate.HasValue &&
                string.IsNullOrWhiteSpace(customerName) &&
                string.IsNullOrWhiteSpace(particulars) &&
                string.IsNullOrWhiteSpace(modeCode) &&
                !amount.HasValue &&
                string.IsNullOrWhiteSpace(journalNumber);

            if (isBlankRow)
            {
                continue;
            }

            // Invalid rows are still added, carrying their error text, so the preview can show
            // them; the mode code is stored in normalized form.
            var row = new ExcelImportRow
            {
                SourceRowNumber = rowNumber,
                SourceSerialNumber = TryReadInteger(serialCell),
                TransactionDate = transactionDate,
                CustomerName = customerName,
                Particulars = particulars,
                ModeCode = NormalizeModeCode(modeCode),
                Amount = amount,
                JournalNumber = journalNumber,

                ExcelBalanceBefore =
                    balanceBeforeCell != null
                        ? TryReadDecimal(balanceBeforeCell)
                        : null,

                ExcelBalanceAfter =
                    balanceAfterCell != null
                        ? TryReadDecimal(balanceAfterCell)
                        : null
            };

            ValidateRow(row, modeLookup);
            
            preview.Rows.Add(row);
        }

        // Collects the distinct year-and-month pairs among rows that have a date. Rows without a
        // date are left out here; ValidateRow has already flagged them.
        var periodGroups = preview.Rows
            .Where(x => x.TransactionDate.HasValue)
            .Select(x => new
            {
                x.TransactionDate!.Value.Year,
                x.TransactionDate.Value.Month
            })
            .Distinct()
            .ToList();

        if (periodGroups.Count == 0)
        {
            preview.GeneralErrors.Add(
                "No valid transaction dates were found.");

            return preview;
        }

        // A workbook that spans two months stops here. The serial, journal and balance checks do
        // not run, and Year and Month stay unset, which readiness reports as an undetermined
        // month.
        if (periodGroups.Count > 1)
        {
            preview.GeneralErrors.Add(
                "The workbook contains transactions from more than one month. " +
                "Import one month at a time.");

            return preview;
        }

        preview.Year = periodGroups[0].Year;
        preview.Month = periodGroups[0].Month;

        // These checks run only once a single month is settled. Duplicate-serial errors added here
        // also block import through readiness, while duplicate journals remain warnings.
        ValidateSerialNumbers(preview);
        AddDuplicateJournalWarnings(preview);
        CalculatePreviewBalances(preview, modeLookup);

        if (preview.BalanceMismatchCount > 0)
        {
            // A blank Excel balance is not compared, as in the row warnings, so the first
            // mismatch named here is a row whose stated balance really differs.
            var firstBalanceMismatch = preview
                .Rows
                .Where(x =>
                    x.IsValid &&
                    (
                        x.ExcelBalanceBefore.HasValue && x.ExcelBalanceBefore != x.CalculatedBalanceBefore ||
                        x.ExcelBalanceAfter.HasValue && x.ExcelBalanceAfter != x.CalculatedBalanceAfter))
                .OrderBy(x => x.SourceRowNumber)
                .FirstOrDefault();

            if (firstBalanceMismatch != null)
            {
                preview.GeneralWarnings.Add(
                    $"{preview.BalanceMismatchCount} " +
                    $"Excel balance mismatch(es) detected. " +
                    $"The first mismatch is at Excel row " +
                    $"{firstBalanceMismatch.SourceRowNumber}, " +
                    $"Serial No. " +
                    $"{firstBalanceMismatch.SourceSerialNumber}. " +
                    $"The Excel balance columns will NOT be imported.");
            }
        }

        if (preview.DuplicateJournalCount > 0)
        {
            preview.GeneralWarnings.Add(
                $"{preview.DuplicateJournalCount} duplicate " +
                $"journal-number group(s) were detected. " +
                $"Review them before importing.");
        }

        return preview;
    }

    /// <summary>
    /// Only a blank journal number is a warning; every other failed check appends an error. All
    /// failures are collected rather than stopping at the first, and a zero or negative serial
    /// fails the same way as a missing one.
    /// </summary>
    private static void ValidateRow(
        ExcelImportRow row,
        Dictionary<string, TransactionMode> modeLookup)
    {
        if (!row.SourceSerialNumber.HasValue ||
            row.SourceSerialNumber.Value <= 0)
        {
            AddError(
                row,
                "Invalid or missing serial number.");
        }

        if (!row.TransactionDate.HasValue)
        {
            AddError(
                row,
                "Invalid or missing transaction date.");
        }

        if (string.IsNullOrWhiteSpace(row.CustomerName))
        {
            AddError(
                row,
                "Customer name is missing.");
        }

        if (string.IsNullOrWhiteSpace(row.ModeCode))
        {
            AddError(
                row,
                "Transaction mode is missing.");
        }
        else if (!modeLookup.ContainsKey(
                     NormalizeModeCode(row.ModeCode)))
        {
            AddError(
                row,
                $"Unknown transaction mode " +
                $"'{row.ModeCode}'.");
        }

        if (!row.Amount.HasValue ||
            row.Amount.Value <= 0)
        {
            AddError(
                row,
                "Transaction amount must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(row.JournalNumber))
        {
            AddWarning(
                row,
                "Journal number is blank.");
        }
    }

    /// <summary>
    /// Every row sharing a serial gets the error, not just the later copies; three rows with serial
    /// 7 produce three errors. Rows that are invalid for other reasons still count toward
    /// duplicates.
    /// </summary>
    private static void ValidateSerialNumbers(
        ExcelImportPreview preview)
    {
        var duplicateSerials = preview.Rows
            .Where(x => x.SourceSerialNumber.HasValue)
            .GroupBy(x => x.SourceSerialNumber!.Value)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet();

        foreach (var row in preview.Rows)
        {
            if (!row.SourceSerialNumber.HasValue)
            {
                continue;
            }

            if (duplicateSerials.Contains(
                    row.SourceSerialNumber.Value))
            {
                AddError(
                    row,
                    $"Duplicate serial number " +
                    $"{row.SourceSerialNumber.Value}.");
            }
        }
    }

    /// <summary>
    /// Journal numbers are grouped after trimming and ignoring case, so "J-10" and "j-10 " collide.
    /// Each row in a group gets a warning that lists every serial in the group, its own included,
    /// with "?" for a missing serial. Because these are warnings, duplicates alone do not block
    /// import.
    /// </summary>
    private static void AddDuplicateJournalWarnings(
        ExcelImportPreview preview)
    {
        var duplicateGroups = preview.Rows
            .Where(x => !string.IsNullOrWhiteSpace(
                x.JournalNumber))
            .GroupBy(
                x => x.JournalNumber.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .ToList();

        foreach (var group in duplicateGroups)
        {
            var serialNumbers = string.Join(
                ", ",
                group.Select(
                    x => x.SourceSerialNumber?.ToString() ?? "?"));

            foreach (var row in group)
            {
                AddWarning(
                    row,
                    "Duplicate journal number. " +
                    "Also used by serial(s): " +
                    $"{serialNumbers}.");
            }
        }
    }

    /// <summary>
    /// Recomputes running balances in worksheet order from the workbook's opening balance and
    /// compares them with any Excel balance figures. Rows with errors other than amount or mode,
    /// such as a missing date, still take part in this running total.
    /// </summary>
    private void CalculatePreviewBalances(
        ExcelImportPreview preview,
        Dictionary<string, TransactionMode> modeLookup)
    {
        decimal runningBalance = preview.OpeningBalance;

        // Once a row's balance cannot be computed, every later row is marked as uncomputable too,
        // because its before-balance would depend on the missing figure. The failing row itself
        // gets null balances and no warning here, since its own errors already explain it.
        bool canReliablyProcess = true;

        foreach (var row in preview.Rows
                     .OrderBy(x => x.SourceRowNumber))
        {
            if (!row.Amount.HasValue ||
                row.Amount.Value <= 0 ||
                string.IsNullOrWhiteSpace(row.ModeCode) ||
                !modeLookup.TryGetValue(
                    NormalizeModeCode(row.ModeCode),
                    out var transactionMode))
            {
                canReliablyProcess = false;

                row.CalculatedBalanceBefore = null;
                row.CalculatedBalanceAfter = null;

                continue;
            }

            if (!canReliablyProcess)
            {
                AddWarning(
                    row,
                    "Calculated balance preview is " +
                    "unavailable because an earlier " +
                    "row has an invalid amount or " +
                    "transaction mode.");

                row.CalculatedBalanceBefore = null;
                row.CalculatedBalanceAfter = null;

                continue;
            }

            row.CalculatedBalanceBefore = runningBalance;

            row.CalculatedBalanceAfter =
                _balanceService.CalculateBalanceAfter(
                    runningBalance,
                    row.Amount.Value,
                    transactionMode);

            // A blank Excel balance cell is not compared. The comparison is exact decimal
            // equality, so any difference, even 0.01, adds a warning.
            if (row.ExcelBalanceBefore.HasValue &&
                row.ExcelBalanceBefore.Value !=
                row.CalculatedBalanceBefore.Value)
            {
                AddWarning(
                    row,
                    $"Excel Balance Before " +
                    $"₹{row.ExcelBalanceBefore:N2} differs " +
                    $"from calculated balance " +
                    $"₹{row.CalculatedBalanceBefore:N2}.");
            }

            if (row.ExcelBalanceAfter.HasValue &&
                row.ExcelBalanceAfter.Value !=
                row.CalculatedBalanceAfter.Value)
            {
                AddWarning(
                    row,
                    $"Excel Balance After " +
                    $"₹{row.ExcelBalanceAfter:N2} differs " +
                    $"from calculated balance " +
                    $"₹{row.CalculatedBalanceAfter:N2}.");
            }

            runningBalance =
                row.CalculatedBalanceAfter.Value;
        }
    }

    /// <summary>
    /// Scans rows from the top and takes the first row that either names all five required columns,
    /// or has serial and date headings side by side with enough columns to their right to infer the
    /// rest. A column keeps the first cell that matched it.
    /// </summary>
    private static bool TryFindLedgerHeader(
        IXLWorksheet worksheet,
        out int headerRow,
        out LedgerColumnMap columnMap)
    {
        headerRow = 0;
        columnMap = new LedgerColumnMap();

        var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
        var lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;

        if (lastRow == 0 || lastColumn == 0)
        {
            return false;
        }

        // Keep the scan bounded so a pathological workbook cannot cause an
        // unbounded search. Ledger headers in this application are expected near
        // the top of the worksheet and to the left/middle, not far to the right.
        var searchLastRow = Math.Min(lastRow, 100);
        var searchLastColumn = Math.Min(lastColumn, 40);

        for (int rowNumber = 1; rowNumber <= searchLastRow; rowNumber++)
        {
            // A fresh map is built for each row, so headings split across two rows are never
            // combined.
            var candidate = new LedgerColumnMap();
            int candidateHits = 0;

            for (int columnNumber = 1;
                 columnNumber <= searchLastColumn;
                 columnNumber++)
            {
                var cellText = ReadCellText(
                    worksheet.Cell(rowNumber, columnNumber));

                var normalized = NormalizeHeaderText(cellText);

                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                // The else-if chain assigns each cell to the first unfilled column whose aliases
                // it matches. A second "DATE" cell finds DateColumn already filled and matches
                // nothing else, so it is ignored.
                if (candidate.SerialColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "SLNO",
                        "SLNUMBER",
                        "SERIALNO",
                        "SERIALNUMBER",
                        "SNO",
                        "SRNO",
                        "SRNUMBER"))
                {
                    candidate.SerialColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.DateColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "DATE",
                        "TRANSACTIONDATE",
                        "TXNDATE",
                        "TRANSACTIONDT"))
                {
                    candidate.DateColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.CustomerColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "NAMEOFCUSTOMERS",
                        "NAMEOFCUSTOMER",
                        "CUSTOMERNAME",
                        "CUSTOMER",
                        "CUSTOMERPUBLIC",
                        "NAME"))
                {
                    candidate.CustomerColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.ParticularsColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "PARTICULARSOFTRANSACTION",
                        "TRANSACTIONPARTICULARS",
                        "PARTICULARS",
                        "DESCRIPTION",
                        "DETAILS"))
                {
                    candidate.ParticularsColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.ModeColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "MODEINSTRUMENT",
                        "INSTRUMENTMODE",
                        "TRANSACTIONMODE",
                        "MODE",
                        "INSTRUMENT"))
                {
                    candidate.ModeColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.AmountColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "AMOUNT",
                        "TRANSACTIONAMOUNT",
                        "TXNAMOUNT"))
                {
                    candidate.AmountColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.BalanceBeforeColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "BALANCEBEFORETRANSACTION",
                        "BALANCEBEFORE",
                        "BEFOREBALANCE",
                        "OPENINGBALANCEBEFORE"))
                {
                    candidate.BalanceBeforeColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.BalanceAfterColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "BALANCEAFTERTRANSACTION",
                        "BALANCEAFTER",
                        "AFTERBALANCE",
                        "CLOSINGBALANCE"))
                {
                    candidate.BalanceAfterColumn = columnNumber;
                    candidateHits++;
                }
                else if (candidate.JournalColumn == 0 &&
                    IsAnyHeader(
                        normalized,
                        "JOURNALNUMBER",
                        "JOURNALNO",
                        "JOURNAL",
                        "REFERENCE",
                        "REFERENCENUMBER",
                        "REFERENCENO"))
                {
                    candidate.JournalColumn = columnNumber;
                    candidateHits++;
                }
            }

            // The five columns a transaction row cannot be read without; particulars, balances and
            // journal are optional.
            bool hasRequiredColumns =
                candidate.SerialColumn > 0 &&
                candidate.DateColumn > 0 &&
                candidate.CustomerColumn > 0 &&
                candidate.ModeColumn > 0 &&
                candidate.AmountColumn > 0;

            // Positional fallback: when serial and date are found but other required headings are
            // not, the remaining columns are assumed to follow in a fixed order. With serial in A
            // and date in B, customer is C, particulars D, mode E, amount F, balance before G,
            // balance after H and journal I. A column already found by name keeps its position.
            if (!hasRequiredColumns &&
                candidate.SerialColumn > 0 &&
                candidate.DateColumn > 0 &&
                candidateHits >= 2)
            {
                var serialColumn = candidate.SerialColumn;

                // Applies only when date sits directly right of serial and the amount position
                // lies within the scanned columns; otherwise this row is rejected and the scan
                // moves on.
                if (candidate.DateColumn == serialColumn + 1 &&
                    serialColumn + 5 <= searchLastColumn)
                {
                    candidate.CustomerColumn = candidate.CustomerColumn > 0
                        ? candidate.CustomerColumn
                        : serialColumn + 2;

                    candidate.ParticularsColumn = candidate.ParticularsColumn > 0
                        ? candidate.ParticularsColumn
                        : serialColumn + 3;

                    candidate.ModeColumn = candidate.ModeColumn > 0
                        ? candidate.ModeColumn
                        : serialColumn + 4;

                    candidate.AmountColumn = candidate.AmountColumn > 0
                        ? candidate.AmountColumn
                        : serialColumn + 5;

                    // Optional positions are assigned only when they lie within the scanned
                    // columns; those beyond stay 0 and count as absent.
                    if (serialColumn + 6 <= searchLastColumn)
                    {
                        candidate.BalanceBeforeColumn = candidate.BalanceBeforeColumn > 0
                            ? candidate.BalanceBeforeColumn
                            : serialColumn + 6;
                    }

                    if (serialColumn + 7 <= searchLastColumn)
                    {
                        candidate.BalanceAfterColumn = candidate.BalanceAfterColumn > 0
                            ? candidate.BalanceAfterColumn
                            : serialColumn + 7;
                    }

                    if (serialColumn + 8 <= searchLastColumn)
                    {
                        candidate.JournalColumn = candidate.JournalColumn > 0
                            ? candidate.JournalColumn
                            : serialColumn + 8;
                    }

                    hasRequiredColumns = true;
                }
            }

            // The first qualifying row is used; rows below it are never considered.
            if (hasRequiredColumns)
            {
                headerRow = rowNumber;
                columnMap = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased with the invariant culture, so spaces and
    /// punctuation disappear: "Sl. No." becomes SLNO and "Mode / Instrument" becomes
    /// MODEINSTRUMENT. Blank input gives an empty string, which the header scan skips.
    /// </summary>
    private static string NormalizeHeaderText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return new string(
            text
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
    }

    /// <summary>
    /// The whole header must equal an alias; AMOUNTRS does not match AMOUNT.
    /// </summary>
    private static bool IsAnyHeader(string normalizedHeader, params string[] aliases)
    {
        return aliases.Any(alias =>
            normalizedHeader.Equals(
                alias,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Column 0 means the map did not find that column, so this returns null instead of addressing
    /// a nonexistent column.
    /// </summary>
    private static decimal? TryReadOptionalDecimal(
        IXLWorksheet worksheet,
        int rowNumber,
        int columnNumber)
    {
        if (columnNumber <= 0)
        {
            return null;
        }

        return TryReadDecimal(
            worksheet.Cell(rowNumber, columnNumber));
    }

    /// <summary>
    /// Prefers the text as Excel displays it, with number formatting applied. If formatting throws,
    /// it falls back to the raw value's text. The result is trimmed.
    /// </summary>
    private static string ReadCellText(IXLCell cell)
    {
        try
        {
            return cell.GetFormattedString().Trim();
        }
        catch
        {
            return cell.Value.ToString().Trim();
        }
    }

    /// <summary>
    /// Numeric cells are written as whole digits in the invariant culture, so a long numeric
    /// journal number keeps all its digits instead of a display form such as scientific notation. A
    /// fractional value is rounded, so 12.6 gives "13". Text cells are read as displayed.
    /// </summary>
    private static string ReadJournalNumber(IXLCell cell)
    {
        if (cell.TryGetValue(out double numericValue))
        {
            return numericValue.ToString(
                "0",
                CultureInfo.InvariantCulture);
        }

        return ReadCellText(cell);
    }

    /// <summary>
    /// Tries an int first, then a double within int range rounded half away from zero (3.5 becomes
    /// 4, -2.5 becomes -3), then invariant text parsing. Anything else gives null, which
    /// ValidateRow reports as a missing serial.
    /// </summary>
    private static int? TryReadInteger(IXLCell cell)
    {
        if (cell.TryGetValue(out int intValue))
        {
            return intValue;
        }

        if (cell.TryGetValue(out double doubleValue))
        {
            if (doubleValue >= int.MinValue &&
                doubleValue <= int.MaxValue)
            {
                return Convert.ToInt32(
                    Math.Round(
                        doubleValue,
                        MidpointRounding.AwayFromZero));
            }
        }

        var text = ReadCellText(cell);

        return int.TryParse(
            text,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Numeric cells are converted directly. Text has the rupee sign removed and is parsed with the
    /// current culture, then with the invariant culture, allowing thousands separators, signs and
    /// currency symbols; "₹ 1,250.00" gives 1250.00. An empty cell or a lone "-" gives null.
    /// </summary>
    private static decimal? TryReadDecimal(IXLCell cell)
    {
        if (cell.TryGetValue(out decimal decimalValue))
        {
            return decimalValue;
        }

        if (cell.TryGetValue(out double doubleValue))
        {
            return Convert.ToDecimal(doubleValue);
        }

        var text = ReadCellText(cell);

        if (string.IsNullOrWhiteSpace(text) ||
            text == "-")
        {
            return null;
        }

        text = text
            .Replace("₹", string.Empty)
            .Trim();

        if (decimal.TryParse(
                text,
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowTrailingSign |
                NumberStyles.AllowCurrencySymbol |
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite,
                CultureInfo.CurrentCulture,
                out var parsed))
        {
            return parsed;
        }

        if (decimal.TryParse(
                text,
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowTrailingSign |
                NumberStyles.AllowCurrencySymbol |
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Tries a date cell first, then a numeric cell read as an OLE Automation date serial, then
    /// text. FromOADate throws for serials outside its range, and that case falls through to text
    /// parsing. Time of day is dropped on every path.
    /// </summary>
    private static DateTime? TryReadDate(IXLCell cell)
    {
        if (cell.TryGetValue(out DateTime dateValue))
        {
            return dateValue.Date;
        }

        if (cell.TryGetValue(out double oaValue))
        {
            try
            {
                return DateTime.FromOADate(oaValue).Date;
            }
            catch
            {
                // Fall through to text parsing.
            }
        }

        var text = ReadCellText(cell);

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The day-first patterns come before the month-first ones, so text where both leading
        // numbers are 12 or less is read day-first. The month-first patterns match only text whose
        // day-first reading fails, such as a second number above 12.
        var formats = new[]
        {
            "dd-MM-yyyy",
            "d-M-yyyy",
            "dd/MM/yyyy",
            "d/M/yyyy",
            "yyyy-MM-dd",
            "MM/dd/yyyy",
            "M/d/yyyy"
        };

        if (DateTime.TryParseExact(
                text,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
        {
            return parsedDate.Date;
        }

        // The last resort uses the current culture, so text outside the listed patterns may parse
        // differently on machines with different regional settings.
        if (DateTime.TryParse(
                text,
                CultureInfo.CurrentCulture,
                DateTimeStyles.None,
                out parsedDate))
        {
            return parsedDate.Date;
        }

        return null;
    }

    /// <summary>
    /// Used to key both mode dictionaries and to store row codes. A workbook mode therefore matches
    /// a database code when they differ only in surrounding spaces, straight or curly double
    /// quotes, repeated inner spaces or letter case, so “Upi   Cash” becomes UPI CASH. Blank input
    /// gives an empty string.
    /// </summary>
    public static string NormalizeModeCode(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return string.Empty;
        }

        var normalized = mode.Trim();

        normalized = normalized
            .Replace("\"", string.Empty)
            .Replace("“", string.Empty)
            .Replace("”", string.Empty)
            .Trim();

        // Replacing pairs repeatedly shrinks any run of spaces to a single space; tabs and other
        // whitespace are left as they are.
        while (normalized.Contains(
                   "  ",
                   StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ");
        }

        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Messages accumulate one per line; SplitMessages later separates them again for the readiness
    /// list.
    /// </summary>
    private static void AddError(
        ExcelImportRow row,
        string message)
    {
        if (string.IsNullOrWhiteSpace(row.ErrorMessage))
        {
            row.ErrorMessage = message;
            return;
        }

        row.ErrorMessage += Environment.NewLine + message;
    }

    /// <summary>
    /// Joins warnings one per line in the same way as AddError.
    /// </summary>
    private static void AddWarning(
        ExcelImportRow row,
        string message)
    {
        if (string.IsNullOrWhiteSpace(row.WarningMessage))
        {
            row.WarningMessage = message;
            return;
        }

        row.WarningMessage += Environment.NewLine + message;
    }

    /// <summary>
    /// Called only after the first save, so Id holds the database-assigned value. Dates are written
    /// as formatted strings rather than in the serializer's default form.
    /// </summary>
    private static string SerializeTransactionSnapshot(
        Transaction transaction,
        string transactionModeCode)
    {
        return JsonSerializer.Serialize(
            new
            {
                transaction.Id,
                transaction.SerialNumber,

                TransactionDate =
                    transaction.TransactionDate
                        .ToString("yyyy-MM-dd"),

                transaction.CustomerName,
                transaction.Particulars,
                TransactionModeCode = transactionModeCode,
                transaction.Amount,
                transaction.BalanceBefore,
                transaction.BalanceAfter,
                transaction.JournalNumber,
                transaction.Notes,
                transaction.IsDeleted,

                CreatedAt =
                    transaction.CreatedAt
                        .ToString("yyyy-MM-dd HH:mm:ss"),

                UpdatedAt =
                    transaction.UpdatedAt?.ToString(
                        "yyyy-MM-dd HH:mm:ss")
            },
            JsonOptions);
    }

    /// <summary>
    /// Shared by both kinds of audit JSON, the per-transaction snapshot and the import summary,
    /// which are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new()
        {
            WriteIndented = true
        };

    /// <summary>
    /// Holds 1-based worksheet column numbers, with 0 meaning not found. Serial, date, customer,
    /// mode and amount must be non-zero for a header to be accepted; the others stay 0 when absent,
    /// and the readers then skip them.
    /// </summary>
    private sealed class LedgerColumnMap
    {
        public int SerialColumn { get; set; }
        public int DateColumn { get; set; }
        public int CustomerColumn { get; set; }
        public int ParticularsColumn { get; set; }
        public int ModeColumn { get; set; }
        public int AmountColumn { get; set; }
        public int BalanceBeforeColumn { get; set; }
        public int BalanceAfterColumn { get; set; }
        public int JournalColumn { get; set; }
    }

    /// <summary>
    /// Records the operating-system user name of the running process as the performer of each audit
    /// entry, or "Unknown" when that name is blank.
    /// </summary>
    private static string GetCurrentOperator()
    {
        var userName = Environment.UserName;

        if (!string.IsNullOrWhiteSpace(userName))
        {
            return userName.Trim();
        }

        return "Unknown";
    }

    #endregion
}
