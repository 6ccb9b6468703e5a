/*
 * Record of one count of physical cash against the system balance for a ledger period, taken daily
 * or monthly according to Scope.
 */
using System;

namespace KioskOperatorsTransactionManagement.Models
{
    public class Reconciliation
    {
        public long Id { get; set; }
        public int LedgerPeriodId { get; set; }
        public LedgerPeriod LedgerPeriod { get; set; } = null!;
        public DateTime ReconciliationDate { get; set; }
        public ReconciliationScope Scope { get; set; }
        public decimal SystemBalance { get; set; }
        public decimal PhysicalCash { get; set; }
        /// <summary>
        /// Difference and IsReconciled are stored values set by the writer; they are not computed
        /// from the two balances here.
        /// </summary>
        public decimal Difference { get; set; }
        public bool IsReconciled { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string PerformedBy { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }
    }

    public enum ReconciliationScope
    {
        Daily,
        Monthly
    }
}
