/*
 * Keeps a record of cash in hand for each ledger period. Each period has one wallet row holding
 * its opening cash, one manual opening amount per business day, and one receipts table that holds
 * both non-banking cash received and cash paid out, told apart by IsCashOut. Bank deposits count
 * as cash in and bank withdrawals as cash out; they are read from Transactions by the category of
 * their mode. The wallet period must be created first, and a day's opening must exist before that
 * day's receipts, expenditures or daily snapshot. Each public method opens and disposes its own
 * AppDbContext, and balances are worked out from the rows on every request.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

/// <summary>
/// Holds no fields, so one instance can be reused freely; every call works on a fresh context.
/// </summary>
public sealed class CashWalletService
{
    /// <summary>
    /// Returns null while the wallet period has not been created; SingleOrDefaultAsync throws if
    /// more than one row matches the ledger.
    /// </summary>
    public async Task<CashWalletPeriod?> GetPeriodAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        return await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
    }

    /// <summary>
    /// Creating is idempotent. A negative amount or an unknown ledger throws, but an existing
    /// wallet period for the ledger is returned unchanged, so a different opening amount passed
    /// here is ignored. The ledger's closed state is not checked on this path.
    /// </summary>
    public async Task<CashWalletPeriod> CreatePeriodAsync(int ledgerPeriodId, decimal openingCashInHand)
    {
        if (openingCashInHand < 0) throw new ArgumentException("Opening Cash-in-Hand cannot be negative.", nameof(openingCashInHand));

        await using var db = new AppDbContext();
        var ledger = await db.LedgerPeriods.SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");

        var existing = await db.CashWalletPeriods.SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (existing is not null) return existing;

        var walletPeriod = new CashWalletPeriod
        {
            LedgerPeriodId = ledgerPeriodId,
            OpeningCashInHand = openingCashInHand,
            CreatedAt = DateTime.Now
        };

        db.CashWalletPeriods.Add(walletPeriod);
        await db.SaveChangesAsync();
        return walletPeriod;
    }

    /// <summary>
    /// The period opening can change only while the ledger has no wallet activity, because
    /// GetSnapshotAsync starts its running balance from this value. For example, raising it from
    /// 1000 to 1200 would add 200 to every Balance already shown.
    /// </summary>
    public async Task<CashWalletPeriod> UpdateOpeningCashInHandAsync(int ledgerPeriodId, decimal openingCashInHand)
    {
        if (openingCashInHand < 0) throw new ArgumentException("Opening Cash-in-Hand cannot be negative.", nameof(openingCashInHand));

        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized for this ledger.");

        // Activity means any non-deleted deposit or withdrawal in the ledger, or any non-deleted
        // receipt or expenditure under this wallet period.
        if (await HasWalletActivityInternalAsync(db, ledgerPeriodId, walletPeriod.Id))
            throw new InvalidOperationException("Opening Cash-in-Hand cannot be changed because Cash Wallet activity already exists.");

        // The row was loaded with tracking, so assigning here and saving writes the update.
        walletPeriod.OpeningCashInHand = openingCashInHand;
        walletPeriod.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync();
        return walletPeriod;
    }

    public async Task<bool> HasWalletActivityAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        // When no wallet period exists the id passed is null, so only banking deposits and
        // withdrawals are checked. This lets callers ask before the wallet is created.
        return await HasWalletActivityInternalAsync(db, ledgerPeriodId, walletPeriod?.Id);
    }

    /// <summary>
    /// Short-circuits: the receipts query runs only when no banking cash activity is found and a
    /// wallet period id is given. Transactions with no mode, or a mode of another category, are not
    /// counted.
    /// </summary>
    private static async Task<bool> HasWalletActivityInternalAsync(AppDbContext db, int ledgerPeriodId, int? cashWalletPeriodId)
    {
        var bankingCashActivity = await db.Transactions.AnyAsync(x =>
            x.LedgerPeriodId == ledgerPeriodId &&
            !x.IsDeleted &&
            x.TransactionMode != null &&
            (x.TransactionMode.Category == TransactionCategory.Deposit || x.TransactionMode.Category == TransactionCategory.Withdrawal));

        if (bankingCashActivity) return true;
        if (!cashWalletPeriodId.HasValue) return false;

        return await db.CashWalletServiceReceipts.AnyAsync(x =>
            x.CashWalletPeriodId == cashWalletPeriodId.Value &&
            !x.IsDeleted);
    }

    /// <summary>
    /// Returns null both when the wallet period is missing and when the day has no opening, so the
    /// result alone does not tell these two cases apart.
    /// </summary>
    public async Task<CashWalletDailyOpening?> GetDailyOpeningAsync(int ledgerPeriodId, DateTime businessDate)
    {
        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) return null;

        // The time part is dropped because openings are keyed by date alone; a value of 14:30
        // finds the same row as midnight of that day.
        var normalizedDate = businessDate.Date;
        return await db.CashWalletDailyOpenings.AsNoTracking().SingleOrDefaultAsync(x =>
            x.CashWalletPeriodId == walletPeriod.Id &&
            x.BusinessDate == normalizedDate);
    }

    /// <summary>
    /// Has the same two null cases as GetDailyOpeningAsync.
    /// </summary>
    public async Task<bool> HasDailyOpeningAsync(int ledgerPeriodId, DateTime businessDate)
        => await GetDailyOpeningAsync(ledgerPeriodId, businessDate) is not null;

    /// <summary>
    /// Creates or updates a day's opening cash. It rejects a negative amount, a missing or closed
    /// ledger, a date outside the ledger's month, and a missing wallet period.
    /// </summary>
    public async Task<CashWalletDailyOpening> SetDailyOpeningAsync(int ledgerPeriodId, DateTime businessDate, decimal openingCashInHand)
    {
        if (openingCashInHand < 0) throw new ArgumentException("Opening Cash-in-Hand cannot be negative.", nameof(openingCashInHand));

        await using var db = new AppDbContext();
        var ledger = await db.LedgerPeriods.SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");
        if (ledger.IsClosed) throw new InvalidOperationException("Daily Opening Cash-in-Hand cannot be entered because the ledger is closed.");

        var normalizedDate = businessDate.Date;
        // Both year and month must match. For a ledger of month 3, a date in month 4 of the same
        // year throws.
        if (normalizedDate.Year != ledger.Year || normalizedDate.Month != ledger.Month)
            throw new InvalidOperationException($"Daily Opening Cash-in-Hand must be within {new DateTime(ledger.Year, ledger.Month, 1):MMMM yyyy}.");

        var walletPeriod = await db.CashWalletPeriods.SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized. Open Start / Open Ledger first.");

        var existing = await db.CashWalletDailyOpenings.SingleOrDefaultAsync(x =>
            x.CashWalletPeriodId == walletPeriod.Id &&
            x.BusinessDate == normalizedDate);

        if (existing is not null)
        {
            // Submitting the same amount again returns before the activity check, so an unchanged
            // value is accepted even after the day has transactions.
            if (existing.OpeningCashInHand == openingCashInHand) return existing;
            // A changed amount is refused once the day has any banking transaction or any
            // non-banking entry.
            if (await HasCashActivityForDateInternalAsync(db, ledgerPeriodId, walletPeriod.Id, normalizedDate))
                throw new InvalidOperationException($"Opening Cash-in-Hand for {normalizedDate:dd-MM-yyyy} cannot be changed because Banking or Non-Banking transactions already exist for that day.");

            existing.OpeningCashInHand = openingCashInHand;
            existing.UpdatedAt = DateTime.Now;
            await db.SaveChangesAsync();
            return existing;
        }

        // A first opening for the date is created even if transactions already exist that day,
        // because this path makes no activity check.
        var dailyOpening = new CashWalletDailyOpening
        {
            CashWalletPeriodId = walletPeriod.Id,
            BusinessDate = normalizedDate,
            OpeningCashInHand = openingCashInHand,
            CreatedAt = DateTime.Now
        };

        db.CashWalletDailyOpenings.Add(dailyOpening);
        await db.SaveChangesAsync();
        return dailyOpening;
    }

    /// <summary>
    /// Works out one day's cash position starting from that day's manual opening. It throws instead
    /// of returning null when the ledger, wallet or day opening is missing. Closed ledgers are
    /// still accepted here.
    /// </summary>
    public async Task<CashWalletDailySnapshot> GetDailySnapshotAsync(int ledgerPeriodId, DateTime businessDate)
    {
        await using var db = new AppDbContext();
        var normalizedDate = businessDate.Date;

        var ledger = await db.LedgerPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");

        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized.");

        var dailyOpening = await db.CashWalletDailyOpenings.AsNoTracking().SingleOrDefaultAsync(x =>
            x.CashWalletPeriodId == walletPeriod.Id &&
            x.BusinessDate == normalizedDate);

        if (dailyOpening is null)
            throw new InvalidOperationException($"Manual Opening Cash-in-Hand is required for {normalizedDate:dd-MM-yyyy} before daily transactions can begin.");

        // Only deposit and withdrawal modes move cash; other modes on the same day are left out.
        // TransactionMode is included so the sums below can read its category in memory.
        var bankingTransactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted &&
                x.TransactionDate == normalizedDate &&
                x.TransactionMode != null &&
                (x.TransactionMode.Category == TransactionCategory.Deposit || x.TransactionMode.Category == TransactionCategory.Withdrawal))
            .ToListAsync();

        var serviceReceipts = await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x =>
                x.CashWalletPeriodId == walletPeriod.Id &&
                !x.IsDeleted &&
                x.ReceiptDate == normalizedDate)
            .ToListAsync();

        // The null-forgiving operator holds because the query already excluded transactions
        // without a mode.
        var bankingCashIn = bankingTransactions
            .Where(x => x.TransactionMode!.Category == TransactionCategory.Deposit)
            .Sum(x => x.Amount);

        var bankingCashOut = bankingTransactions
            .Where(x => x.TransactionMode!.Category == TransactionCategory.Withdrawal)
            .Sum(x => x.Amount);

        var serviceCashIn = serviceReceipts.Where(x => !x.IsCashOut).Sum(x => x.Amount);
        var expenditureCashOut = serviceReceipts.Where(x => x.IsCashOut).Sum(x => x.Amount);
        // Example: opening 1000, deposits 500, service cash 200, withdrawals 300 and expenditure
        // 100 give 1000 + 500 + 200 - 300 - 100 = 1300.
        var closingCashInHand = dailyOpening.OpeningCashInHand + bankingCashIn + serviceCashIn - bankingCashOut - expenditureCashOut;

        return new CashWalletDailySnapshot
        {
            LedgerPeriodId = ledgerPeriodId,
            CashWalletPeriodId = walletPeriod.Id,
            BusinessDate = normalizedDate,
            OpeningCashInHand = dailyOpening.OpeningCashInHand,
            BankingDepositCashIn = bankingCashIn,
            BankingWithdrawalCashOut = bankingCashOut,
            ServiceCashIn = serviceCashIn,
            ExpenditureCashOut = expenditureCashOut,
            ClosingCashInHand = closingCashInHand,
            BankingTransactionCount = bankingTransactions.Count,
            NonBankingTransactionCount = serviceReceipts.Count,
            ServiceReceiptCount = serviceReceipts.Count(x => !x.IsCashOut),
            ExpenseTransactionCount = serviceReceipts.Count(x => x.IsCashOut)
        };
    }

    /// <summary>
    /// Called from SetDailyOpeningAsync. Unlike the snapshot, it counts any non-deleted transaction
    /// on the date whatever its mode, so a banking entry that does not move cash still blocks
    /// changing the opening.
    /// </summary>
    private static async Task<bool> HasCashActivityForDateInternalAsync(AppDbContext db, int ledgerPeriodId, int cashWalletPeriodId, DateTime businessDate)
    {
        var normalizedDate = businessDate.Date;

        var bankingActivity = await db.Transactions.AnyAsync(x =>
            x.LedgerPeriodId == ledgerPeriodId &&
            !x.IsDeleted &&
            x.TransactionDate == normalizedDate);

        if (bankingActivity) return true;

        return await db.CashWalletServiceReceipts.AnyAsync(x =>
            x.CashWalletPeriodId == cashWalletPeriodId &&
            !x.IsDeleted &&
            x.ReceiptDate == normalizedDate);
    }

    /// <summary>
    /// Returns cash-in entries only (IsCashOut false), oldest date first and by Id within a date.
    /// Returns an empty list when the wallet period is missing.
    /// </summary>
    public async Task<List<CashWalletServiceReceipt>> GetServiceReceiptsAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) return [];

        return await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x => x.CashWalletPeriodId == walletPeriod.Id && !x.IsDeleted && !x.IsCashOut)
            .OrderBy(x => x.ReceiptDate)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same query and order as GetServiceReceiptsAsync but returns the cash-out rows.
    /// </summary>
    public async Task<List<CashWalletServiceReceipt>> GetCashExpendituresAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) return [];

        return await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x => x.CashWalletPeriodId == walletPeriod.Id && !x.IsDeleted && x.IsCashOut)
            .OrderBy(x => x.ReceiptDate)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Returns receipts and expenditures together, in the same date-then-Id order.
    /// </summary>
    public async Task<List<CashWalletServiceReceipt>> GetNonBankingEntriesAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) return [];

        return await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x => x.CashWalletPeriodId == walletPeriod.Id && !x.IsDeleted)
            .OrderBy(x => x.ReceiptDate)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Records non-banking cash received. There is no balance check because it only adds cash, but
    /// the day's opening must already exist.
    /// </summary>
    public async Task<CashWalletServiceReceipt> AddServiceReceiptAsync(
        int ledgerPeriodId,
        DateTime receiptDate,
        string customerName,
        string serviceDescription,
        decimal amount,
        string referenceNumber,
        string notes)
    {
        // Argument checks run before any database access, so invalid input never opens a context.
        if (amount <= 0) throw new ArgumentException("Cash received must be greater than zero.", nameof(amount));
        if (string.IsNullOrWhiteSpace(serviceDescription)) throw new ArgumentException("Please enter the service provided.", nameof(serviceDescription));

        await using var db = new AppDbContext();
        var ledger = await db.LedgerPeriods.SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");
        if (ledger.IsClosed) throw new InvalidOperationException("Cash Wallet entries cannot be added because this ledger is closed.");

        var normalizedDate = receiptDate.Date;
        // Uses the same year-and-month rule as SetDailyOpeningAsync, so entries cannot fall
        // outside the ledger's month.
        if (normalizedDate.Year != ledger.Year || normalizedDate.Month != ledger.Month)
            throw new InvalidOperationException($"The service receipt date must be within {new DateTime(ledger.Year, ledger.Month, 1):MMMM yyyy}.");

        var walletPeriod = await db.CashWalletPeriods.SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized. Open Start / Open Ledger and enter the Opening Cash-in-Hand first.");

        // AnyAsync is enough here because only existence matters; the expenditure path loads the
        // row because it needs the amount.
        var hasDailyOpening = await db.CashWalletDailyOpenings.AnyAsync(x =>
            x.CashWalletPeriodId == walletPeriod.Id &&
            x.BusinessDate == normalizedDate);

        if (!hasDailyOpening)
            throw new InvalidOperationException($"Manual Opening Cash-in-Hand for {normalizedDate:dd-MM-yyyy} is required before entering Non-Banking cash transactions for that day.");

        var receipt = new CashWalletServiceReceipt
        {
            CashWalletPeriodId = walletPeriod.Id,
            ReceiptDate = normalizedDate,
            CustomerName = string.IsNullOrWhiteSpace(customerName) ? "Customer / Public" : customerName.Trim(),
            ServiceDescription = serviceDescription.Trim(),
            Amount = amount,
            IsCashOut = false,
            ReferenceNumber = (referenceNumber ?? string.Empty).Trim(),
            Notes = (notes ?? string.Empty).Trim(),
            IsDeleted = false,
            CreatedAt = DateTime.Now
        };

        db.CashWalletServiceReceipts.Add(receipt);
        await db.SaveChangesAsync();
        return receipt;
    }

    /// <summary>
    /// Records cash paid out as a receipt row with IsCashOut true. On top of the receipt checks, it
    /// refuses a payment larger than the day's cash on hand.
    /// </summary>
    public async Task<CashWalletServiceReceipt> AddCashExpenditureAsync(
        int ledgerPeriodId,
        DateTime expenditureDate,
        string paidTo,
        string expenditureDescription,
        decimal amount,
        string referenceNumber,
        string notes)
    {
        if (amount <= 0) throw new ArgumentException("Cash paid must be greater than zero.", nameof(amount));
        if (string.IsNullOrWhiteSpace(expenditureDescription)) throw new ArgumentException("Please enter the expenditure details.", nameof(expenditureDescription));

        await using var db = new AppDbContext();
        var ledger = await db.LedgerPeriods.SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");
        if (ledger.IsClosed) throw new InvalidOperationException("Cash expenditure cannot be added because this ledger is closed.");

        var normalizedDate = expenditureDate.Date;
        if (normalizedDate.Year != ledger.Year || normalizedDate.Month != ledger.Month)
            throw new InvalidOperationException($"The expenditure date must be within {new DateTime(ledger.Year, ledger.Month, 1):MMMM yyyy}.");

        var walletPeriod = await db.CashWalletPeriods.SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized.");

        var dailyOpening = await db.CashWalletDailyOpenings.SingleOrDefaultAsync(x =>
            x.CashWalletPeriodId == walletPeriod.Id &&
            x.BusinessDate == normalizedDate);

        if (dailyOpening is null)
            throw new InvalidOperationException($"Manual Opening Cash-in-Hand for {normalizedDate:dd-MM-yyyy} is required before entering cash expenditure for that day.");

        // This repeats the daily snapshot's formula, so the two must be changed together or the
        // limit will disagree with the displayed closing.
        var bankingTransactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted &&
                x.TransactionDate == normalizedDate &&
                x.TransactionMode != null &&
                (x.TransactionMode.Category == TransactionCategory.Deposit || x.TransactionMode.Category == TransactionCategory.Withdrawal))
            .ToListAsync();

        var existingServiceReceipts = await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x =>
                x.CashWalletPeriodId == walletPeriod.Id &&
                !x.IsDeleted &&
                x.ReceiptDate == normalizedDate)
            .ToListAsync();

        var bankingCashIn = bankingTransactions
            .Where(x => x.TransactionMode!.Category == TransactionCategory.Deposit)
            .Sum(x => x.Amount);

        var bankingCashOut = bankingTransactions
            .Where(x => x.TransactionMode!.Category == TransactionCategory.Withdrawal)
            .Sum(x => x.Amount);

        var serviceCashIn = existingServiceReceipts.Where(x => !x.IsCashOut).Sum(x => x.Amount);
        var expenditureCashOut = existingServiceReceipts.Where(x => x.IsCashOut).Sum(x => x.Amount);
        var availableCash = dailyOpening.OpeningCashInHand + bankingCashIn + serviceCashIn - bankingCashOut - expenditureCashOut;

        // With 1300 available, paying 1300 is allowed and leaves zero, while 1300.01 throws. Only
        // this day's figures are checked; later days are not.
        if (amount > availableCash)
            throw new InvalidOperationException($"Cash expenditure of ₹{amount:N2} exceeds today's available Cash Wallet balance of ₹{availableCash:N2}.");

        var expenditure = new CashWalletServiceReceipt
        {
            CashWalletPeriodId = walletPeriod.Id,
            ReceiptDate = normalizedDate,
            CustomerName = string.IsNullOrWhiteSpace(paidTo) ? "Cash Expenditure" : paidTo.Trim(),
            ServiceDescription = expenditureDescription.Trim(),
            Amount = amount,
            IsCashOut = true,
            ReferenceNumber = (referenceNumber ?? string.Empty).Trim(),
            Notes = (notes ?? string.Empty).Trim(),
            IsDeleted = false,
            CreatedAt = DateTime.Now
        };

        db.CashWalletServiceReceipts.Add(expenditure);
        await db.SaveChangesAsync();
        return expenditure;
    }

    /// <summary>
    /// Builds the whole-period cash book. It merges banking and non-banking entries into one list
    /// ordered by date and runs a balance from the period opening. Daily manual openings are not
    /// used here, so this closing need not match a day's snapshot.
    /// </summary>
    public async Task<CashWalletSnapshot> GetSnapshotAsync(int ledgerPeriodId)
    {
        await using var db = new AppDbContext();
        var ledger = await db.LedgerPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);
        if (ledger is null) throw new InvalidOperationException("The active ledger period could not be found.");

        var walletPeriod = await db.CashWalletPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.LedgerPeriodId == ledgerPeriodId);
        if (walletPeriod is null) throw new InvalidOperationException("Cash Wallet has not been initialized. Open Start / Open Ledger and enter the Opening Cash-in-Hand.");

        // This ordering is not relied on, since the merged events are sorted again below.
        var bankingTransactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted &&
                x.TransactionMode != null &&
                (x.TransactionMode.Category == TransactionCategory.Deposit || x.TransactionMode.Category == TransactionCategory.Withdrawal))
            .OrderBy(x => x.TransactionDate)
            .ThenBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();

        var serviceReceipts = await db.CashWalletServiceReceipts
            .AsNoTracking()
            .Where(x => x.CashWalletPeriodId == walletPeriod.Id && !x.IsDeleted)
            .OrderBy(x => x.ReceiptDate)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // Both sources are turned into WalletEvent so they can be sorted and totalled as one list.
        var events = new List<WalletEvent>();

        foreach (var transaction in bankingTransactions)
        {
            var mode = transaction.TransactionMode!;
            // The query returned only these two categories, so every transaction lands in one
            // branch.
            if (mode.Category == TransactionCategory.Deposit)
            {
                events.Add(new WalletEvent
                {
                    Date = transaction.TransactionDate.Date,
                    SourceOrder = 0,
                    SortNumber = transaction.SerialNumber,
                    Source = "BANK DEPOSIT",
                    Particulars = BuildBankingParticulars(transaction, mode),
                    Reference = transaction.JournalNumber,
                    CashIn = transaction.Amount,
                    CashOut = 0,
                    BankingSerialNumber = transaction.SerialNumber
                });
            }
            else if (mode.Category == TransactionCategory.Withdrawal)
            {
                events.Add(new WalletEvent
                {
                    Date = transaction.TransactionDate.Date,
                    SourceOrder = 0,
                    SortNumber = transaction.SerialNumber,
                    Source = "BANK WITHDRAWAL",
                    Particulars = BuildBankingParticulars(transaction, mode),
                    Reference = transaction.JournalNumber,
                    CashIn = 0,
                    CashOut = transaction.Amount,
                    BankingSerialNumber = transaction.SerialNumber
                });
            }
        }

        foreach (var receipt in serviceReceipts)
        {
            // Non-banking events get SourceOrder 1, so on any date they follow all banking events
            // (SourceOrder 0). The particulars drop the name part when the customer is blank.
            events.Add(new WalletEvent
            {
                Date = receipt.ReceiptDate.Date,
                SourceOrder = 1,
                SortNumber = receipt.Id,
                Source = receipt.IsCashOut ? "CASH EXPENDITURE" : "SERVICE CASH",
                Particulars = string.IsNullOrWhiteSpace(receipt.CustomerName) ? receipt.ServiceDescription : $"{receipt.CustomerName} - {receipt.ServiceDescription}",
                Reference = receipt.ReferenceNumber,
                CashIn = receipt.IsCashOut ? 0 : receipt.Amount,
                CashOut = receipt.IsCashOut ? receipt.Amount : 0,
                ServiceReceiptId = receipt.Id
            });
        }

        // Example: on one date, deposit serial 7, withdrawal serial 3 and receipt Id 2 come out as
        // serial 3, serial 7, then receipt 2.
        var orderedEvents = events
            .OrderBy(x => x.Date)
            .ThenBy(x => x.SourceOrder)
            .ThenBy(x => x.SortNumber)
            .ToList();

        // Running balance example: opening 1000, deposit 500 gives 1500, then expenditure 200
        // gives 1300. Each row carries the balance after its own movement.
        var balance = walletPeriod.OpeningCashInHand;
        var rows = new List<CashWalletLedgerRow>();
        foreach (var item in orderedEvents)
        {
            balance += item.CashIn;
            balance -= item.CashOut;

            rows.Add(new CashWalletLedgerRow
            {
                Date = item.Date,
                Source = item.Source,
                Particulars = item.Particulars,
                Reference = item.Reference,
                CashIn = item.CashIn,
                CashOut = item.CashOut,
                Balance = balance,
                BankingSerialNumber = item.BankingSerialNumber,
                ServiceReceiptId = item.ServiceReceiptId
            });
        }

        // Totals are summed straight from the source lists. ClosingCashInHand is the last running
        // balance, or the opening itself when there are no events.
        return new CashWalletSnapshot
        {
            LedgerPeriodId = ledgerPeriodId,
            CashWalletPeriodId = walletPeriod.Id,
            OpeningCashInHand = walletPeriod.OpeningCashInHand,
            BankingDepositCashIn = bankingTransactions.Where(x => x.TransactionMode!.Category == TransactionCategory.Deposit).Sum(x => x.Amount),
            BankingWithdrawalCashOut = bankingTransactions.Where(x => x.TransactionMode!.Category == TransactionCategory.Withdrawal).Sum(x => x.Amount),
            ServiceCashIn = serviceReceipts.Where(x => !x.IsCashOut).Sum(x => x.Amount),
            ExpenditureCashOut = serviceReceipts.Where(x => x.IsCashOut).Sum(x => x.Amount),
            ClosingCashInHand = balance,
            Rows = rows
        };
    }

    /// <summary>
    /// Prefixes the mode code and adds whichever of customer and particulars are non-blank. For
    /// example, code X with customer A and empty particulars gives "X - A", and with both blank
    /// gives just "X".
    /// </summary>
    private static string BuildBankingParticulars(Transaction transaction, TransactionMode mode)
    {
        var customer = (transaction.CustomerName ?? string.Empty).Trim();
        var particulars = (transaction.Particulars ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(customer) && !string.IsNullOrWhiteSpace(particulars))
            return $"{mode.Code} - {customer} - {particulars}";
        if (!string.IsNullOrWhiteSpace(customer))
            return $"{mode.Code} - {customer}";
        if (!string.IsNullOrWhiteSpace(particulars))
            return $"{mode.Code} - {particulars}";

        return mode.Code;
    }

    /// <summary>
    /// Holds one entry of the merged list before running balances are applied. Banking events fill
    /// BankingSerialNumber and non-banking events fill ServiceReceiptId, so a ledger row can point
    /// back to its source.
    /// </summary>
    private sealed class WalletEvent
    {
        public DateTime Date { get; init; }
        public int SourceOrder { get; init; }
        /// <summary>
        /// Holds the serial number for banking events and the receipt Id for non-banking ones. It
        /// orders events only within the same date and SourceOrder.
        /// </summary>
        public long SortNumber { get; init; }
        public string Source { get; init; } = string.Empty;
        public string Particulars { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public decimal CashIn { get; init; }
        public decimal CashOut { get; init; }
        public int? BankingSerialNumber { get; init; }
        public long? ServiceReceiptId { get; init; }
    }
}
