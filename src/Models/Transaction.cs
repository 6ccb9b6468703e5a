namespace KioskOperatorsTransactionManagement.Models
{
    /// <summary>
    /// One banking entry of a ledger period with the running balance before and after it.
    /// IsDeleted marks a voided entry, which keeps its serial number.
    /// </summary>
    public class Transaction
    {
        public long Id { get; set; }
        public int LedgerPeriodId { get; set; }
        public LedgerPeriod? LedgerPeriod { get; set; }
        public int SerialNumber { get; set; }
        public DateTime TransactionDate { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string Particulars { get; set; } = string.Empty;
        public int TransactionModeId { get; set; }
        public TransactionMode? TransactionMode { get; set; }
        public decimal Amount { get; set; }
        public decimal BalanceBefore { get; set; }
        public decimal BalanceAfter { get; set; }
        public string JournalNumber { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// CashEffect is the sign the mode's amount has on the balance: 1, -1 or 0.
    /// </summary>
    public class TransactionMode
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public TransactionCategory Category { get; set; }
        public int CashEffect { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public enum TransactionCategory
    {
        Deposit,
        Withdrawal,
        FundTransfer,
        Adjustment
    }
}
