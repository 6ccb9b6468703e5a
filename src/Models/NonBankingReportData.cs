/*
 * Report model for the service-receipt side of a period. Entries holds the receipts, and the
 * totals, customer and reference counts and the title are computed from them on each read.
 */
namespace KioskOperatorsTransactionManagement.Models
{
    public class NonBankingReportData
    {
        public int LedgerPeriodId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public ReportScope Scope { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public List<CashWalletServiceReceipt> Entries { get; set; } = new();

        public int TotalTransactions => Entries.Count;
        public decimal TotalCashReceived => Entries.Where(x => !x.IsCashOut).Sum(x => x.Amount);
        public decimal TotalCashPaid => Entries.Where(x => x.IsCashOut).Sum(x => x.Amount);
        public decimal NetCashMovement => TotalCashReceived - TotalCashPaid;
        /// <summary>
        /// Names are trimmed and compared ignoring case, and all blank names share one placeholder,
        /// so " Shop ", "shop" and two blanks count as 2.
        /// </summary>
        public int DistinctCustomers => Entries
            .Select(x => string.IsNullOrWhiteSpace(x.CustomerName) ? "Customer / Public" : x.CustomerName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        public int ReferenceCount => Entries.Count(x => !string.IsNullOrWhiteSpace(x.ReferenceNumber));

        /// <summary>
        /// Monthly and any other scope fall through to the month title. The whole title is
        /// upper-cased after formatting, so month names appear in capitals.
        /// </summary>
        public string ReportTitle => Scope switch
        {
            ReportScope.Daily => $"NON-BANKING TRANSACTIONS FOR {FromDate:dd MMMM yyyy}".ToUpperInvariant(),
            ReportScope.DateRange => $"NON-BANKING TRANSACTIONS FROM {FromDate:dd MMM yyyy} TO {ToDate:dd MMM yyyy}".ToUpperInvariant(),
            _ => $"NON-BANKING TRANSACTIONS FOR THE MONTH OF {PeriodName}".ToUpperInvariant()
        };

        public string PeriodName => new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }
}
