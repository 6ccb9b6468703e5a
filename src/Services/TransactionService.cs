/*
 * Records, edits and voids kiosk ledger entries within monthly ledger periods, keeping a chained
 * running balance and an audit trail. Each write method opens its own AppDbContext and database
 * transaction, validates the period and mode, and changes rows. Balances come from BalanceService,
 * either for the single new entry or by re-walking the whole period. It then adds an AuditLog row
 * holding JSON snapshots, saves and commits; any exception rolls back and is rethrown. Within a
 * period, each active entry's BalanceBefore equals the previous active entry's BalanceAfter,
 * starting from the period's OpeningBalance. Queries and the recalculation all order entries by
 * SerialNumber, then Id.
 */
using System.Text.Json;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

public class TransactionService
{
    /// <summary>
    /// Shared by creation and recalculation, so a balance computed for a new entry and one
    /// recomputed later follow the same formula.
    /// </summary>
    private readonly BalanceService _balanceService;

    public TransactionService()
    {
        _balanceService = new BalanceService();
    }

    public async Task<List<TransactionMode>> GetActiveTransactionModesAsync()
    {
        // Runs on every call, so the master modes are ensured before the active list is read.
        var modeService = new TransactionModeCatalogService();
        await modeService.EnsureMasterModesAsync();

        using var db = new AppDbContext();

        return await db.TransactionModes
            .AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no row has this id; the result is untracked, so changes made to it by a
    /// caller are not saved.
    /// </summary>
    public async Task<Transaction?> GetTransactionByIdAsync(long transactionId)
    {
        using var db = new AppDbContext();

        return await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Include(x => x.LedgerPeriod)
            .SingleOrDefaultAsync(x => x.Id == transactionId);
    }

    /// <summary>
    /// By default voided (IsDeleted) rows are left out; the Id tiebreaker keeps the order stable if
    /// two rows share a serial number.
    /// </summary>
    public async Task<List<Transaction>> GetTransactionsForPeriodAsync(
        int ledgerPeriodId,
        bool includeVoided = false)
    {
        using var db = new AppDbContext();

        var query = db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x => x.LedgerPeriodId == ledgerPeriodId);

        if (!includeVoided)
        {
            query = query.Where(x => !x.IsDeleted);
        }

        return await query
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Blank input returns null without querying. Stored journal numbers are compared as stored,
    /// and create and update store them trimmed, so only the input is trimmed here. An editing
    /// caller passes the entry's own id in excludeTransactionId so the entry does not match itself.
    /// Voided entries never count as duplicates, and the earliest match by serial number is
    /// returned.
    /// </summary>
    public async Task<Transaction?> FindDuplicateJournalAsync(
        int ledgerPeriodId,
        string journalNumber,
        long? excludeTransactionId = null)
    {
        if (string.IsNullOrWhiteSpace(journalNumber))
        {
            return null;
        }

        string normalizedJournalNumber = journalNumber.Trim();

        using var db = new AppDbContext();

        var query = db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted &&
                x.JournalNumber == normalizedJournalNumber);

        if (excludeTransactionId.HasValue)
        {
            long excludedId = excludeTransactionId.Value;

            query = query.Where(x => x.Id != excludedId);
        }

        return await query
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Argument checks run before any database work, so bad input never opens a connection or
    /// transaction.
    /// </summary>
    public async Task<Transaction> CreateTransactionAsync(
        int ledgerPeriodId,
        DateTime transactionDate,
        string customerName,
        string particulars,
        int transactionModeId,
        decimal amount,
        string journalNumber,
        string notes,
        string auditReason = "Transaction created")
    {
        ValidateBasicTransactionInput(
            ledgerPeriodId,
            customerName,
            amount);

        using var db = new AppDbContext();

        await using var databaseTransaction = await db.Database.BeginTransactionAsync();

        try
        {
            var ledgerPeriod = await db.LedgerPeriods
                .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

            if (ledgerPeriod == null)
            {
                throw new InvalidOperationException(
                    "Ledger period was not found.");
            }

            // Rollover guard:
            // Only the currently open calendar month can receive new transactions.
            // Previous-month ledgers must be exported and permanently
            // deleted before new activities can be started.
            var currentMonthStart = new DateTime(
                DateTime.Today.Year,
                DateTime.Today.Month,
                1);

            // Only year and month matter: with today in month 4 of a year, a period for month 3 of
            // that year is rejected as previous-month, month 5 as future, and only month 4 passes.
            var selectedMonthStart = new DateTime(
                ledgerPeriod.Year,
                ledgerPeriod.Month,
                1);

            if (selectedMonthStart < currentMonthStart)
            {
                throw new InvalidOperationException(
                    $"{selectedMonthStart:MMMM yyyy} is a previous-month ledger. " +
                    "New transactions are locked. Complete the required Excel/PDF export " +
                    "and permanently delete the previous-month data before starting new activities.");
            }

            if (selectedMonthStart > currentMonthStart)
            {
                throw new InvalidOperationException(
                    $"Transactions cannot be recorded for future month {selectedMonthStart:MMMM yyyy}.");
            }

            // Also rejects a closed period and a transaction date outside the period's month.
            ValidateLedgerPeriod(
                ledgerPeriod,
                transactionDate);

            var transactionMode = await GetValidTransactionModeAsync(
                db,
                transactionModeId);

            // The last active entry supplies the starting balance; voided rows are skipped, so
            // voiding the final entry leaves the balance where the entry before it ended.
            var previousTransaction = await db.Transactions
                .Where(x =>
                    x.LedgerPeriodId == ledgerPeriodId &&
                    !x.IsDeleted)
                .OrderByDescending(x => x.SerialNumber)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();

            // With no active entries yet, the chain starts at the period's OpeningBalance, e.g.
            // 1000 when the period opened at 1000.
            decimal balanceBefore = previousTransaction?.BalanceAfter
                                    ?? ledgerPeriod.OpeningBalance;

            // Voided rows are counted here, so serial numbers are never reused: with serials 1, 2
            // and 3 where 3 is voided, the new entry gets 4. The nullable cast makes MaxAsync
            // yield null on an empty period instead of throwing, so the first entry gets 1.
            int nextSerialNumber = await db.Transactions
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .Select(x => (int?)x.SerialNumber)
                .MaxAsync() ?? 0;

            nextSerialNumber++;

            // How the amount moves the balance depends on the mode, as BalanceService decides.
            decimal balanceAfter = _balanceService
                .CalculateBalanceAfter(
                    balanceBefore,
                    amount,
                    transactionMode);

            // The date is cut to its date part, optional text is trimmed, and null text is stored
            // as an empty string.
            var transaction = new Transaction
            {
                LedgerPeriodId = ledgerPeriodId,
                SerialNumber = nextSerialNumber,
                TransactionDate = transactionDate.Date,
                CustomerName = customerName.Trim(),
                Particulars = particulars?.Trim() ?? string.Empty,
                TransactionModeId = transactionMode.Id,
                Amount = amount,
                BalanceBefore = balanceBefore,
                BalanceAfter = balanceAfter,
                JournalNumber = journalNumber?.Trim() ?? string.Empty,
                Notes = notes?.Trim() ?? string.Empty,
                CreatedAt = DateTime.Now,
                UpdatedAt = null,
                IsDeleted = false
            };

            db.Transactions.Add(transaction);

            // The first save gives the new row its database-assigned Id, which the audit entry
            // below references.
            await db.SaveChangesAsync();

            AddAuditLog(
                db,
                ledgerPeriodId,
                transaction.Id,
                AuditAction.Create,
                oldValues: string.Empty,
                newValues: SerializeTransactionSnapshot(transaction, transactionMode.Code),
                reason: NormalizeAuditReason(auditReason, "Transaction created"));

            await db.SaveChangesAsync();

            // Both saves are committed together; if the audit save fails, the rollback also
            // removes the inserted entry.
            await databaseTransaction.CommitAsync();

            // Fills the navigation on the returned object so the caller sees the mode without
            // another query.
            transaction.TransactionMode = transactionMode;

            return transaction;
        }
        catch
        {
            await databaseTransaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks the same argument rules as creation, but with the transaction id in place of a period
    /// id. The current-month rollover check is not applied: editing needs only an open period and a
    /// date in its month.
    /// </summary>
    public async Task<Transaction> UpdateTransactionAsync(
        long transactionId,
        DateTime transactionDate,
        string customerName,
        string particulars,
        int transactionModeId,
        decimal amount,
        string journalNumber,
        string notes,
        string auditReason = "Transaction edited")
    {
        if (transactionId <= 0)
        {
            throw new ArgumentException("A valid transaction is required.",
                nameof(transactionId));
        }

        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new ArgumentException("Customer name is required.",
                nameof(customerName));
        }

        if (amount <= 0)
        {
            throw new ArgumentException("Transaction amount must be greater than zero.",
                nameof(amount));
        }

        using var db = new AppDbContext();

        await using var databaseTransaction = await db.Database.BeginTransactionAsync();

        try
        {
            var transaction = await db.Transactions
                .Include(x => x.TransactionMode)
                .SingleOrDefaultAsync(x => x.Id == transactionId);

            if (transaction == null)
            {
                throw new InvalidOperationException(
                    "Transaction was not found.");
            }

            if (transaction.IsDeleted)
            {
                throw new InvalidOperationException(
                    "A voided transaction cannot be edited.");
            }

            var ledgerPeriod = await db.LedgerPeriods
                .SingleOrDefaultAsync(x => x.Id == transaction.LedgerPeriodId);

            if (ledgerPeriod == null)
            {
                throw new InvalidOperationException(
                    "Ledger period was not found.");
            }

            ValidateLedgerPeriod(
                ledgerPeriod,
                transactionDate);

            // Captured before any field changes so the audit row records the values as they were.
            string oldValues = SerializeTransactionSnapshot(
                transaction,
                transaction.TransactionMode?.Code ?? string.Empty);

            var newTransactionMode = await GetValidTransactionModeAsync(
                db,
                transactionModeId);

            // Changing the date does not move the entry in the ledger, because order comes from
            // SerialNumber, which is left unchanged.
            transaction.TransactionDate = transactionDate.Date;
            transaction.CustomerName = customerName.Trim();
            transaction.Particulars = particulars?.Trim() ?? string.Empty;
            transaction.TransactionModeId = newTransactionMode.Id;
            // Both the foreign key and the navigation are set so the in-memory entity matches the
            // new mode for the recalculation and snapshot that follow.
            transaction.TransactionMode = newTransactionMode;
            transaction.Amount = amount;
            transaction.JournalNumber = journalNumber?.Trim() ?? string.Empty;
            transaction.Notes = notes?.Trim() ?? string.Empty;
            transaction.UpdatedAt = DateTime.Now;

            // The whole period is re-walked because a changed amount or mode shifts every later
            // balance: editing the first of entries A and B changes A's BalanceAfter and then B's
            // BalanceBefore and BalanceAfter.
            await RecalculateLedgerInternalAsync(
                db,
                transaction.LedgerPeriodId);

            // Taken after recalculation so the snapshot holds the entry's updated balances.
            string newValues = SerializeTransactionSnapshot(
                transaction,
                newTransactionMode.Code);

            AddAuditLog(
                db,
                transaction.LedgerPeriodId,
                transaction.Id,
                AuditAction.Edit,
                oldValues,
                newValues,
                NormalizeAuditReason(auditReason, "Transaction edited"));

            // One save writes the edited fields, every rebalanced row and the audit entry
            // together.
            await db.SaveChangesAsync();

            await databaseTransaction.CommitAsync();

            return transaction;
        }
        catch
        {
            await databaseTransaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Voiding is a soft delete: the row stays with IsDeleted set and keeps its serial number. The
    /// closed check is made directly because there is no date to validate.
    /// </summary>
    public async Task VoidTransactionAsync(
        long transactionId,
        string auditReason = "Transaction voided")
    {
        if (transactionId <= 0)
        {
            throw new ArgumentException("A valid transaction is required.",
                nameof(transactionId));
        }

        using var db = new AppDbContext();

        await using var databaseTransaction = await db.Database.BeginTransactionAsync();

        try
        {
            var transaction = await db.Transactions
                .Include(x => x.TransactionMode)
                .SingleOrDefaultAsync(x => x.Id == transactionId);

            if (transaction == null)
            {
                throw new InvalidOperationException(
                    "Transaction was not found.");
            }

            if (transaction.IsDeleted)
            {
                throw new InvalidOperationException(
                    "This transaction has already been voided.");
            }

            var ledgerPeriod = await db.LedgerPeriods
                .SingleOrDefaultAsync(x => x.Id == transaction.LedgerPeriodId);

            if (ledgerPeriod == null)
            {
                throw new InvalidOperationException(
                    "Ledger period was not found.");
            }

            if (ledgerPeriod.IsClosed)
            {
                throw new InvalidOperationException(
                    "Transactions in a closed ledger period cannot be voided.");
            }

            string oldValues = SerializeTransactionSnapshot(
                transaction,
                transaction.TransactionMode?.Code ?? string.Empty);

            transaction.IsDeleted = true;
            transaction.UpdatedAt = DateTime.Now;

            // Recalculation skips voided rows, so the balances in this snapshot are the ones the
            // entry kept after being voided.
            string newValues = SerializeTransactionSnapshot(
                transaction,
                transaction.TransactionMode?.Code ?? string.Empty);

            // Saved first (inside the database transaction) so the query inside skips this row and
            // later entries close the gap.
            await db.SaveChangesAsync();

            // With active entries A, B and C, voiding B makes C's BalanceBefore equal A's
            // BalanceAfter, and C's BalanceAfter is recomputed from there.
            await RecalculateLedgerInternalAsync(
                db,
                transaction.LedgerPeriodId);

            AddAuditLog(
                db,
                transaction.LedgerPeriodId,
                transaction.Id,
                AuditAction.Void,
                oldValues,
                newValues,
                NormalizeAuditReason(auditReason, "Transaction voided"));

            await db.SaveChangesAsync();

            await databaseTransaction.CommitAsync();
        }
        catch
        {
            await databaseTransaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Re-chains the stored balances on demand and records an audit entry with no transaction id
    /// and empty snapshots.
    /// </summary>
    public async Task RecalculateLedgerAsync(
        int ledgerPeriodId,
        string auditReason = "Ledger balances recalculated")
    {
        if (ledgerPeriodId <= 0)
        {
            throw new ArgumentException("A valid ledger period is required.",
                nameof(ledgerPeriodId));
        }

        using var db = new AppDbContext();

        await using var databaseTransaction = await db.Database.BeginTransactionAsync();

        try
        {
            await RecalculateLedgerInternalAsync(db, ledgerPeriodId);

            AddAuditLog(
                db,
                ledgerPeriodId,
                transactionId: null,
                action: AuditAction.Recalculate,
                oldValues: string.Empty,
                newValues: string.Empty,
                reason: NormalizeAuditReason(auditReason, "Ledger balances recalculated"));

            await db.SaveChangesAsync();

            await databaseTransaction.CommitAsync();
        }
        catch
        {
            await databaseTransaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Works on the caller's context and only changes tracked entities; nothing is written until
    /// the caller saves. Entries whose mode is now inactive are still included, because the Include
    /// does not filter on IsActive.
    /// </summary>
    private async Task RecalculateLedgerInternalAsync(
        AppDbContext db,
        int ledgerPeriodId)
    {
        var ledgerPeriod = await db.LedgerPeriods
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (ledgerPeriod == null)
        {
            throw new InvalidOperationException(
                "Ledger period was not found.");
        }

        var transactions = await db.Transactions
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted)
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // For example, with an opening balance of 500, the first entry starts at 500 and each
        // later entry starts at the previous entry's BalanceAfter.
        decimal runningBalance = ledgerPeriod.OpeningBalance;

        foreach (var transaction in transactions)
        {
            // Throws instead of skipping, because a skipped entry would leave every later balance
            // built on a wrong starting value.
            if (transaction.TransactionMode == null)
            {
                throw new InvalidOperationException(
                    $"Transaction " +
                    $"#{transaction.SerialNumber} " +
                    $"does not have a valid transaction mode.");
            }

            transaction.BalanceBefore = runningBalance;

            transaction.BalanceAfter = _balanceService
                .CalculateBalanceAfter(
                    transaction.BalanceBefore,
                    transaction.Amount,
                    transaction.TransactionMode);

            runningBalance = transaction.BalanceAfter;
        }
    }

    /// <summary>
    /// Only adds the row to the context; the caller's next SaveChangesAsync persists it within the
    /// same database transaction. Null texts become empty strings.
    /// </summary>
    private static void AddAuditLog(
        AppDbContext db,
        int ledgerPeriodId,
        long? transactionId,
        AuditAction action,
        string oldValues,
        string newValues,
        string reason)
    {
        var auditLog = new AuditLog
        {
            LedgerPeriodId = ledgerPeriodId,
            TransactionId = transactionId,
            Action = action,
            OldValues = oldValues ?? string.Empty,
            NewValues = newValues ?? string.Empty,
            Reason = reason ?? string.Empty,
            PerformedBy = GetCurrentOperator(),
            CreatedAt = DateTime.Now
        };

        db.AuditLogs.Add(auditLog);
    }

    /// <summary>
    /// Uses the mode code passed in rather than the navigation, so callers choose which code is
    /// recorded. Dates are written with fixed formats, and a null UpdatedAt is serialized as a JSON
    /// null.
    /// </summary>
    private static string SerializeTransactionSnapshot(
        Transaction transaction,
        string transactionModeCode)
    {
        var snapshot = new
        {
            transaction.Id,
            transaction.SerialNumber,
            TransactionDate = transaction.TransactionDate.ToString("yyyy-MM-dd"),
            transaction.CustomerName,
            transaction.Particulars,
            TransactionModeCode = transactionModeCode,
            transaction.Amount,
            transaction.BalanceBefore,
            transaction.BalanceAfter,
            transaction.JournalNumber,
            transaction.Notes,
            transaction.IsDeleted,
            CreatedAt = transaction.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            UpdatedAt = transaction.UpdatedAt?.ToString("yyyy-MM-dd HH:mm:ss")
        };

        return JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Records the operating-system account running the process, trimmed, or "Unknown" when that
    /// name is blank.
    /// </summary>
    private static string GetCurrentOperator()
    {
        string user = Environment.UserName;

        if (string.IsNullOrWhiteSpace(user))
        {
            return "Unknown";
        }

        return user.Trim();
    }

    /// <summary>
    /// A blank reason falls back to the action's default; otherwise the reason is trimmed and cut
    /// to its first 500 characters, so a 620-character reason is stored as 500.
    /// </summary>
    private static string NormalizeAuditReason(string reason, string defaultReason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return defaultReason;
        }

        string normalized = reason.Trim();

        if (normalized.Length > 500)
        {
            normalized = normalized.Substring(0, 500);
        }

        return normalized;
    }
    
    private static void ValidateBasicTransactionInput(
        int ledgerPeriodId,
        string customerName,
        decimal amount)
    {
        if (ledgerPeriodId <= 0)
        {
            throw new ArgumentException("A valid ledger period is required.",
                nameof(ledgerPeriodId));
        }

        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new ArgumentException("Customer name is required.",
                nameof(customerName));
        }

        if (amount <= 0)
        {
            throw new ArgumentException("Transaction amount must be greater than zero.",
                nameof(amount));
        }
    }

    /// <summary>
    /// Shared by create and update. The day and time of the date are ignored: for a period with
    /// month 5, any date in month 5 of the same year passes and a date in month 6 is rejected.
    /// </summary>
    private static void ValidateLedgerPeriod(
        LedgerPeriod ledgerPeriod,
        DateTime transactionDate)
    {
        if (ledgerPeriod.IsClosed)
        {
            throw new InvalidOperationException(
                "This ledger period is closed. Transactions cannot be changed.");
        }

        if (transactionDate.Year != ledgerPeriod.Year ||
            transactionDate.Month != ledgerPeriod.Month)
        {
            throw new InvalidOperationException(
                $"Transaction date must be within {new DateTime(ledgerPeriod.Year, ledgerPeriod.Month, 1):MMMM yyyy}.");
        }
    }

    /// <summary>
    /// A mode that is missing or inactive throws, so a deactivated mode cannot be chosen for new or
    /// edited entries even though existing entries may still use it.
    /// </summary>
    private static async Task<TransactionMode> GetValidTransactionModeAsync(
        AppDbContext db,
        int transactionModeId)
    {
        var transactionMode = await db.TransactionModes
            .SingleOrDefaultAsync(x =>
                x.Id == transactionModeId &&
                x.IsActive);

        if (transactionMode == null)
        {
            throw new InvalidOperationException(
                "The selected transaction mode was not found or is inactive.");
        }

        return transactionMode;
    }
}
