/*
 * Tests for the ledger's main jobs against the database: start-up seeding of transaction modes,
 * opening a month and its locks, daily cash openings, and banking entries with their serials,
 * balances and audit. They also cover service receipts, the register, edits, and summaries with
 * reconciliation and closing state. The ledger balance moves by a mode's CashEffect times the
 * amount, so CD lowers it and ATMCW raises it, while cash in hand moves the other way.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace KioskOperatorsTransactionManagement.Tests;

public class LedgerJobsTests : LedgerTestBase
{
    [Fact]
    public async Task J1_StartUp_MigratesAndSeedsTheFifteenMasterModesOnce()
    {
        await new TransactionModeCatalogService().EnsureMasterModesAsync();

        using var db = new AppDbContext();
        Assert.True(await db.Database.CanConnectAsync());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());

        var modes = await db.TransactionModes.ToListAsync();
        Assert.Equal(15, modes.Count);
        // CashEffect is the sign applied to the ledger balance: -1 for CD, +1 for ATMCW, 0 for
        // IMPSFT, and the two LU codes take opposite signs.
        Assert.Equal(-1, modes.Single(x => x.Code == "CD").CashEffect);
        Assert.Equal(1, modes.Single(x => x.Code == "ATMCW").CashEffect);
        Assert.Equal(0, modes.Single(x => x.Code == "IMPSFT").CashEffect);
        Assert.Equal(1, modes.Single(x => x.Code == "LU +").CashEffect);
        Assert.Equal(-1, modes.Single(x => x.Code == "LU -").CashEffect);
        Assert.Equal(6, modes.Count(x => x.Category == TransactionCategory.Deposit));
    }

    [Fact]
    public async Task J2_OpenLedger_CreatesWalletAndTodayOpening_OpeningBalanceLockedByLiveEntry()
    {
        // The second argument becomes both the month's and today's opening cash in hand.
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var ledgers = new LedgerPeriodService();

        Assert.True(await ledgers.HasAnyLedgerPeriodAsync());
        Assert.Equal(period.Id, (await ledgers.GetPeriodAsync(Today.Year, Today.Month))!.Id);
        Assert.Equal(500m, (await new CashWalletService().GetPeriodAsync(period.Id))!.OpeningCashInHand);
        Assert.Equal(500m, (await new CashWalletService().GetDailyOpeningAsync(period.Id, Today))!.OpeningCashInHand);

        // While the ledger is empty the opening balance can be changed, and the current balance
        // follows it.
        Assert.Equal(1200m, (await ledgers.UpdateOpeningBalanceAsync(period.Id, 1200m)).OpeningBalance);
        Assert.Equal(1200m, await ledgers.GetCurrentBalanceAsync(period.Id));

        // One live entry locks both the opening balance and the month's opening cash in hand.
        await AddAsync(period.Id, "CD", 100m);
        Assert.True(await ledgers.HasTransactionsAsync(period.Id));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ledgers.UpdateOpeningBalanceAsync(period.Id, 900m));
        Assert.Contains("transactions already exist", refused.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new CashWalletService().UpdateOpeningCashInHandAsync(period.Id, 600m));
    }

    [Fact]
    public async Task J3_DailyOpening_SavedThenLockedByThatDaysActivity()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var wallet = new CashWalletService();

        // The daily opening can be changed until the day has activity, and a service receipt
        // counts as activity.
        await wallet.SetDailyOpeningAsync(period.Id, Today, 750m);
        Assert.Equal(750m, (await wallet.GetDailyOpeningAsync(period.Id, Today))!.OpeningCashInHand);

        await wallet.AddServiceReceiptAsync(period.Id, Today, "Ann", "Photocopy", 20m, "", "");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => wallet.SetDailyOpeningAsync(period.Id, Today, 800m));
        // Re-saving the unchanged 750 is still accepted after the lock; only a different amount is
        // refused.
        Assert.Equal(750m, (await wallet.SetDailyOpeningAsync(period.Id, Today, 750m)).OpeningCashInHand);
    }

    [Fact]
    public async Task J4_BankingEntry_ChainsSerialsBalancesAndAudit()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);

        // 1000 less the 300 deposit gives 700, and the 200 withdrawal brings it to 900.
        var deposit = await AddAsync(period.Id, "CD", 300m, journal: "J-1");
        var withdrawal = await AddAsync(period.Id, "ATMCW", 200m, journal: "J-2");

        Assert.Equal((1, 1000m, 700m), (deposit.SerialNumber, deposit.BalanceBefore, deposit.BalanceAfter));
        Assert.Equal((2, 700m, 900m), (withdrawal.SerialNumber, withdrawal.BalanceBefore, withdrawal.BalanceAfter));

        var service = new TransactionService();
        // Journal lookup ignores surrounding spaces, and passing an id excludes that transaction,
        // so a row does not count as its own duplicate.
        Assert.Equal(deposit.Id, (await service.FindDuplicateJournalAsync(period.Id, " J-1 "))!.Id);
        Assert.Null(await service.FindDuplicateJournalAsync(period.Id, "J-1", deposit.Id));

        var history = await new AuditLogService().GetLedgerHistoryAsync(period.Id);
        Assert.Equal(2, history.Count(x => x.Action == AuditAction.Create));
        // NewValues holds the saved row as JSON text.
        Assert.Contains("\"BalanceAfter\": 700", history.Single(x => x.TransactionId == deposit.Id).NewValues);
    }

    [Fact]
    public async Task BankingEntry_IsRefusedForAnEarlierMonthOrADateOutsideTheLedgerMonth()
    {
        var current = await OpenCurrentMonthAsync(1000m, 500m);
        var earlierMonth = MonthStart.AddMonths(-1);
        // An earlier month's ledger is created directly, and entries to it are refused as a
        // previous-month ledger.
        var earlier = await new LedgerPeriodService().CreatePeriodAsync(earlierMonth.Year, earlierMonth.Month, 100m);

        var locked = await Assert.ThrowsAsync<InvalidOperationException>(
            () => AddAsync(earlier.Id, "CD", 10m, earlierMonth));
        Assert.Contains("previous-month ledger", locked.Message);

        // The current ledger refuses a date from the previous month, with a different message.
        var outside = await Assert.ThrowsAsync<InvalidOperationException>(
            () => AddAsync(current.Id, "CD", 10m, earlierMonth));
        Assert.Contains("must be within", outside.Message);

        // A zero amount is an argument error, and none of the three refused calls leaves a
        // transaction behind.
        await Assert.ThrowsAsync<ArgumentException>(() => AddAsync(current.Id, "CD", 0m));
        Assert.False(await new LedgerPeriodService().HasTransactionsAsync(current.Id));
    }

    [Fact]
    public async Task J5_ServiceReceipt_SavedForADayWithAnOpening_RefusedWithout()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var wallet = new CashWalletService();

        // A blank customer becomes "Customer / Public", and the description is trimmed.
        var receipt = await wallet.AddServiceReceiptAsync(period.Id, Today, "  ", " Photocopy ", 40m, "R-1", "");
        Assert.Equal(("Customer / Public", "Photocopy", false), (receipt.CustomerName, receipt.ServiceDescription, receipt.IsCashOut));
        Assert.Single(await wallet.GetServiceReceiptsAsync(period.Id));

        // Picks another day of the same month: the second when today is the first, otherwise the
        // first. Only today has an opening.
        var otherDay = Today.Day == 1 ? Today.AddDays(1) : MonthStart;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => wallet.AddServiceReceiptAsync(period.Id, otherDay, "Ann", "Photocopy", 40m, "", ""));
        Assert.Contains("Opening Cash-in-Hand", refused.Message);
    }

    [Fact]
    public async Task J7_Register_ListsLiveBankingRowsAndBothWalletKinds()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var first = await AddAsync(period.Id, "ATMCW", 100m);
        // The voided CD is left out of the live register, the balance (1000 + 100 = 1100) and the
        // cash count.
        var voided = await AddAsync(period.Id, "CD", 50m);
        await new TransactionService().VoidTransactionAsync(voided.Id, "entered twice");
        var wallet = new CashWalletService();
        await wallet.AddServiceReceiptAsync(period.Id, Today, "Ann", "Photocopy", 30m, "", "");
        await wallet.AddCashExpenditureAsync(period.Id, Today, "Shop", "Paper", 20m, "", "");

        var live = await new TransactionService().GetTransactionsForPeriodAsync(period.Id, includeVoided: false);
        Assert.Equal(new[] { first.Id }, live.Select(x => x.Id));
        Assert.Equal("ATMCW", live[0].TransactionMode!.Code);

        var walletEntries = await wallet.GetNonBankingEntriesAsync(period.Id);
        Assert.Equal(new[] { "SERVICE CASH", "CASH EXPENDITURE" }, walletEntries.Select(x => x.EntryType));
        Assert.Equal(1100m, await new LedgerPeriodService().GetCurrentBalanceAsync(period.Id));

        var snapshot = await wallet.GetDailySnapshotAsync(period.Id, Today);
        // Cash in hand of 500 falls by the 100 paid out for ATMCW, rises by the 30 receipt and
        // falls by the 20 expenditure, giving 410. One banking entry and two non-banking entries
        // are counted.
        Assert.Equal(500m - 100m + 30m - 20m, snapshot.ClosingCashInHand);
        Assert.Equal((1, 2), (snapshot.BankingTransactionCount, snapshot.NonBankingTransactionCount));
    }

    [Fact]
    public async Task J8_Edit_RebuildsLaterBalancesAndWritesAnEditAudit()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var first = await AddAsync(period.Id, "ATMCW", 100m);
        var second = await AddAsync(period.Id, "CD", 50m);
        var service = new TransactionService();

        // Raising the first entry from 100 to 400 moves it to 1400, and the later deposit is
        // rebuilt from 1400 to 1350.
        await service.UpdateTransactionAsync(first.Id, Today, "Customer", "Particulars",
            await ModeIdAsync("ATMCW"), 400m, "J-9", "", "wrong amount");

        var rebuilt = (await service.GetTransactionByIdAsync(second.Id))!;
        Assert.Equal((1400m, 1350m), (rebuilt.BalanceBefore, rebuilt.BalanceAfter));

        // First gives the newest row, the edit, whose old and new values hold both amounts.
        var edit = (await new AuditLogService().GetTransactionHistoryAsync(first.Id)).First();
        Assert.Equal((AuditAction.Edit, "wrong amount"), (edit.Action, edit.Reason));
        Assert.Contains("\"Amount\": 100", edit.OldValues);
        Assert.Contains("\"Amount\": 400", edit.NewValues);
    }

    [Fact]
    public async Task J12_SummariesByCategory_ReconciliationMatchAndClosingState()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var secondDay = MonthStart.AddDays(1);
        // Day one goes from 1000 to 700 by CD. On day two ATMCW brings it to 900, FT leaves it at
        // 900, and LU - takes it to 850.
        await AddAsync(period.Id, "CD", 300m, MonthStart);
        await AddAsync(period.Id, "ATMCW", 200m, secondDay);
        await AddAsync(period.Id, "FT", 999m, secondDay);
        await AddAsync(period.Id, "LU -", 50m, secondDay);

        var summaries = new SummaryService();
        var monthly = await summaries.GetMonthlySummaryAsync(period.Id);
        Assert.Equal((1, 300m, 1, 200m, 1, 999m), (monthly.DepositCount, monthly.DepositAmount,
            monthly.WithdrawalCount, monthly.WithdrawalAmount, monthly.FundTransferCount, monthly.FundTransferAmount));
        // The net adjustment is -50 from the single decrease, and closing is 850.
        Assert.Equal((50m, -50m, 850m), (monthly.AdjustmentDecreaseAmount, monthly.AdjustmentNetEffect, monthly.ClosingBalance));

        var daily = await summaries.GetDailySummaryAsync(period.Id, secondDay);
        // The second day opens at day one's close of 700 and counts its three entries.
        Assert.Equal((700m, 850m, 3), (daily.OpeningBalance, daily.ClosingBalance, daily.TotalTransactions));

        var reconciliations = new ReconciliationService();
        // Counting 800 against a balance of 850 records a difference of -50, counted less balance,
        // so it is not reconciled.
        var short50 = await reconciliations.SaveReconciliationAsync(period.Id, Today, ReconciliationScope.Monthly, 800m, "");
        Assert.Equal((false, -50m), (short50.IsReconciled, short50.Difference));
        Assert.False((await new MonthClosingService().GetClosingStateAsync(period.Id)).ReconciliationMatchesCurrentBalance);

        var matched = await reconciliations.SaveReconciliationAsync(period.Id, Today, ReconciliationScope.Monthly, 850m, " counted ");
        Assert.True(matched.IsReconciled);
        // Both saves stay in history, and after the matching one the closing state reports a
        // match.
        Assert.Equal(2, (await reconciliations.GetHistoryAsync(period.Id)).Count);
        Assert.True((await new MonthClosingService().GetClosingStateAsync(period.Id)).ReconciliationMatchesCurrentBalance);

        // A later deposit of 10 moves the balance to 840, so the saved count no longer matches.
        await AddAsync(period.Id, "CD", 10m, secondDay);
        Assert.False((await new MonthClosingService().GetClosingStateAsync(period.Id)).ReconciliationMatchesCurrentBalance);
    }
}
