/*
 * Holds the cash-in-hand side of a ledger period. One CashWalletPeriod per LedgerPeriod owns its
 * daily openings and its service receipts. The snapshot and ledger-row types carry computed
 * results out to callers. A receipt stores a single Amount, and IsCashOut decides whether that
 * amount counts as cash in or cash out. The snapshot types only carry totals and rows; nothing
 * here computes them or checks that the closing figure equals the opening plus ins minus outs.
 */
using System;
using System.Collections.Generic;

namespace KioskOperatorsTransactionManagement.Models
{
    public class CashWalletPeriod
    {
        public int Id { get; set; }
        public int LedgerPeriodId { get; set; }
        /// <summary>
        /// Initialized with null! to silence the nullable warning, so it is expected to be assigned
        /// or loaded before it is read.
        /// </summary>
        public LedgerPeriod LedgerPeriod { get; set; } = null!;
        public decimal OpeningCashInHand { get; set; }
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }

        public ICollection<CashWalletServiceReceipt> ServiceReceipts { get; set; }
            = new List<CashWalletServiceReceipt>();

        public ICollection<CashWalletDailyOpening> DailyOpenings { get; set; }
            = new List<CashWalletDailyOpening>();
    }

    public class CashWalletDailyOpening
    {
        public long Id { get; set; }
        public int CashWalletPeriodId { get; set; }
        public CashWalletPeriod CashWalletPeriod { get; set; } = null!;
        public DateTime BusinessDate { get; set; }
        public decimal OpeningCashInHand { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }
    }

    public class CashWalletServiceReceipt
    {
        public long Id { get; set; }
        public int CashWalletPeriodId { get; set; }
        public CashWalletPeriod CashWalletPeriod { get; set; } = null!;
        public DateTime ReceiptDate { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string ServiceDescription { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public bool IsCashOut { get; set; } = false;
        /// <summary>
        /// Amount is one figure and IsCashOut picks its side. Amount 500 with IsCashOut true gives
        /// CashIn 0, CashOut 500 and EntryType "CASH EXPENDITURE". With IsCashOut false it gives
        /// CashIn 500 and CashOut 0.
        /// </summary>
        public string EntryType => IsCashOut ? "CASH EXPENDITURE" : "SERVICE CASH";
        public decimal CashIn => IsCashOut ? 0m : Amount;
        public decimal CashOut => IsCashOut ? Amount : 0m;
        public string Notes { get; set; } = string.Empty;
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }
    }

    public class CashWalletLedgerRow
    {
        public DateTime Date { get; set; }
        public string Source { get; set; } = string.Empty;
        public string Particulars { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public decimal CashIn { get; set; }
        public decimal CashOut { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// Both links are nullable, so a row may carry either, both or neither; nothing here
        /// enforces which.
        /// </summary>
        public int? BankingSerialNumber { get; set; }
        public long? ServiceReceiptId { get; set; }
    }

    public class CashWalletSnapshot
    {
        public int LedgerPeriodId { get; set; }
        public int CashWalletPeriodId { get; set; }
        public decimal OpeningCashInHand { get; set; }
        public decimal BankingDepositCashIn { get; set; }
        public decimal BankingWithdrawalCashOut { get; set; }
        public decimal ServiceCashIn { get; set; }
        public decimal ExpenditureCashOut { get; set; }
        /// <summary>
        /// Stored rather than derived, so whoever fills the snapshot sets it.
        /// </summary>
        public decimal ClosingCashInHand { get; set; }
        public List<CashWalletLedgerRow> Rows { get; set; } = new();
    }

    public class CashWalletDailySnapshot
    {
        public int LedgerPeriodId { get; set; }
        public int CashWalletPeriodId { get; set; }
        public DateTime BusinessDate { get; set; }
        public decimal OpeningCashInHand { get; set; }
        public decimal BankingDepositCashIn { get; set; }
        public decimal BankingWithdrawalCashOut { get; set; }
        public decimal ServiceCashIn { get; set; }
        public decimal ExpenditureCashOut { get; set; }
        public decimal ClosingCashInHand { get; set; }
        /// <summary>
        /// These counts are stored separately from the amounts above and are not checked against
        /// them.
        /// </summary>
        public int BankingTransactionCount { get; set; }
        public int NonBankingTransactionCount { get; set; }
        public int ServiceReceiptCount { get; set; }
        public int ExpenseTransactionCount { get; set; }
    }
}
