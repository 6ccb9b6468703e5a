/*
 * Workspace view for entering a cash expenditure against the ledger period held in AppSession.
 * Loading requires an open ledger, labels the session month, defaults the date to today and shows
 * today's totals. Saving checks, in order, that the date falls in the session month and that the
 * day has a daily opening, offering the opening dialog if it does not. It then checks that details
 * are given and the amount is positive, hands the entry to CashWalletService and refreshes the
 * totals. BackRequested is raised both when no ledger is open and from the Close button.
 */
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

/// <summary>
/// Records cash paid out of the Cash Wallet; the service refuses an amount above the day's
/// available cash.
/// </summary>
public partial class CashExpenditureEntryWindow : UserControl, IWorkspaceView
{
    /// <summary>
    /// One service instance serves the whole life of the view, for the opening check, the save and
    /// the summary refresh.
    /// </summary>
    private readonly CashWalletService _cashWalletService;

    public event EventHandler? BackRequested;

    public CashExpenditureEntryWindow()
    {
        InitializeComponent();
        _cashWalletService = new CashWalletService();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            MessageBox.Show(
                "Please open a working ledger first.",
                "Ledger Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Without a ledger the view asks its host to go back, and the return skips the summary
            // refresh, which reads the ledger id through a null-forgiving access.
            BackRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        PeriodTextBlock.Text = new DateTime(
            AppSession.CurrentYear,
            AppSession.CurrentMonth,
            1).ToString("MMMM yyyy");

        ExpenditureDatePicker.SelectedDate = DateTime.Today;
        await RefreshTodaySummaryAsync();
        ExpenditureDescriptionTextBox.Focus();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // No message here, because the load handler has already warned and sent the view back.
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            return;
        }

        if (ExpenditureDatePicker.SelectedDate == null)
        {
            MessageBox.Show(
                "Please select the expenditure date.",
                "Cash Expenditure",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Only the date part is kept, so the month test and the opening lookup both use midnight
        // of the picked day.
        DateTime expenditureDate = ExpenditureDatePicker.SelectedDate.Value.Date;
        DateTime firstDayOfSelectedMonth = new(
            AppSession.CurrentYear,
            AppSession.CurrentMonth,
            1);

        // Both year and month are compared, so the same month of another year is refused as well
        // as a neighbouring month.
        if (expenditureDate.Year != firstDayOfSelectedMonth.Year ||
            expenditureDate.Month != firstDayOfSelectedMonth.Month)
        {
            MessageBox.Show(
                $"The cash expenditure date must be within {firstDayOfSelectedMonth:MMMM yyyy}.",
                "Invalid Date",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Disabled while the opening check is awaited, so a second click cannot save twice.
        SaveButton.IsEnabled = false;
        // The opening check runs before the text checks, so the operator can set up the day's
        // opening before typing anything. A cancelled opening dialog ends the save.
        bool hasOpening = await EnsureDailyOpeningAsync(expenditureDate);
        SaveButton.IsEnabled = true;

        if (!hasOpening)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ExpenditureDescriptionTextBox.Text))
        {
            MessageBox.Show(
                "Please enter the expenditure details.",
                "Cash Expenditure",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ExpenditureDescriptionTextBox.Focus();
            return;
        }

        // Parsing is shared with the non-banking view, and zero or negative amounts are refused
        // along with unparsable text.
        if (!NonBankingTransactionEntryWindow.TryParseMoney(AmountTextBox.Text, out decimal amount) || amount <= 0m)
        {
            MessageBox.Show(
                "Please enter a valid Cash Paid amount greater than zero.",
                "Cash Expenditure",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
            return;
        }

        try
        {
            SaveButton.IsEnabled = false;

            // The arguments are ledger id, date, paid-to, details, amount, reference and an empty
            // final string. The service throws when the amount exceeds the day's available cash;
            // that lands in the catch below and leaves the fields as typed.
            var savedExpenditure = await _cashWalletService.AddCashExpenditureAsync(
                AppSession.CurrentLedgerPeriodId.Value,
                expenditureDate,
                PaidToTextBox.Text,
                ExpenditureDescriptionTextBox.Text,
                amount,
                ReferenceTextBox.Text,
                string.Empty);

            // Echoes what the service stored rather than the text boxes, so a blank paid-to shows
            // the name the service filled in.
            LastSavedExpenditureTextBlock.Text =
                $"{savedExpenditure.ReceiptDate:dd-MM-yyyy} • {savedExpenditure.CustomerName} • {savedExpenditure.ServiceDescription}";
            LastSavedAmountTextBlock.Text = $"- ₹{savedExpenditure.Amount:N2}";

            // The date is kept, so several expenditures for the same day can be entered in a row.
            PaidToTextBox.Clear();
            ExpenditureDescriptionTextBox.Clear();
            AmountTextBox.Clear();
            ReferenceTextBox.Clear();

            await RefreshTodaySummaryAsync();

            StatusTextBlock.Text =
                $"Cash expenditure saved successfully. Cash Wallet decreased by ₹{amount:N2}.";

            ExpenditureDescriptionTextBox.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Cash Expenditure Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Cash expenditure could not be saved.";
        }
        finally
        {
            // Runs after both success and failure, undoing the disable above.
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// True when the date has its opening, or when the operator saves one in the dialog.
    /// </summary>
    private async Task<bool> EnsureDailyOpeningAsync(DateTime businessDate)
    {
        // Callers reach this only after checking that a ledger is open, hence the null-forgiving
        // access.
        int ledgerPeriodId = AppSession.CurrentLedgerPeriodId!.Value;

        if (await _cashWalletService.HasDailyOpeningAsync(ledgerPeriodId, businessDate))
        {
            return true;
        }

        MessageBox.Show(
            $"Manual Opening Cash-in-Hand is required for {businessDate:dd-MM-yyyy} before entering cash expenditure for that day.",
            "Daily Opening Cash Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // ShowDialog returns a nullable bool. Only an explicit true, meaning the opening was
        // saved, lets the save go on; closing or cancelling the dialog gives false.
        return new DailyCashOpeningWindow(ledgerPeriodId, businessDate)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog() == true;
    }

    private async Task RefreshTodaySummaryAsync()
    {
        DateTime today = DateTime.Today;

        // As in the non-banking view, a failed refresh is shown here and never reported as a
        // failed save.
        try
        {
            // Filters on the real current date, not the picked one, so entries saved for an
            // earlier day do not appear in these totals.
            var todayExpenditures = (await _cashWalletService.GetCashExpendituresAsync(
                    AppSession.CurrentLedgerPeriodId!.Value))
                .Where(x => x.ReceiptDate.Date == today)
                .ToList();

            TodayExpenditureTextBlock.Text = $"₹{todayExpenditures.Sum(x => x.Amount):N2}";
            // Singular wording is used only for exactly one entry, so zero reads as "0
            // expenditures today".
            TodayEntryCountTextBlock.Text = todayExpenditures.Count == 1
                ? "1 expenditure today"
                : $"{todayExpenditures.Count:N0} expenditures today";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Today's Summary Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
