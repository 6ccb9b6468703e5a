/*
 * Creates the SQLite schema of eight tables with their foreign keys and indexes, and Down removes
 * them again. Up creates each referenced table before the tables that point at it: LedgerPeriods
 * and TransactionModes before Transactions, and CashWalletPeriods before its receipts and daily
 * openings. Down drops tables in the reverse direction. Decimals and DateTimes are stored as TEXT,
 * and booleans and enums as INTEGER. The unique indexes here match those declared in
 * AppDbContext.OnModelCreating, so the model and the schema stay in step.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace KioskOperatorsTransactionManagement.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuditLogs stores LedgerPeriodId and TransactionId without foreign keys. The database
            // does not check those ids, and no cascade removes log rows when the ledger or
            // transaction they name is deleted.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LedgerPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    TransactionId = table.Column<long>(type: "INTEGER", nullable: true),
                    Action = table.Column<int>(type: "INTEGER", nullable: false),
                    OldValues = table.Column<string>(type: "TEXT", nullable: false),
                    NewValues = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    PerformedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes SQLite use AUTOINCREMENT, so
                    // ids of deleted rows are not handed out again.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // LedgerPeriods must exist before CashWalletPeriods, Reconciliations and Transactions,
            // because all three reference it.
            migrationBuilder.CreateTable(
                name: "LedgerPeriods",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Uniqueness of Year and Month together is not part of the table itself. It is
                    // added further down by IX_LedgerPeriods_Year_Month.
                    table.PrimaryKey("PK_LedgerPeriods", x => x.Id);
                });

            // CashEffect is a plain INTEGER with no check constraint, so the database accepts any
            // value there, not only 1, -1 or 0.
            migrationBuilder.CreateTable(
                name: "TransactionModes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    CashEffect = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Code has no unique index, so the database lets two modes share a code.
                    table.PrimaryKey("PK_TransactionModes", x => x.Id);
                });

            // Each cash wallet period belongs to one ledger period;
            // IX_CashWalletPeriods_LedgerPeriodId below makes that one-to-one.
            migrationBuilder.CreateTable(
                name: "CashWalletPeriods",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LedgerPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    OpeningCashInHand = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashWalletPeriods", x => x.Id);
                    // Cascade: deleting a ledger period deletes its wallet, and the wallet's own
                    // cascades then delete its receipts and daily openings.
                    table.ForeignKey(
                        name: "FK_CashWalletPeriods_LedgerPeriods_LedgerPeriodId",
                        column: x => x.LedgerPeriodId,
                        principalTable: "LedgerPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SystemBalance, PhysicalCash and Difference are each stored as written; the database
            // does not derive Difference from the other two.
            migrationBuilder.CreateTable(
                name: "Reconciliations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LedgerPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReconciliationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Scope = table.Column<int>(type: "INTEGER", nullable: false),
                    SystemBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    PhysicalCash = table.Column<decimal>(type: "TEXT", nullable: false),
                    Difference = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsReconciled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    PerformedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reconciliations", x => x.Id);
                    // Cascade: deleting a ledger period deletes its reconciliations.
                    table.ForeignKey(
                        name: "FK_Reconciliations_LedgerPeriods_LedgerPeriodId",
                        column: x => x.LedgerPeriodId,
                        principalTable: "LedgerPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // BalanceBefore and BalanceAfter are stored on each row, not computed on read.
            // IsDeleted is a flag, so a voided row stays in the table with its SerialNumber.
            migrationBuilder.CreateTable(
                name: "Transactions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LedgerPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    Particulars = table.Column<string>(type: "TEXT", nullable: false),
                    TransactionModeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    BalanceBefore = table.Column<decimal>(type: "TEXT", nullable: false),
                    BalanceAfter = table.Column<decimal>(type: "TEXT", nullable: false),
                    JournalNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // SerialNumber has no unique index. ReportExportService therefore orders by
                    // SerialNumber and then Id to make ties come out the same way each time.
                    table.PrimaryKey("PK_Transactions", x => x.Id);
                    // Cascade: deleting a ledger period deletes all of its transactions, voided
                    // ones included.
                    table.ForeignKey(
                        name: "FK_Transactions_LedgerPeriods_LedgerPeriodId",
                        column: x => x.LedgerPeriodId,
                        principalTable: "LedgerPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This cascade also runs from TransactionModes: deleting a mode row deletes
                    // every transaction that uses it.
                    table.ForeignKey(
                        name: "FK_Transactions_TransactionModes_TransactionModeId",
                        column: x => x.TransactionModeId,
                        principalTable: "TransactionModes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after CashWalletPeriods, which it references.
            migrationBuilder.CreateTable(
                name: "CashWalletDailyOpenings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CashWalletPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    BusinessDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OpeningCashInHand = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashWalletDailyOpenings", x => x.Id);
                    // Cascade: deleting a wallet period deletes its daily openings.
                    table.ForeignKey(
                        name: "FK_CashWalletDailyOpenings_CashWalletPeriods_CashWalletPeriodId",
                        column: x => x.CashWalletPeriodId,
                        principalTable: "CashWalletPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsCashOut marks whether a row's Amount is cash paid or cash received; IsDeleted
            // keeps voided receipts in the table.
            migrationBuilder.CreateTable(
                name: "CashWalletServiceReceipts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CashWalletPeriodId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceiptDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    ServiceDescription = table.Column<string>(type: "TEXT", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsCashOut = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashWalletServiceReceipts", x => x.Id);
                    // Cascade: deleting a wallet period deletes its receipts.
                    table.ForeignKey(
                        name: "FK_CashWalletServiceReceipts_CashWalletPeriods_CashWalletPeriodId",
                        column: x => x.CashWalletPeriodId,
                        principalTable: "CashWalletPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique on wallet and business date, giving one opening row per wallet per date.
            // Because the index leads with CashWalletPeriodId, it also serves lookups by wallet
            // alone.
            migrationBuilder.CreateIndex(
                name: "IX_CashWalletDailyOpenings_CashWalletPeriodId_BusinessDate",
                table: "CashWalletDailyOpenings",
                columns: new[] { "CashWalletPeriodId", "BusinessDate" },
                unique: true);

            // Unique on LedgerPeriodId, which limits each ledger period to one wallet.
            migrationBuilder.CreateIndex(
                name: "IX_CashWalletPeriods_LedgerPeriodId",
                table: "CashWalletPeriods",
                column: "LedgerPeriodId",
                unique: true);

            // Not unique: a wallet has many receipts, and this index speeds fetching them by
            // wallet.
            migrationBuilder.CreateIndex(
                name: "IX_CashWalletServiceReceipts_CashWalletPeriodId",
                table: "CashWalletServiceReceipts",
                column: "CashWalletPeriodId");

            // Unique pair of Year and Month: inserting a second ledger for the same month fails.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerPeriods_Year_Month",
                table: "LedgerPeriods",
                columns: new[] { "Year", "Month" },
                unique: true);

            // Not unique: many reconciliations per ledger period; the index serves lookups by
            // period.
            migrationBuilder.CreateIndex(
                name: "IX_Reconciliations_LedgerPeriodId",
                table: "Reconciliations",
                column: "LedgerPeriodId");

            // Not unique: indexes the foreign key so a period's transactions can be found without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_LedgerPeriodId",
                table: "Transactions",
                column: "LedgerPeriodId");

            // Not unique: indexes the mode foreign key used by the Include in report queries and
            // by the cascade from TransactionModes.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_TransactionModeId",
                table: "Transactions",
                column: "TransactionModeId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AuditLogs has no foreign keys in either direction, so where it falls in the drop
            // order does not matter.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            // The daily openings and receipts go before CashWalletPeriods, the table they
            // reference.
            migrationBuilder.DropTable(
                name: "CashWalletDailyOpenings");

            migrationBuilder.DropTable(
                name: "CashWalletServiceReceipts");

            migrationBuilder.DropTable(
                name: "Reconciliations");

            // Transactions go before both LedgerPeriods and TransactionModes, the two tables they
            // reference.
            migrationBuilder.DropTable(
                name: "Transactions");

            // Dropped only after its receipts and openings are gone.
            migrationBuilder.DropTable(
                name: "CashWalletPeriods");

            migrationBuilder.DropTable(
                name: "TransactionModes");

            // Dropped last, because CashWalletPeriods, Reconciliations and Transactions all
            // referenced it.
            migrationBuilder.DropTable(
                name: "LedgerPeriods");
        }
    }
}
