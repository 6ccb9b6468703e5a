/*
 * Reads audit entries for one transaction or one ledger period, newest first. Each call opens its
 * own short-lived context and returns an untracked list.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

public class AuditLogService
{
    public async Task<List<AuditLog>> GetTransactionHistoryAsync(long transactionId)
    {
        using var db = new AppDbContext();

        // Rows with equal CreatedAt fall back to descending Id, so their order stays stable
        // between calls.
        return await db.AuditLogs
            .AsNoTracking()
            .Where(x => x.TransactionId == transactionId)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .ToListAsync();
    }

    public async Task<List<AuditLog>> GetLedgerHistoryAsync(int ledgerPeriodId)
    {
        using var db = new AppDbContext();

        // Same ordering as the transaction history, but filtered by ledger period.
        return await db.AuditLogs
            .AsNoTracking()
            .Where(x => x.LedgerPeriodId == ledgerPeriodId)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .ToListAsync();
    }
}
