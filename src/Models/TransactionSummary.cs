/*
 * Totals for one ledger period, either monthly or for a single day. The counts and amounts for
 * each transaction kind are stored by whoever builds the summary. Only the net figures, the
 * has-transactions flag and the period name are derived here.
 */
namespace KioskOperatorsTransactionManagement.Models
{
    public class TransactionSummary
    {
        public int LedgerPeriodId { get; set; }
        public TransactionSummaryScope Scope { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }

        public int DepositCount { get; set; }
        public decimal DepositAmount { get; set; }

        public int WithdrawalCount { get; set; }
        public decimal WithdrawalAmount { get; set; }

        public int FundTransferCount { get; set; }
        public decimal FundTransferAmount { get; set; }

        public int AdjustmentCount { get; set; }
        public decimal AdjustmentAmount { get; set; }
        public decimal AdjustmentIncreaseAmount { get; set; }
        public decimal AdjustmentDecreaseAmount { get; set; }
        /// <summary>
        /// Increase minus decrease: an increase of 300 and a decrease of 120 gives 180.
        /// AdjustmentAmount is separate and is not used here.
        /// </summary>
        public decimal AdjustmentNetEffect => AdjustmentIncreaseAmount - AdjustmentDecreaseAmount;

        public int TotalTransactions { get; set; }
        public decimal TotalTransactionValue { get; set; }
        public decimal NetCashMovement => ClosingBalance - OpeningBalance;
        public bool HasTransactions => TotalTransactions > 0;

        /// <summary>
        /// Daily summaries name the day from FromDate, while monthly ones use Year and Month and
        /// ignore the dates.
        /// </summary>
        public string PeriodName => Scope == TransactionSummaryScope.Daily
            ? FromDate.ToString("dd MMMM yyyy")
            : new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }

    public enum TransactionSummaryScope
    {
        Monthly,
        Daily
    }
}
