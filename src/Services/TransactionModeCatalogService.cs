/*
 * Keeps the stored transaction modes in line with a fixed in-code list. EnsureMasterModesAsync
 * loads every stored mode once and matches each list entry by code, ignoring case and the stored
 * code's surrounding spaces. It then adds a new active row, or overwrites the matched row's fields
 * and reactivates it. All changes are saved together at the end, and stored modes whose codes are
 * not in the list are left unchanged.
 */
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace KioskOperatorsTransactionManagement.Services;

public sealed class TransactionModeCatalogService
{
    /// <summary>
    /// Code and name are identical in each entry; CashEffect is copied as-is into the stored mode,
    /// where SummaryService reads its sign for adjustments. "LU +" and "LU -" contain a space that
    /// must match exactly.
    /// </summary>
    private static readonly ModeDefinition[] MasterModes =
    {
        new("CD", "CD", TransactionCategory.Deposit, -1),
        new("ATMCD", "ATMCD", TransactionCategory.Deposit, -1),
        new("AEPSCD", "AEPSCD", TransactionCategory.Deposit, -1),
        new("IMPSCD", "IMPSCD", TransactionCategory.Deposit, -1),
        new("CT", "CT", TransactionCategory.Deposit, -1),
        new("ID+BEC", "ID+BEC", TransactionCategory.Deposit, -1),

        new("ATMCW", "ATMCW", TransactionCategory.Withdrawal, 1),
        new("BCW", "BCW", TransactionCategory.Withdrawal, 1),
        new("AEPSCW", "AEPSCW", TransactionCategory.Withdrawal, 1),

        new("FT", "FT", TransactionCategory.FundTransfer, 0),
        new("ATMFT", "ATMFT", TransactionCategory.FundTransfer, 0),
        new("AEPSFT", "AEPSFT", TransactionCategory.FundTransfer, 0),
        new("IMPSFT", "IMPSFT", TransactionCategory.FundTransfer, 0),

        new("LU +", "LU +", TransactionCategory.Adjustment, 1),
        new("LU -", "LU -", TransactionCategory.Adjustment, -1)
    };

    public async Task EnsureMasterModesAsync()
    {
        using var db = new AppDbContext();

        // Loaded with tracking, so the edits made to matched rows below are picked up by
        // SaveChangesAsync.
        var existingModes = await db.TransactionModes
            .ToListAsync();

        foreach (var definition in MasterModes)
        {
            // Only the stored code is trimmed, so a stored " cd " matches "CD" and is rewritten to
            // "CD" below.
            var existing = existingModes.FirstOrDefault(x =>
                string.Equals(
                    x.Code.Trim(),
                    definition.Code,
                    StringComparison.OrdinalIgnoreCase
                )
            );

            if (existing == null)
            {
                db.TransactionModes.Add(
                    new TransactionMode
                    {
                        Code = definition.Code,
                        Name = definition.Name,
                        Category = definition.Category,
                        CashEffect = definition.CashEffect,
                        IsActive = true
                    }
                );

                continue;
            }

            // Overwriting resets casing and spacing to the definition, and reactivates modes that
            // were marked inactive.
            existing.Code = definition.Code;
            existing.Name = definition.Name;
            existing.Category = definition.Category;
            existing.CashEffect = definition.CashEffect;
            existing.IsActive = true;
        }

        // One save for all adds and updates; once it succeeds, a later run matches every listed
        // code and adds no new rows for them.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// A private record used only to describe the fixed list, copied field by field into
    /// TransactionMode.
    /// </summary>
    private sealed record ModeDefinition(
        string Code,
        string Name,
        TransactionCategory Category,
        int CashEffect
    );
}
