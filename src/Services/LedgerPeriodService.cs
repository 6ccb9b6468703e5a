/*
 * Stores and queries monthly ledger periods keyed by year and month, and derives running figures
 * from each period's transactions. Every method opens its own short-lived AppDbContext, so no
 * tracked entities are shared between calls; read-only queries use AsNoTracking. Creating a period
 * returns the existing row when that month already exists. The opening balance can change only
 * while the period is open and has no non-deleted transactions. The current balance and the next
 * serial number are both derived from the period's transaction rows.
 */
using Microsoft.EntityFrameworkCore;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;

namespace KioskOperatorsTransactionManagement.Services;

public class LedgerPeriodService
{
    /// <summary>
    /// Returns null when the month has no period; SingleOrDefaultAsync throws if more than one row
    /// matches the same year and month.
    /// </summary>
    public async Task<LedgerPeriod?> GetPeriodAsync(int year, int month)
    {
        using var db = new AppDbContext();

        return await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Year == year && x.Month == month);
    }

    public async Task<bool> HasAnyLedgerPeriodAsync()
    {
        using var db = new AppDbContext();
        return await db.LedgerPeriods.AnyAsync();
    }

    public async Task<List<LedgerPeriod>> GetAllPeriodsAsync()
    {
        using var db = new AppDbContext();

        return await db.LedgerPeriods
            .AsNoTracking()
            .OrderBy(x => x.Year)
            .ThenBy(x => x.Month)
            .ToListAsync();
    }

    /// <summary>
    /// Arguments are checked before any database work: year 2000–2100 inclusive, month 1–12, and an
    /// opening balance of zero or more.
    /// </summary>
    public async Task<LedgerPeriod> CreatePeriodAsync(int year, int month, decimal openingBalance)
    {
        if (year < 2000 || year > 2100)
        {
            throw new ArgumentOutOfRangeException(nameof(year), "Please enter a valid year.");
        }

        if (month < 1 || month > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(month), "Month must be between 1 and 12.");
        }

        if (openingBalance < 0)
        {
            throw new ArgumentException("Opening balance cannot be negative.", nameof(openingBalance));
        }

        using var db = new AppDbContext();

        var existing = await db.LedgerPeriods
            .SingleOrDefaultAsync(x => x.Year == year && x.Month == month);

        // Creation is idempotent per year and month. A second call with a different opening
        // balance returns the stored row with its original balance, so the new value is not
        // applied.
        if (existing is not null)
        {
            return existing;
        }

        var period = new LedgerPeriod
        {
            Year = year,
            Month = month,
            OpeningBalance = openingBalance,
            IsClosed = false,
            ClosedAt = null,
            Notes = string.Empty
        };

        db.LedgerPeriods.Add(period);
        await db.SaveChangesAsync();

        return period;
    }

    public async Task<LedgerPeriod> UpdateOpeningBalanceAsync(
        int ledgerPeriodId,
        decimal openingBalance)
    {
        if (openingBalance < 0)
        {
            throw new ArgumentException("Opening balance cannot be negative.", nameof(openingBalance));
        }

        using var db = new AppDbContext();

        // Loaded with tracking so that the assignment below is detected and written by
        // SaveChangesAsync.
        var period = await db.LedgerPeriods
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (period is null)
        {
            throw new InvalidOperationException("Ledger period was not found.");
        }

        if (period.IsClosed)
        {
            throw new InvalidOperationException("Opening balance cannot be changed because this ledger period is already closed.");
        }

        // Soft-deleted transactions do not block the change; only rows with IsDeleted false count.
        var hasTransactions = await db.Transactions
            .AnyAsync(x => x.LedgerPeriodId == ledgerPeriodId && !x.IsDeleted);

        if (hasTransactions)
        {
            throw new InvalidOperationException("Opening balance cannot be changed because transactions already exist for this month.");
        }

        period.OpeningBalance = openingBalance;
        await db.SaveChangesAsync();

        return period;
    }

    public async Task<bool> HasTransactionsAsync(int ledgerPeriodId)
    {
        using var db = new AppDbContext();

        return await db.Transactions.AnyAsync(x =>
            x.LedgerPeriodId == ledgerPeriodId &&
            !x.IsDeleted);
    }

    public async Task<decimal> GetCurrentBalanceAsync(int ledgerPeriodId)
    {
        using var db = new AppDbContext();

        var period = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (period is null)
        {
            throw new InvalidOperationException("Ledger period was not found.");
        }

        // The Id tie-break keeps the pick deterministic when two non-deleted rows share the
        // highest serial number.
        var lastTransaction = await db.Transactions
            .AsNoTracking()
            .Where(x => x.LedgerPeriodId == ledgerPeriodId && !x.IsDeleted)
            .OrderByDescending(x => x.SerialNumber)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync();

        // Example: opening balance 500, serial 1 with BalanceAfter 450, serial 2 with BalanceAfter
        // 700 gives 700; with no non-deleted transactions the result is 500.
        return lastTransaction?.BalanceAfter ?? period.OpeningBalance;
    }

    public async Task<int> GetNextSerialNumberAsync(int ledgerPeriodId)
    {
        using var db = new AppDbContext();

        // Soft-deleted rows are included, so their numbers are not reused. The cast to int? makes
        // MaxAsync return null on an empty set instead of throwing. Example: serials 1, 2 and 3
        // (with 3 deleted) give 4; no rows give 1.
        var maxSerial = await db.Transactions
            .Where(x => x.LedgerPeriodId == ledgerPeriodId)
            .Select(x => (int?)x.SerialNumber)
            .MaxAsync();

        return (maxSerial ?? 0) + 1;
    }
}
