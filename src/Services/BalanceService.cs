/*
 * Computes a balance after a transaction by multiplying a non-negative amount by the mode's cash
 * effect and adding the result.
 */
using KioskOperatorsTransactionManagement.Models;

namespace KioskOperatorsTransactionManagement.Services;

public class BalanceService
{
    public decimal CalculateBalanceAfter(
        decimal balanceBefore,
        decimal amount,
        TransactionMode transactionMode)
    {
        if (transactionMode is null)
        {
            throw new ArgumentNullException(nameof(transactionMode));
        }

        if (amount < 0)
        {
            throw new ArgumentException(
                "Transaction amount cannot be negative.",
                nameof(amount));
        }

        // For example, balance 100, amount 30 and CashEffect -1 give 70, and CashEffect 1 gives
        // 130.
        return balanceBefore + (amount * transactionMode.CashEffect);
    }
}
