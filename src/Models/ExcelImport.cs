/*
 * Carries the result of reading one monthly worksheet before anything is written. Each
 * ExcelImportRow holds the parsed cells, the file's own balances and the balances calculated for
 * that row. ExcelImportPreview rolls the rows up into counts, an import gate and a closing
 * balance. Status, counts and totals are recomputed on every read from Rows and the two general
 * lists, so they stay current as rows change.
 */
namespace KioskOperatorsTransactionManagement.Models
{
    public class ExcelImportRow
    {
        public int SourceRowNumber { get; set; }
        public int? SourceSerialNumber { get; set; }
        public DateTime? TransactionDate { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string Particulars { get; set; } = string.Empty;
        public decimal? Amount { get; set; }
        public string ModeCode { get; set; } = string.Empty;
        public string JournalNumber { get; set; } = string.Empty;
        public decimal? ExcelBalanceBefore { get; set; }
        public decimal? ExcelBalanceAfter { get; set; }
        public decimal? CalculatedBalanceBefore { get; set; }
        public decimal? CalculatedBalanceAfter { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string WarningMessage { get; set; } = string.Empty;

        public bool IsValid => string.IsNullOrWhiteSpace(ErrorMessage);
        public bool HasWarning => !string.IsNullOrWhiteSpace(WarningMessage);
        /// <summary>
        /// An error outranks a warning, so a row with both messages set reads "ERROR".
        /// Whitespace-only messages count as absent.
        /// </summary>
        public string Status => !IsValid ? "ERROR" : HasWarning ? "WARNING" : "READY";
    }

    public class ExcelImportPreview
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string WorksheetName { get; set; } = string.Empty;
        public int HeaderRowNumber { get; set; }
        public int OpeningBalanceRowNumber { get; set; }
        public decimal OpeningBalance { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public List<ExcelImportRow> Rows { get; set; } = new();
        public List<string> GeneralErrors { get; set; } = new();
        public List<string> GeneralWarnings { get; set; } = new();

        public int TotalRows => Rows.Count;
        public int ValidRows => Rows.Count(x => x.IsValid);
        public int ErrorRows => Rows.Count(x => !x.IsValid);
        public int WarningRows => Rows.Count(x => x.HasWarning);
        /// <summary>
        /// Only valid rows count, and a blank Excel balance is not compared, so a row whose balance
        /// columns are empty is not a mismatch.
        /// </summary>
        public int BalanceMismatchCount => Rows.Count(x =>
            x.IsValid
            && (x.ExcelBalanceBefore.HasValue && x.ExcelBalanceBefore != x.CalculatedBalanceBefore
                || x.ExcelBalanceAfter.HasValue && x.ExcelBalanceAfter != x.CalculatedBalanceAfter));
        /// <summary>
        /// Counts journal numbers that repeat, not the rows involved. Case and blank numbers are
        /// ignored, and invalid rows are included: "J1", "j1", "J1", "J2" gives 1.
        /// </summary>
        public int DuplicateJournalCount => Rows
            .Where(x => !string.IsNullOrWhiteSpace(x.JournalNumber))
            .GroupBy(x => x.JournalNumber, StringComparer.OrdinalIgnoreCase)
            .Count(x => x.Count() > 1);

        /// <summary>
        /// Warnings do not block import, but an empty preview does, because ValidRows must be above
        /// zero.
        /// </summary>
        public bool CanImport => GeneralErrors.Count == 0 && ErrorRows == 0 && ValidRows > 0;
        /// <summary>
        /// Takes the valid row with the highest SourceRowNumber that has a calculated balance. With
        /// rows 5 and 9 qualifying, row 9's CalculatedBalanceAfter is returned; the result is null
        /// when no row qualifies.
        /// </summary>
        public decimal? CalculatedClosingBalance => Rows
            .Where(x => x.IsValid && x.CalculatedBalanceAfter.HasValue)
            .OrderBy(x => x.SourceRowNumber)
            .LastOrDefault()?.CalculatedBalanceAfter;

        /// <summary>
        /// The range check keeps the DateTime constructor from throwing on an unset or bad month.
        /// The name is the month name plus a four-digit year in the current culture.
        /// </summary>
        public string PeriodName => Year <= 0 || Month is < 1 or > 12
            ? string.Empty
            : new DateTime(Year, Month, 1).ToString("MMMM yyyy");
    }

    /// <summary>
    /// What an import wrote: the count of transactions and the ledger's balances around them.
    /// </summary>
    public class ExcelImportResult
    {
        public int LedgerPeriodId { get; set; }
        public int ImportedTransactions { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        public int WarningCount { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string WorksheetName { get; set; } = string.Empty;
    }
}
