/*
 * Provides the shared setup for ledger tests: each test gets its own temporary folder holding a
 * SQLite database that is migrated and given its master transaction modes before the test body
 * runs. The process-wide AppDbContext.DatabasePath and AppSession are pointed at that database, so
 * tests run one at a time. Helpers open the current month, look up mode ids by code and add
 * banking transactions. DisposeAsync releases pooled connections before deleting the folder.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KioskOperatorsTransactionManagement.Tests;

/// <summary>
/// Each test gets a fresh SQLite file, migrated and seeded as MainWindow does it at start-up.
/// </summary>
public abstract class LedgerTestBase : IAsyncLifetime
{
    /// <summary>
    /// Set once when the class is first used, so every test in the run shares the same date.
    /// </summary>
    protected static readonly DateTime Today = DateTime.Today;
    protected static readonly DateTime MonthStart = new(Today.Year, Today.Month, 1);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder and
    /// database file.
    /// </summary>
    protected readonly string WorkFolder =
        Path.Combine(Path.GetTempPath(), "kotm-tests-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(WorkFolder);
        // AppSession is static, so whatever a previous test opened is wiped before the new
        // database is used.
        AppSession.Clear();
        // Must be set before any AppDbContext is constructed, because contexts read this static
        // path.
        AppDbContext.DatabasePath = Path.Combine(WorkFolder, "ledger.db");

        using var db = new AppDbContext();
        await db.Database.MigrateAsync();
        await new TransactionModeCatalogService().EnsureMasterModesAsync();
    }

    public Task DisposeAsync()
    {
        // Pooled SQLite connections can keep the database file open, which could make the folder
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(WorkFolder, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the current month as OpenLedgerPeriodWindow.OpenMonthButton_Click does for a new
    /// ledger: the period, its wallet, today's opening from the opening cash, then the session.
    /// </summary>
    protected static async Task<LedgerPeriod> OpenCurrentMonthAsync(decimal openingBalance, decimal openingCashInHand)
    {
        var period = await new LedgerPeriodService().CreatePeriodAsync(Today.Year, Today.Month, openingBalance);
        var wallet = new CashWalletService();
        await wallet.CreatePeriodAsync(period.Id, openingCashInHand);
        await wallet.SetDailyOpeningAsync(period.Id, Today, openingCashInHand);

        // The session is filled only after the period, wallet and daily opening exist.
        AppSession.CurrentLedgerPeriodId = period.Id;
        AppSession.CurrentYear = period.Year;
        AppSession.CurrentMonth = period.Month;
        AppSession.OpeningBalance = period.OpeningBalance;
        return period;
    }

    protected static async Task<int> ModeIdAsync(string code)
    {
        var modes = await new TransactionService().GetActiveTransactionModesAsync();
        // Single throws if the code is missing or appears more than once among the active modes.
        return modes.Single(x => x.Code == code).Id;
    }

    protected static async Task<Transaction> AddAsync(
        int ledgerPeriodId, string modeCode, decimal amount, DateTime? date = null, string journal = "")
    {
        // The mode id is fetched on every call, and the date defaults to Today.
        return await new TransactionService().CreateTransactionAsync(
            ledgerPeriodId, date ?? Today, "Customer", "Particulars",
            await ModeIdAsync(modeCode), amount, journal, string.Empty);
    }
}
