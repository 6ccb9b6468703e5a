/*
 * Maps the ledger, transaction, audit, reconciliation and cash wallet entities to one SQLite file
 * and declares the unique indexes the services rely on. The file location comes from the static
 * DatabasePath. OnConfiguring reads that path each time a context is configured, so setting
 * DatabasePath before a context is created points that context at the new file.
 */
using System.IO;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Data;

/// <summary>
/// The local SQLite ledger. Every service opens its own short-lived context with new AppDbContext().
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// The database file; by default under the user's local application data folder.
    /// </summary>
    public static string DatabasePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KioskOperatorsTransactionManagement",
        "KioskOperatorsTransactionManagement.db");

    /// <summary>
    /// Each property calls Set&lt;T&gt;() when it is read, so there are no DbSet fields to
    /// initialise.
    /// </summary>
    public DbSet<LedgerPeriod> LedgerPeriods => Set<LedgerPeriod>();
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<TransactionMode> TransactionModes => Set<TransactionMode>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Reconciliation> Reconciliations => Set<Reconciliation>();
    public DbSet<CashWalletPeriod> CashWalletPeriods => Set<CashWalletPeriod>();
    public DbSet<CashWalletServiceReceipt> CashWalletServiceReceipts => Set<CashWalletServiceReceipt>();
    public DbSet<CashWalletDailyOpening> CashWalletDailyOpenings => Set<CashWalletDailyOpening>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // SQLite can create the database file but not its folder, so the folder is made first.
        // GetFullPath gives a relative DatabasePath a folder part to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
        optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Allows one ledger per calendar month: saving a second LedgerPeriod with the same Year
        // and Month fails.
        modelBuilder.Entity<LedgerPeriod>()
            .HasIndex(x => new { x.Year, x.Month })
            .IsUnique();

        // Allows one cash wallet per ledger period.
        modelBuilder.Entity<CashWalletPeriod>()
            .HasIndex(x => x.LedgerPeriodId)
            .IsUnique();

        // Allows one opening per wallet per BusinessDate value.
        modelBuilder.Entity<CashWalletDailyOpening>()
            .HasIndex(x => new { x.CashWalletPeriodId, x.BusinessDate })
            .IsUnique();
    }
}
