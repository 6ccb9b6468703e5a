/*
 * Records cash counts against a ledger period's system balance and reads them back.
 * SaveReconciliationAsync checks its inputs, loads the period, asks SummaryService for a daily or
 * monthly closing balance, and stores the count with its difference. The query methods filter by
 * period and return untracked rows, newest first. Each method opens and disposes its own
 * AppDbContext, so the only state kept between calls is the SummaryService instance.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;

using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services
{
    public class ReconciliationService
    {
        /// <summary>
        /// Supplies the closing balance that each saved count is compared with.
        /// </summary>
        private readonly SummaryService _summaryService;

        public ReconciliationService()
        {
            _summaryService = new SummaryService();
        }

        /// <summary>
        /// Throws before any database work for a non-positive period id or negative cash, and
        /// throws if the period row is missing. The stored date and balance depend on the scope.
        /// </summary>
        public async Task<Reconciliation> SaveReconciliationAsync(
            int ledgerPeriodId,
            DateTime reconciliationDate,
            ReconciliationScope scope,
            decimal physicalCash,
            string notes)
        {
            if (ledgerPeriodId <= 0)
            {
                throw new ArgumentException(
                    "A valid ledger period is required.",
                    nameof(ledgerPeriodId));
            }

            if (physicalCash < 0)
            {
                throw new ArgumentException(
                    "Physical cash cannot be negative.",
                    nameof(physicalCash));
            }

            using var db = new AppDbContext();

            var ledgerPeriod = await db.LedgerPeriods
                .SingleOrDefaultAsync(x => x.Id == ledgerPeriodId);

            if (ledgerPeriod == null)
            {
                throw new InvalidOperationException(
                    "Ledger period was not found.");
            }

            DateTime effectiveDate;
            decimal systemBalance;

            // A daily count is stored at midnight of the given day and must fall in the period's
            // month. For example, a period for month 3 rejects a date in month 4.
            if (scope == ReconciliationScope.Daily)
            {
                effectiveDate = reconciliationDate.Date;

                if (effectiveDate.Year != ledgerPeriod.Year ||
                    effectiveDate.Month != ledgerPeriod.Month)
                {
                    throw new InvalidOperationException(
                        "The reconciliation date must be " +
                        $"within {new DateTime(ledgerPeriod.Year, ledgerPeriod.Month, 1):MMMM yyyy}.");
                }

                var dailySummary = await _summaryService
                    .GetDailySummaryAsync(ledgerPeriodId, effectiveDate);

                systemBalance = dailySummary.ClosingBalance;
            }
            else
            {
                // Any scope other than Daily is stored on the period's last day. For February in a
                // leap year, DaysInMonth gives 29.
                effectiveDate = new DateTime(
                    ledgerPeriod.Year,
                    ledgerPeriod.Month,
                    DateTime.DaysInMonth(
                        ledgerPeriod.Year,
                        ledgerPeriod.Month));

                var monthlySummary = await _summaryService
                    .GetMonthlySummaryAsync(ledgerPeriodId);

                systemBalance = monthlySummary.ClosingBalance;
            }

            // A positive difference means more cash on hand than the system shows. For example,
            // 100 counted against 95 gives 5 and IsReconciled false. The check needs an exact
            // match, so even 0.01 fails.
            var difference = physicalCash - systemBalance;
            var isReconciled = difference == 0;

            var reconciliation = new Reconciliation
            {
                LedgerPeriodId = ledgerPeriodId,
                ReconciliationDate = effectiveDate,
                Scope = scope,
                SystemBalance = systemBalance,
                PhysicalCash = physicalCash,
                Difference = difference,
                IsReconciled = isReconciled,
                Notes = NormalizeNotes(notes),
                PerformedBy = GetCurrentOperator(),
                CreatedAt = DateTime.Now,
                UpdatedAt = null
            };

            // The returned object is the instance that was just added and saved.
            db.Reconciliations.Add(reconciliation);
            await db.SaveChangesAsync();

            return reconciliation;
        }

        /// <summary>
        /// Sorts by stored date, then creation time, then Id. The two tie-breakers keep repeat
        /// counts for the same day in a fixed order.
        /// </summary>
        public async Task<List<Reconciliation>> GetHistoryAsync(int ledgerPeriodId)
        {
            using var db = new AppDbContext();

            return await db.Reconciliations
                .AsNoTracking()
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .OrderByDescending(x => x.ReconciliationDate)
                .ThenByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Ignores scope and date, so this is simply the last count entered. Returns null when the
        /// period has none.
        /// </summary>
        public async Task<Reconciliation?> GetLatestAsync(int ledgerPeriodId)
        {
            using var db = new AppDbContext();

            return await db.Reconciliations
                .AsNoTracking()
                .Where(x => x.LedgerPeriodId == ledgerPeriodId)
                .OrderByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();
        }

        public async Task<Reconciliation?> GetLatestDailyAsync(
            int ledgerPeriodId,
            DateTime date)
        {
            // Drops the time so the value can equal the midnight date that SaveReconciliationAsync
            // stores for daily counts.
            var selectedDate = date.Date;

            using var db = new AppDbContext();

            return await db.Reconciliations
                .AsNoTracking()
                .Where(x =>
                    x.LedgerPeriodId == ledgerPeriodId &&
                    x.Scope == ReconciliationScope.Daily &&
                    x.ReconciliationDate == selectedDate)
                .OrderByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Matches any monthly count for the period, whatever its stored date. Returns null if none
        /// exists.
        /// </summary>
        public async Task<Reconciliation?> GetLatestMonthlyAsync(int ledgerPeriodId)
        {
            using var db = new AppDbContext();

            return await db.Reconciliations
                .AsNoTracking()
                .Where(x =>
                    x.LedgerPeriodId == ledgerPeriodId &&
                    x.Scope == ReconciliationScope.Monthly)
                .OrderByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Null or whitespace becomes an empty string. Otherwise the text is trimmed and cut to
        /// 1000 characters, so a 1200-character note keeps its first 1000.
        /// </summary>
        private static string NormalizeNotes(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes))
            {
                return string.Empty;
            }

            var normalized = notes.Trim();

            if (normalized.Length > 1000)
            {
                normalized = normalized[..1000];
            }

            return normalized;
        }

        /// <summary>
        /// Uses the operating-system user name of the running process, trimmed. If that name is
        /// blank, it falls back to "Unknown".
        /// </summary>
        private static string GetCurrentOperator()
        {
            var operatorName = Environment.UserName;

            if (!string.IsNullOrWhiteSpace(operatorName))
            {
                return operatorName.Trim();
            }

            return "Unknown";
        }
    }
}
