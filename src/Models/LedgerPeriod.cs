namespace KioskOperatorsTransactionManagement.Models
{
    /// <summary>
    /// One working month of the KO cash holding ledger; Year and Month are unique together.
    /// </summary>
    public class LedgerPeriod
    {
        public int Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsClosed { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
