/*
 * Builds transaction summaries for one ledger period, covering either the whole month or a single
 * day. Both summary methods load the period and its non-deleted transactions, with their modes, in
 * serial-number order. They then pass an opening balance and a transaction list to BuildSummary,
 * which counts and totals by category and carries a running balance through BalanceService. For a
 * daily summary, the period's opening balance is first rolled forward over every transaction dated
 * before the chosen day, so the day's figures continue from it. Each call opens its own
 * AppDbContext and reads without change tracking.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

public class SummaryService
{
    /// <summary>
    /// Created once per service instance and shared by the daily roll-forward and by BuildSummary's
    /// running balance.
    /// </summary>
    private readonly BalanceService _balanceService;

    public SummaryService()
    {
        _balanceService = new BalanceService();
    }

    public async Task<TransactionSummary> GetMonthlySummaryAsync(
        int ledgerPeriodId
    )
    {
        // Zero or negative ids are rejected before any database work; a positive id with no
        // matching row fails below with InvalidOperationException instead.
        if (ledgerPeriodId <= 0)
        {
            throw new ArgumentException(
                "A valid ledger period is required.",
                nameof(ledgerPeriodId)
            );
        }

        using var db = new AppDbContext();

        var period = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (period == null)
        {
            throw new InvalidOperationException(
                "Ledger period was not found."
            );
        }

        // TransactionMode is included because BuildSummary throws when it is missing; ordering by
        // SerialNumber, then Id for ties, fixes the order in which balances are applied.
        var transactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted
            )
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // The month runs from day 1 to DaysInMonth, e.g. February 2024 gives 1 Feb to 29 Feb.
        var fromDate = new DateTime(
            period.Year,
            period.Month,
            1
        );

        var toDate = new DateTime(
            period.Year,
            period.Month,
            DateTime.DaysInMonth(
                period.Year,
                period.Month
            )
        );

        return BuildSummary(
            ledgerPeriodId,
            period.Year,
            period.Month,
            TransactionSummaryScope.Monthly,
            fromDate,
            toDate,
            period.OpeningBalance,
            transactions
        );
    }

    public async Task<TransactionSummary> GetDailySummaryAsync(
        int ledgerPeriodId,
        DateTime date
    )
    {
        if (ledgerPeriodId <= 0)
        {
            throw new ArgumentException(
                "A valid ledger period is required.",
                nameof(ledgerPeriodId)
            );
        }

        using var db = new AppDbContext();

        var period = await db.LedgerPeriods
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

        if (period == null)
        {
            throw new InvalidOperationException(
                "Ledger period was not found."
            );
        }

        // The time of day is dropped so that every comparison below works per calendar day.
        var selectedDate = date.Date;

        // The date must lie in the period's month; e.g. a March 2025 period with date 2 April 2025
        // throws, and the message names the month in MMMM yyyy form.
        if (
            selectedDate.Year != period.Year ||
            selectedDate.Month != period.Month
        )
        {
            throw new InvalidOperationException(
                $"The selected date must be within " +
                $"{new DateTime(period.Year, period.Month, 1):MMMM yyyy}."
            );
        }

        // All of the period's transactions are loaded, not only the day's, because the earlier
        // ones are needed to derive the day's opening balance.
        var transactions = await db.Transactions
            .AsNoTracking()
            .Include(x => x.TransactionMode)
            .Where(x =>
                x.LedgerPeriodId == ledgerPeriodId &&
                !x.IsDeleted
            )
            .OrderBy(x => x.SerialNumber)
            .ThenBy(x => x.Id)
            .ToListAsync();

        var openingBalance = period.OpeningBalance;

        // E.g. for the 10th, transactions dated 1st to 9th are folded into openingBalance, those
        // on the 10th are summarised, and later ones are ignored.
        var transactionsBeforeDate = transactions
            .Where(x => x.TransactionDate.Date < selectedDate)
            .ToList();

        foreach (var transaction in transactionsBeforeDate)
        {
            if (transaction.TransactionMode == null)
            {
                throw new InvalidOperationException(
                    $"Transaction " +
                    $"#{transaction.SerialNumber} " +
                    $"does not have a valid transaction mode."
                );
            }

            // Each result feeds the next call, so the query's serial-number order decides the
            // sequence of balance steps.
            openingBalance = _balanceService.CalculateBalanceAfter(
                openingBalance,
                transaction.Amount,
                transaction.TransactionMode
            );
        }

        var transactionsOnDate = transactions
            .Where(x => x.TransactionDate.Date == selectedDate)
            .ToList();

        return BuildSummary(
            ledgerPeriodId,
            period.Year,
            period.Month,
            TransactionSummaryScope.Daily,
            selectedDate,
            selectedDate,
            openingBalance,
            transactionsOnDate
        );
    }

    /// <summary>
    /// Returns the closing balance at the end of the given day, so it rejects a bad id or an
    /// out-of-month date exactly as the daily summary does.
    /// </summary>
    public async Task<decimal> GetSystemBalanceAsOfDateAsync(
        int ledgerPeriodId,
        DateTime date
    )
    {
        var summary = await GetDailySummaryAsync(
            ledgerPeriodId,
            date
        );

        return summary.ClosingBalance;
    }

    /// <summary>
    /// Applies transactions in list order; an empty list leaves every count and total at zero, with
    /// the closing balance equal to the opening balance.
    /// </summary>
    internal TransactionSummary BuildSummary(
        int ledgerPeriodId,
        int year,
        int month,
        TransactionSummaryScope scope,
        DateTime fromDate,
        DateTime toDate,
        decimal openingBalance,
        List<Transaction> transactions
    )
    {
        var summary = new TransactionSummary
        {
            LedgerPeriodId = ledgerPeriodId,

            Scope = scope,

            Year = year,
            Month = month,

            FromDate = fromDate.Date,
            ToDate = toDate.Date,

            OpeningBalance = openingBalance
        };

        var runningBalance = openingBalance;

        foreach (var transaction in transactions)
        {
            // A transaction without a mode stops the whole summary, so totals never silently leave
            // it out.
            if (transaction.TransactionMode == null)
            {
                throw new InvalidOperationException(
                    $"Transaction " +
                    $"#{transaction.SerialNumber} " +
                    $"does not have a valid transaction mode."
                );
            }

            var mode = transaction.TransactionMode;

            summary.TotalTransactions++;
            // Adds the raw Amount whatever the category, so this is a gross total, not a net
            // movement.
            summary.TotalTransactionValue += transaction.Amount;

            runningBalance = _balanceService.CalculateBalanceAfter(
                runningBalance,
                transaction.Amount,
                mode
            );

            // A category other than these four still counts in the totals and the balance, but in
            // no category bucket.
            switch (mode.Category)
            {
                case TransactionCategory.Deposit:
                    summary.DepositCount++;
                    summary.DepositAmount += transaction.Amount;
                    break;

                case TransactionCategory.Withdrawal:
                    summary.WithdrawalCount++;
                    summary.WithdrawalAmount += transaction.Amount;
                    break;

                case TransactionCategory.FundTransfer:
                    summary.FundTransferCount++;
                    summary.FundTransferAmount += transaction.Amount;
                    break;

                case TransactionCategory.Adjustment:
                    summary.AdjustmentCount++;
                    summary.AdjustmentAmount += transaction.Amount;

                    // Adjustments are split by the sign of CashEffect; one with CashEffect 0 adds
                    // to AdjustmentAmount but to neither the increase nor the decrease.
                    if (mode.CashEffect > 0)
                    {
                        summary.AdjustmentIncreaseAmount +=
                            transaction.Amount;
                    }
                    else if (mode.CashEffect < 0)
                    {
                        summary.AdjustmentDecreaseAmount +=
                            transaction.Amount;
                    }

                    break;
            }
        }

        summary.ClosingBalance = runningBalance;

        return summary;
    }
}
