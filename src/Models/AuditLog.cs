namespace KioskOperatorsTransactionManagement.Models
{
    /// <summary>
    /// One change to a ledger: the old and new values are JSON snapshots of the entry, and
    /// TransactionId is null for a ledger-wide action.
    /// </summary>
    public class AuditLog
    {
        public long Id { get; set; }
        public int LedgerPeriodId { get; set; }
        public long? TransactionId { get; set; }
        public AuditAction Action { get; set; }
        public string OldValues { get; set; } = string.Empty;
        public string NewValues { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string PerformedBy { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public enum AuditAction
    {
        Create,
        Edit,
        Void,
        Recalculate,
        Import
    }
}
