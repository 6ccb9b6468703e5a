/*
 * Records a cash receipt for a non-banking service into the cash wallet of the ledger period held
 * in AppSession, as a workspace view that raises BackRequested when it wants to leave. On load it
 * needs an open ledger, or it warns and asks to go back. Otherwise it shows the month, sets the
 * date to today and fills today's totals. Saving checks that the date falls in the session month
 * and that the day has an opening cash entry. It then checks the description and amount, hands the
 * receipt to CashWalletService and refreshes the summary. The ledger context always comes from
 * AppSession rather than from callers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

public partial class NonBankingTransactionEntryWindow : UserControl, IWorkspaceView
{
    /// <summary>
    /// One service instance per view, shared by the save, the daily-opening check and the summary
    /// refresh.
    /// </summary>
    private readonly CashWalletService _cashWalletService;

    public event EventHandler? BackRequested;

    public NonBankingTransactionEntryWindow()
    {
        InitializeComponent();
        _cashWalletService = new CashWalletService();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Without a ledger period nothing here can be saved or summarised, so the view raises
        // BackRequested at once; the return keeps the date and summary setup from running.
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            MessageBox.Show(
                "Please open a working ledger first.",
                "Ledger Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            BackRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Only the session's year and month are displayed; day 1 just makes a valid DateTime.
        PeriodTextBlock.Text = new DateTime(
            AppSession.CurrentYear,
            AppSession.CurrentMonth,
            1).ToString("MMMM yyyy");

        ServiceDatePicker.SelectedDate = DateTime.Today;
        await RefreshTodaySummaryAsync();
        ServiceDescriptionTextBox.Focus();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently, because Window_Loaded already warned and asked to go back when no
        // ledger was open.
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            return;
        }

        if (ServiceDatePicker.SelectedDate == null)
        {
            MessageBox.Show(
                "Please select the transaction date.",
                "Non-Banking Transaction",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // .Date drops any time part, so the value compared and passed to the service is a calendar
        // day.
        DateTime serviceDate = ServiceDatePicker.SelectedDate.Value.Date;
        DateTime firstDayOfSelectedMonth = new(
            AppSession.CurrentYear,
            AppSession.CurrentMonth,
            1);

        // Only year and month are compared, so any day of the session month passes, while the same
        // day number in the following month is rejected.
        if (serviceDate.Year != firstDayOfSelectedMonth.Year ||
            serviceDate.Month != firstDayOfSelectedMonth.Month)
        {
            MessageBox.Show(
                $"The Non-Banking transaction date must be within {firstDayOfSelectedMonth:MMMM yyyy}.",
                "Invalid Date",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Disabled while the opening check is awaited, so a second click cannot pass validation
        // and save the same receipt again.
        SaveButton.IsEnabled = false;
        // Runs before the description and amount are checked, so a missing daily opening is
        // handled even when the form is incomplete; false, including a cancelled opening dialog,
        // stops the save.
        bool hasOpening = await EnsureDailyOpeningAsync(serviceDate);
        SaveButton.IsEnabled = true;

        if (!hasOpening)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ServiceDescriptionTextBox.Text))
        {
            MessageBox.Show(
                "Please enter the service provided.",
                "Non-Banking Transaction",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ServiceDescriptionTextBox.Focus();
            return;
        }

        // Zero and negative amounts are rejected after parsing; the amount text is selected so the
        // user can retype it directly.
        if (!TryParseMoney(AmountTextBox.Text, out decimal amount) || amount <= 0m)
        {
            MessageBox.Show(
                "Please enter a valid Cash Received amount greater than zero.",
                "Non-Banking Transaction",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
            return;
        }

        try
        {
            SaveButton.IsEnabled = false;

            // Customer name and reference go through as typed, even when blank; only the date,
            // description and amount were checked.
            var savedReceipt = await _cashWalletService.AddServiceReceiptAsync(
                AppSession.CurrentLedgerPeriodId.Value,
                serviceDate,
                CustomerNameTextBox.Text,
                ServiceDescriptionTextBox.Text,
                amount,
                ReferenceTextBox.Text,
                string.Empty);

            // Built from the returned receipt, so the confirmation shows what the service stored
            // rather than the raw text fields.
            LastSavedServiceTextBlock.Text =
                $"{savedReceipt.ReceiptDate:dd-MM-yyyy} • {savedReceipt.CustomerName} • {savedReceipt.ServiceDescription}";
            LastSavedAmountTextBlock.Text = $"+ ₹{savedReceipt.Amount:N2}";

            // The date picker is kept, so several receipts for the same day can be entered in a
            // row.
            CustomerNameTextBox.Clear();
            ServiceDescriptionTextBox.Clear();
            AmountTextBox.Clear();
            ReferenceTextBox.Clear();

            // The summary covers today rather than the saved receipt's date, so a receipt dated
            // earlier in the month leaves these totals unchanged.
            await RefreshTodaySummaryAsync();

            StatusTextBlock.Text =
                $"Non-Banking transaction saved successfully. Cash Wallet increased by ₹{amount:N2}.";

            ServiceDescriptionTextBox.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Non-Banking Transaction Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Non-Banking transaction could not be saved.";
        }
        finally
        {
            // Runs after success and failure alike, undoing the disable made before the service
            // call.
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true at once when the service reports an opening for the day. Otherwise it warns and
    /// shows DailyCashOpeningWindow as a modal dialog owned by the window hosting this control.
    /// Only a DialogResult of true counts, so closing or cancelling that dialog yields false.
    /// </summary>
    private async Task<bool> EnsureDailyOpeningAsync(DateTime businessDate)
    {
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            return false;
        }

        int ledgerPeriodId = AppSession.CurrentLedgerPeriodId.Value;
        bool hasOpening = await _cashWalletService.HasDailyOpeningAsync(
            ledgerPeriodId,
            businessDate);

        if (hasOpening)
        {
            return true;
        }

        MessageBox.Show(
            $"Manual Opening Cash-in-Hand is required for {businessDate:dd-MM-yyyy} before entering Non-Banking transactions for that day.",
            "Daily Opening Cash Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        var dailyOpeningWindow = new DailyCashOpeningWindow(
            ledgerPeriodId,
            businessDate)
        {
            Owner = Window.GetWindow(this)
        };

        return dailyOpeningWindow.ShowDialog() == true;
    }

    /// <summary>
    /// Loads every receipt of the current period and keeps those dated today. Example: receipts of
    /// 100.00 and 250.50 today give ₹350.50 and "2 transactions today"; none gives ₹0.00 and "0
    /// transactions today".
    /// </summary>
    private async Task RefreshTodaySummaryAsync()
    {
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            return;
        }

        DateTime today = DateTime.Today;

        // Errors stop here, so a failed refresh neither ends the application on load nor reports
        // a receipt that was saved as unsaved.
        try
        {
            var todayReceipts = (await _cashWalletService.GetServiceReceiptsAsync(
                    AppSession.CurrentLedgerPeriodId.Value))
                .Where(x => x.ReceiptDate.Date == today)
                .ToList();

            TodayServiceCashTextBlock.Text = $"₹{todayReceipts.Sum(x => x.Amount):N2}";
            TodayEntryCountTextBlock.Text = todayReceipts.Count == 1
                ? "1 transaction today"
                : $"{todayReceipts.Count:N0} transactions today";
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

    /// <summary>
    /// Strips the rupee sign, then tries the current culture before the invariant one.
    /// Example: "₹1,250.50" becomes "1,250.50" and parses as 1250.50. Blank text fails the parse.
    /// </summary>
    internal static bool TryParseMoney(string? text, out decimal value)
    {
        string normalized = (text ?? string.Empty)
            .Trim()
            .Replace("₹", string.Empty);

        return decimal.TryParse(
                   normalized,
                   NumberStyles.Number,
                   CultureInfo.CurrentCulture,
                   out value)
               || decimal.TryParse(
                   normalized,
                   NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out value);
    }

    /// <summary>
    /// Same BackRequested signal as the no-ledger case on load; the hosting workspace decides what
    /// to show next.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
