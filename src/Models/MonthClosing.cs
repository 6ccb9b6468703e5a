/*
 * Data holders for closing a month. MonthClosingState gathers the period, its summary, its latest
 * monthly reconciliation and the completion flags before closing. MonthClosingResult reports the
 * deleted period, its transaction count, the closing balance and the exported file paths.
 */
namespace KioskOperatorsTransactionManagement.Models
{
    public class MonthClosingState
    {
        public LedgerPeriod LedgerPeriod { get; set; } = new();
        public TransactionSummary Summary { get; set; } = new();
        /// <summary>
        /// Null when no monthly reconciliation exists for the period.
        /// </summary>
        public Reconciliation? LatestMonthlyReconciliation { get; set; }
        public DateTime MonthEndDate { get; set; }
        public bool MonthCompleted { get; set; }
        public bool ReconciliationMatchesCurrentBalance { get; set; }

        public string PeriodName =>
            new DateTime(LedgerPeriod.Year, LedgerPeriod.Month, 1).ToString("MMMM yyyy");
    }

    public class MonthClosingResult
    {
        public int DeletedLedgerPeriodId { get; set; }
        public string DeletedPeriodName { get; set; } = string.Empty;
        public int DeletedTransactionCount { get; set; }
        public decimal ClosingBalance { get; set; }
        public string ExcelFilePath { get; set; } = string.Empty;
        public string PdfFilePath { get; set; } = string.Empty;
    }
}
