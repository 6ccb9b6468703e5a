/*
 * Tests for corrections to a ledger: the cash limit on expenditures, voiding a transaction, and
 * the audit history kept for one transaction. Each test opens the current month through the shared
 * base class and works through the services.
 */
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Xunit;

namespace KioskOperatorsTransactionManagement.Tests;

public class CorrectionJobsTests : LedgerTestBase
{
    [Fact]
    public async Task J6_CashExpenditure_WithinTheDaysCash_RefusedAboveWhatIsLeft()
    {
        // Cash in hand starts at 300 and the CD deposit adds 100, making 400. Paper (250) and Ink
        // (100) leave 50, so a 50.01 expenditure is refused.
        var period = await OpenCurrentMonthAsync(1000m, 300m);
        var wallet = new CashWalletService();
        await AddAsync(period.Id, "CD", 100m);

        var paper = await wallet.AddCashExpenditureAsync(period.Id, Today, " ", "Paper", 250m, "B-1", "");
        await wallet.AddCashExpenditureAsync(period.Id, Today, "Shop", "Ink", 100m, "", "");
        // A blank paid-to is stored as "Cash Expenditure", and an expenditure is a cash-out row
        // with nothing in CashIn.
        Assert.Equal(("Cash Expenditure", true, 0m, 250m), (paper.CustomerName, paper.IsCashOut, paper.CashIn, paper.CashOut));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => wallet.AddCashExpenditureAsync(period.Id, Today, "Shop", "Chair", 50.01m, "", ""));
        Assert.Contains("exceeds today's available Cash Wallet balance of ₹50.00", refused.Message);
        // The refused entry is not saved, and expenditures do not appear among service receipts.
        Assert.Equal(2, (await wallet.GetCashExpendituresAsync(period.Id)).Count);
        Assert.Empty(await wallet.GetServiceReceiptsAsync(period.Id));
    }

    [Fact]
    public async Task J9_Void_ClosesTheBalanceGapKeepsSerialsAndIsRefusedTwice()
    {
        // Balances run 1000, 1100, 1300, 1250. Voiding the 200 withdrawal rebuilds the last row as
        // 1100 to 1050.
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        await AddAsync(period.Id, "ATMCW", 100m);
        var middle = await AddAsync(period.Id, "ATMCW", 200m);
        var last = await AddAsync(period.Id, "CD", 50m);
        var service = new TransactionService();

        await service.VoidTransactionAsync(middle.Id, "duplicate slip");

        var rebuilt = (await service.GetTransactionByIdAsync(last.Id))!;
        Assert.Equal((1100m, 1050m), (rebuilt.BalanceBefore, rebuilt.BalanceAfter));
        Assert.True((await service.GetTransactionByIdAsync(middle.Id))!.IsDeleted);
        // The voided row keeps its serial, so the next entry gets 4 rather than 3.
        Assert.Equal(4, (await AddAsync(period.Id, "CD", 1m)).SerialNumber);

        var history = await new AuditLogService().GetTransactionHistoryAsync(middle.Id);
        Assert.Equal((AuditAction.Void, "duplicate slip"), (history[0].Action, history[0].Reason));

        var again = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.VoidTransactionAsync(middle.Id, "again"));
        Assert.Contains("already been voided", again.Message);
        var depositModeId = await ModeIdAsync("CD");
        // A voided transaction can no longer be edited.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateTransactionAsync(
            middle.Id, Today, "Customer", "", depositModeId, 5m, "", ""));
    }

    [Fact]
    public async Task J10_AuditHistory_ListsOneTransactionsRowsNewestFirst()
    {
        var period = await OpenCurrentMonthAsync(1000m, 500m);
        var entry = await AddAsync(period.Id, "CD", 100m);
        await AddAsync(period.Id, "CD", 30m);
        var service = new TransactionService();
        // The final argument of this call is the edit reason, and the void that follows adds a
        // third audit row.
        await service.UpdateTransactionAsync(entry.Id, Today, "Customer", "", await ModeIdAsync("CD"), 120m, "", "", "typo");
        await service.VoidTransactionAsync(entry.Id, "cancelled");

        var history = await new AuditLogService().GetTransactionHistoryAsync(entry.Id);

        Assert.Equal(new[] { AuditAction.Void, AuditAction.Edit, AuditAction.Create }, history.Select(x => x.Action));
        // The create row of the second transaction is left out.
        Assert.All(history, x => Assert.Equal(entry.Id, x.TransactionId));
    }
}
