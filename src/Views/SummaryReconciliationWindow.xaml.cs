/*
 * Shows a transaction summary for the session's open ledger period, compares a typed physical cash
 * amount with that summary's closing balance, and saves cash reconciliations. On load it checks
 * for an open ledger period, then fills the scope list and default date while _isLoading mutes the
 * change handlers, and finally loads the summary and the history. Scope and date changes reload
 * the summary, and typing cash refreshes a live difference preview. The preview and the save both
 * read the closing balance from _currentSummary. Saving validates and confirms the entry, stores
 * it through the reconciliation service and reloads the history. A reconciled monthly result can
 * lead on to month closing in the host MainWindow.
 */
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace KioskOperatorsTransactionManagement.Views
{
    public partial class SummaryReconciliationWindow : UserControl, IWorkspaceView
    {
        /// <summary>
        /// Raised through RequestBack in two cases: when no ledger period is open at load, and when
        /// the close button is clicked. The subscriber decides where going back leads.
        /// </summary>
        public event EventHandler? BackRequested;

        private void RequestBack()
        {
            BackRequested?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Each view instance creates its own two services in the constructor and keeps them for
        /// its lifetime.
        /// </summary>
        private readonly SummaryService _summaryService;
        private readonly ReconciliationService _reconciliationService;

        /// <summary>
        /// Set by LoadSummaryAsync and reset to null when that load fails. While it is null, the
        /// preview shows NOT CHECKED and saving returns without doing anything.
        /// </summary>
        private TransactionSummary? _currentSummary;
        /// <summary>
        /// True only while Window_Loaded sets up the controls. This stops the scope and date change
        /// handlers from loading summaries before the explicit loads at the end of Window_Loaded.
        /// </summary>
        private bool _isLoading;

        public SummaryReconciliationWindow()
        {
            InitializeComponent();

            _summaryService = new SummaryService();
            _reconciliationService = new ReconciliationService();
        }

        private async void Window_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // Both checks are needed because LoadSummaryAsync and the save need the period id.
            // Without it the view warns the user, requests back navigation and loads nothing.
            if (!AppSession.HasOpenLedger ||
                !AppSession.CurrentLedgerPeriodId.HasValue)
            {
                MessageBox.Show(
                    "Please open or select a ledger period first.",
                    "Ledger Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                RequestBack();
                return;
            }

            try
            {
                _isLoading = true;

                var period = new DateTime(
                    AppSession.CurrentYear,
                    AppSession.CurrentMonth,
                    1);

                LedgerPeriodTextBlock.Text = period.ToString("MMMM yyyy");

                ScopeComboBox.ItemsSource = new[]
                {
                    "Monthly",
                    "Daily"
                };

                // Index 0 is Monthly and IsDailyScope treats index 1 as Daily, so the order of
                // this array and that check must stay in step.
                ScopeComboBox.SelectedIndex = 0;

                // This only picks the date. Whether the picker accepts input is set later by
                // DisplaySummary, once the first summary has loaded.
                SetDefaultDate();

                PhysicalCashTextBox.Text = string.Empty;
                ReconciliationNotesTextBox.Text = string.Empty;
            }
            finally
            {
                _isLoading = false;
            }

            // These loads run after the finally block has cleared _isLoading. The summary loads
            // first, then the history, one after the other.
            await LoadSummaryAsync();
            await LoadHistoryAsync();
        }

        /// <summary>
        /// Picks today when today falls in the session's year and month, otherwise the last day of
        /// that month. DaysInMonth handles month length, so a leap-year February gives day 29 and a
        /// 30-day month gives day 30.
        /// </summary>
        private void SetDefaultDate()
        {
            DateTime today = DateTime.Today;

            if (today.Year == AppSession.CurrentYear &&
                today.Month == AppSession.CurrentMonth)
            {
                SummaryDatePicker.SelectedDate = today;
            }
            else
            {
                SummaryDatePicker.SelectedDate =
                    new DateTime(
                        AppSession.CurrentYear,
                        AppSession.CurrentMonth,
                        DateTime.DaysInMonth(
                            AppSession.CurrentYear,
                            AppSession.CurrentMonth));
            }
        }

        /// <summary>
        /// Depends on the order of the scope array set in Window_Loaded, where index 1 is Daily.
        /// </summary>
        private bool IsDailyScope()
        {
            return ScopeComboBox.SelectedIndex == 1;
        }

        private ReconciliationScope GetReconciliationScope()
        {
            return IsDailyScope()
                ? ReconciliationScope.Daily
                : ReconciliationScope.Monthly;
        }

        /// <summary>
        /// The picker takes clicks and focus only in Daily scope. Opacity is held at 1 so the
        /// picker never looks greyed out, even in Monthly scope where its date is ignored.
        /// </summary>
        private async void ScopeComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            SummaryDatePicker.IsHitTestVisible = IsDailyScope();
            SummaryDatePicker.Focusable = IsDailyScope();
            SummaryDatePicker.Opacity = 1;

            await LoadSummaryAsync();
        }

        private async void SummaryDatePicker_SelectedDateChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // In Monthly scope the summary does not depend on the date, so date changes there
            // cause no reload.
            if (_isLoading || !IsDailyScope())
            {
                return;
            }

            await LoadSummaryAsync();
        }

        /// <summary>
        /// Reloads the summary and history, then recomputes the preview. Both loaders catch and
        /// report their own errors, so this catch only sees failures outside them.
        /// </summary>
        private async void RefreshSummaryButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                StatusTextBlock.Text =
                    "Refreshing summary, reconciliation and history...";

                await LoadSummaryAsync();
                await LoadHistoryAsync();

                UpdateReconciliationPreview();

                // A failed summary load leaves no summary and its own failure status, which is
                // kept.
                if (_currentSummary != null)
                {
                    StatusTextBlock.Text =
                        "Summary, reconciliation and history refreshed successfully.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Refresh Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusTextBlock.Text =
                    "The page could not be fully refreshed.";
            }
        }

        /// <summary>
        /// Loads a daily summary for the picked date or a monthly summary for the period, displays
        /// it and resets the cash entry. With no period id, or in Daily scope with no date picked,
        /// it returns early and leaves the previous summary and displayed values as they were.
        /// </summary>
        private async Task LoadSummaryAsync()
        {
            try
            {
                if (!AppSession.CurrentLedgerPeriodId.HasValue)
                {
                    return;
                }

                int ledgerPeriodId =
                    AppSession.CurrentLedgerPeriodId.Value;

                StatusTextBlock.Text =
                    "Calculating summary...";

                if (IsDailyScope())
                {
                    if (!SummaryDatePicker.SelectedDate.HasValue)
                    {
                        return;
                    }

                    // Removes any time of day so that only the calendar date reaches the summary
                    // service.
                    DateTime date =
                        SummaryDatePicker.SelectedDate.Value.Date;

                    _currentSummary =
                        await _summaryService.GetDailySummaryAsync(
                            ledgerPeriodId,
                            date);
                }
                else
                {
                    _currentSummary =
                        await _summaryService.GetMonthlySummaryAsync(
                            ledgerPeriodId);
                }

                DisplaySummary(_currentSummary);

                // A new summary can have a different closing balance, so the earlier cash entry
                // and its difference no longer apply and are reset to the unchecked state.
                PhysicalCashTextBox.Clear();
                DifferenceTextBlock.Text = "₹0.00";
                ReconciliationStatusTextBlock.Text = "NOT CHECKED";

                StatusTextBlock.Text =
                    $"Summary calculated successfully for {_currentSummary.PeriodName}.";
            }
            catch (Exception ex)
            {
                // Clearing the summary stops the preview and the save from comparing against a
                // summary that no longer matches the selection. The labels keep their previous
                // figures.
                _currentSummary = null;

                MessageBox.Show(
                    ex.Message,
                    "Summary Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusTextBlock.Text =
                    "Summary could not be calculated.";
            }
        }

        /// <summary>
        /// Writes every summary figure with the rupee sign and two decimals in the current culture.
        /// Net cash movement uses the signed format, and the system balance repeats the closing
        /// balance beside the cash entry. The picker's input state is set again here so it matches
        /// the scope after every load, including the first one.
        /// </summary>
        private void DisplaySummary(
            TransactionSummary summary)
        {
            OpeningBalanceTextBlock.Text =
                $"₹{summary.OpeningBalance:N2}";

            DepositAmountTextBlock.Text =
                $"₹{summary.DepositAmount:N2}";

            DepositCountTextBlock.Text =
                $"{summary.DepositCount} transaction(s)";

            WithdrawalAmountTextBlock.Text =
                $"₹{summary.WithdrawalAmount:N2}";

            WithdrawalCountTextBlock.Text =
                $"{summary.WithdrawalCount} transaction(s)";

            FundTransferAmountTextBlock.Text =
                $"₹{summary.FundTransferAmount:N2}";

            FundTransferCountTextBlock.Text =
                $"{summary.FundTransferCount} transaction(s)";

            AdjustmentAmountTextBlock.Text =
                $"₹{summary.AdjustmentAmount:N2}";

            AdjustmentCountTextBlock.Text =
                $"{summary.AdjustmentCount} transaction(s)";

            TotalTransactionsTextBlock.Text =
                summary.TotalTransactions.ToString();

            TotalValueTextBlock.Text =
                $"₹{summary.TotalTransactionValue:N2}";

            NetCashMovementTextBlock.Text =
                FormatSignedMoney(summary.NetCashMovement);

            ClosingBalanceTextBlock.Text =
                $"₹{summary.ClosingBalance:N2}";

            SummaryPeriodTextBlock.Text =
                summary.PeriodName;

            SystemBalanceTextBlock.Text =
                $"₹{summary.ClosingBalance:N2}";

            SummaryDatePicker.IsHitTestVisible =
                IsDailyScope();

            SummaryDatePicker.Focusable =
                IsDailyScope();

            SummaryDatePicker.Opacity = 1;
        }

        private void PhysicalCashTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            UpdateReconciliationPreview();
        }

        /// <summary>
        /// Has three outcomes. No summary or unparsable text gives NOT CHECKED, and a negative
        /// amount gives INVALID. Otherwise the difference is entered cash minus the closing
        /// balance: for a closing balance of 1000.00 and an entry of 950, the difference is -50,
        /// shown as "-₹50.00" with NOT RECONCILED.
        /// </summary>
        private void UpdateReconciliationPreview()
        {
            if (_currentSummary == null)
            {
                DifferenceTextBlock.Text = "₹0.00";
                ReconciliationStatusTextBlock.Text = "NOT CHECKED";
                return;
            }

            if (!TryParseMoney(
                    PhysicalCashTextBox.Text,
                    out decimal physicalCash))
            {
                DifferenceTextBlock.Text = "₹0.00";
                ReconciliationStatusTextBlock.Text = "NOT CHECKED";
                return;
            }

            if (physicalCash < 0)
            {
                DifferenceTextBlock.Text = "₹0.00";
                ReconciliationStatusTextBlock.Text = "INVALID";
                return;
            }

            decimal difference =
                physicalCash -
                _currentSummary.ClosingBalance;

            DifferenceTextBlock.Text =
                FormatSignedMoney(difference);

            // The comparison is exact decimal equality with no tolerance, so 999.99 against
            // 1000.00 counts as NOT RECONCILED.
            ReconciliationStatusTextBlock.Text =
                difference == 0
                    ? "RECONCILED"
                    : "NOT RECONCILED";
        }

        /// <summary>
        /// Returns silently when there is no summary or period. Otherwise it validates the cash,
        /// works out the date, asks for confirmation and then saves. The messages after saving use
        /// the values returned by the service rather than the ones computed here.
        /// </summary>
        private async void SaveReconciliationButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_currentSummary == null ||
                !AppSession.CurrentLedgerPeriodId.HasValue)
            {
                return;
            }

            if (!TryParseMoney(
                    PhysicalCashTextBox.Text,
                    out decimal physicalCash))
            {
                MessageBox.Show(
                    "Please enter a valid KO Cash Holding Balance.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                PhysicalCashTextBox.Focus();
                return;
            }

            // TryParseMoney accepts a leading minus sign, so negative amounts reach this point and
            // are rejected here.
            if (physicalCash < 0)
            {
                MessageBox.Show(
                    "KO Cash Holding Balance cannot be negative.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                PhysicalCashTextBox.Focus();
                return;
            }

            ReconciliationScope scope =
                GetReconciliationScope();

            DateTime reconciliationDate;

            if (scope == ReconciliationScope.Daily)
            {
                if (!SummaryDatePicker.SelectedDate.HasValue)
                {
                    MessageBox.Show(
                        "Please select the reconciliation date.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                reconciliationDate =
                    SummaryDatePicker.SelectedDate.Value.Date;
            }
            else
            {
                // A monthly reconciliation is dated on the period's last day. This is the same
                // date SetDefaultDate falls back to outside the current month.
                reconciliationDate =
                    new DateTime(
                        AppSession.CurrentYear,
                        AppSession.CurrentMonth,
                        DateTime.DaysInMonth(
                            AppSession.CurrentYear,
                            AppSession.CurrentMonth));
            }

            // The difference and status here feed only the confirmation prompt. The stored figures
            // come back in the saved Reconciliation.
            decimal difference =
                physicalCash -
                _currentSummary.ClosingBalance;

            string status =
                difference == 0
                    ? "RECONCILED"
                    : "NOT RECONCILED";

            MessageBoxResult result =
                MessageBox.Show(
                    $"Save this cash reconciliation?\n\n" +
                    $"Scope: {scope}\n" +
                    $"Date: {reconciliationDate:dd-MM-yyyy}\n" +
                    $"System Balance: ₹{_currentSummary.ClosingBalance:N2}\n" +
                    $"Physical Cash: ₹{physicalCash:N2}\n" +
                    $"Difference: {FormatSignedMoney(difference)}\n" +
                    $"Status: {status}\n\n" +
                    $"Continue?",
                    "Confirm Reconciliation",
                    MessageBoxButton.YesNo,
                    difference == 0
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the prompt, cancels the save before
            // anything is stored.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The button is disabled so it cannot be clicked again while the save is awaited.
                // The finally block re-enables it after success, failure or the success dialog.
                SaveReconciliationButton.IsEnabled = false;
                StatusTextBlock.Text = "Saving reconciliation...";

                Reconciliation saved =
                    await _reconciliationService.SaveReconciliationAsync(
                        AppSession.CurrentLedgerPeriodId.Value,
                        reconciliationDate,
                        scope,
                        physicalCash,
                        ReconciliationNotesTextBox.Text);

                // The history is reloaded before the result is shown, so the grid already contains
                // the new entry.
                await LoadHistoryAsync();

                // Only a reconciled monthly result opens the success dialog. If the user accepts
                // it and the hosting window is MainWindow, the view navigates to month closing.
                // All other results get a plain summary message with a warning icon when they are
                // not reconciled.
                if (saved.IsReconciled &&
                    saved.Scope == ReconciliationScope.Monthly)
                {
                    string periodText = new DateTime(
                            AppSession.CurrentYear,
                            AppSession.CurrentMonth,
                            1)
                        .ToString("MMMM yyyy");

                    var dialog = new ReconciliationSuccessWindow(
                        periodText,
                        saved.SystemBalance,
                        saved.PhysicalCash)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    bool openMonthClosing =
                        dialog.ShowDialog() == true;

                    if (openMonthClosing &&
                        Window.GetWindow(this) is MainWindow mainWindow)
                    {
                        mainWindow.NavigateToMonthClosing();
                    }
                }
                else
                {
                    MessageBox.Show(
                        $"Reconciliation saved successfully.\n\n" +
                        $"System Balance: ₹{saved.SystemBalance:N2}\n" +
                        $"Physical Cash: ₹{saved.PhysicalCash:N2}\n" +
                        $"Difference: {FormatSignedMoney(saved.Difference)}\n" +
                        $"Status: {(saved.IsReconciled ? "RECONCILED" : "NOT RECONCILED")}",
                        "Reconciliation Saved",
                        MessageBoxButton.OK,
                        saved.IsReconciled
                            ? MessageBoxImage.Information
                            : MessageBoxImage.Warning);
                }

                StatusTextBlock.Text =
                    "Reconciliation saved successfully.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Reconciliation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusTextBlock.Text =
                    "Reconciliation could not be saved.";
            }
            finally
            {
                SaveReconciliationButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Binds the grid to the period's reconciliation history. On failure it shows the error and
        /// leaves the grid's previous items in place.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            try
            {
                if (!AppSession.CurrentLedgerPeriodId.HasValue)
                {
                    return;
                }

                int ledgerPeriodId =
                    AppSession.CurrentLedgerPeriodId.Value;

                var history =
                    await _reconciliationService.GetHistoryAsync(
                        ledgerPeriodId);

                ReconciliationHistoryDataGrid.ItemsSource =
                    history;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Reconciliation History Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the rupee sign, then tries the current culture and falls back to the invariant
        /// culture. For example, "₹1,250.50" becomes "1,250.50", which gives 1250.50. An empty or
        /// blank entry returns false.
        /// </summary>
        private static bool TryParseMoney(
            string text,
            out decimal value)
        {
            string cleaned = text
                .Replace("₹", string.Empty)
                .Trim();

            if (decimal.TryParse(
                    cleaned,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out value))
            {
                return true;
            }

            // NumberStyles.Number allows surrounding whitespace, thousands separators, a decimal
            // point and a leading or trailing sign, but no currency symbol. That is why the rupee
            // sign is removed first.
            return decimal.TryParse(
                cleaned,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Puts the sign before the rupee sign: 50 gives "+₹50.00", -50 gives "-₹50.00" and 0 gives
        /// "₹0.00". Math.Abs keeps a negative value from rendering as "₹-50.00". A tiny positive
        /// value such as 0.004 still gets the plus sign and shows as "+₹0.00".
        /// </summary>
        private static string FormatSignedMoney(decimal value)
        {
            if (value > 0)
            {
                return $"+₹{value:N2}";
            }

            if (value < 0)
            {
                return $"-₹{Math.Abs(value):N2}";
            }

            return "₹0.00";
        }

        /// <summary>
        /// Closing the view raises the same BackRequested event as leaving when no ledger period is
        /// open.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestBack();
        }

    }
}
