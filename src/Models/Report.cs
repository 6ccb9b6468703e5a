/*
 * Report models for ledger transactions. ReportData carries the period, scope, balances, summary,
 * optional reconciliation and rows, and builds its own title. ExportedReportFiles checks whether
 * the exported Excel and PDF files are present on disk.
 */
using System.IO;

namespace KioskOperatorsTransactionManagement.Models
{
    public class ReportData
    {
        public int LedgerPeriodId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public ReportScope Scope { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        public TransactionSummary Summary { get; set; } = new();
        public Reconciliation? Reconciliation { get; set; }
        public List<Transaction> Transactions { get; set; } = new();

        /// <summary>
        /// Monthly and any unlisted scope use the month title, and the text is upper-cased after
        /// formatting.
        /// </summary>
        public string ReportTitle => Scope switch
        {
            ReportScope.Daily => $"TRANSACTIONS FOR {FromDate:dd MMMM yyyy}".ToUpperInvariant(),
            ReportScope.DateRange => $"TRANSACTIONS FROM {FromDate:dd MMM yyyy} TO {ToDate:dd MMM yyyy}".ToUpperInvariant(),
            _ => $"TRANSACTIONS FOR THE MONTH OF {PeriodName}".ToUpperInvariant()
        };

        public string PeriodName => new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }

    public class ExportedReportFiles
    {
        public string ExcelFilePath { get; set; } = string.Empty;
        public string PdfFilePath { get; set; } = string.Empty;

        public bool ExcelExists
            => IsUsableFile(ExcelFilePath);

        public bool PdfExists
            => IsUsableFile(PdfFilePath);

        /// <summary>
        /// Checks both files on disk each time it is read.
        /// </summary>
        public bool BothExist
            => ExcelExists && PdfExists;

        /// <summary>
        /// A path counts only when it is non-blank, the file exists and the file holds at least one
        /// byte, so a zero-length export reads as missing.
        /// </summary>
        private static bool IsUsableFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            return new FileInfo(filePath).Length > 0;
        }
    }

    public enum ReportScope
    {
        Monthly,
        Daily,
        DateRange
    }
}
