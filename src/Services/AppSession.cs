/*
 * Keeps static, process-wide state for the open ledger period, which every caller in the process
 * shares.
 */
namespace KioskOperatorsTransactionManagement.Services;

public static class AppSession
{
    public static int? CurrentLedgerPeriodId { get; set; }
    public static int CurrentYear { get; set; }
    public static int CurrentMonth { get; set; }
    public static decimal OpeningBalance { get; set; }

    public static bool HasOpenLedger => CurrentLedgerPeriodId.HasValue;

    public static void Clear()
    {
        // Nulling the id is what makes HasOpenLedger report false.
        CurrentLedgerPeriodId = null;
        CurrentYear = 0;
        CurrentMonth = 0;
        OpeningBalance = 0m;
    }
}
