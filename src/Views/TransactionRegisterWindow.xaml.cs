/*
 * Shows the banking transactions and non-banking cash entries of the session's open ledger period,
 * one register at a time, chosen through two checkboxes that exclude each other. Window_Loaded
 * checks that a period is open, then LoadAllRegistersAsync fetches both lists into cached fields,
 * binds them to the grids and computes the summary totals. Searching filters those cached lists in
 * memory and does not fetch again. Editing or voiding a selected banking row reloads both
 * registers and keeps the search text, and leaving the view is signalled through BackRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

public partial class TransactionRegisterWindow : UserControl, IWorkspaceView
{
    /// <summary>
    /// Each service is created once in the constructor and shared by every load, summary and void
    /// call this view makes.
    /// </summary>
    private readonly TransactionService _transactionService;

    private readonly LedgerPeriodService _ledgerPeriodService;

    private readonly CashWalletService _cashWalletService;

    /// <summary>
    /// Holds the full banking list as last fetched. ApplySearch filters from it and the summaries
    /// total it, and each load replaces it with a new list.
    /// </summary>
    private List<Transaction> _allTransactions = [];

    /// <summary>
    /// Holds the full non-banking list as last fetched. It is used the same way as the banking list
    /// for filtering, counts and cash totals.
    /// </summary>
    private List<CashWalletServiceReceipt> _allNonBankingEntries = [];

    /// <summary>
    /// Set while one checkbox handler unchecks the other. The Checked and Unchecked events raised
    /// by that change then return early, so ApplyCategorySelection runs once per user click and not
    /// twice.
    /// </summary>
    private bool _changingCategory;

    /// <summary>
    /// Raised by the close button and when no ledger period is open. The control does not navigate
    /// by itself; whoever subscribes decides where to go.
    /// </summary>
    public event EventHandler? BackRequested;

    public TransactionRegisterWindow()
    {
        InitializeComponent();

        _transactionService = new TransactionService();
        _ledgerPeriodService = new LedgerPeriodService();
        _cashWalletService = new CashWalletService();
    }

    private void RequestBack()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This handler is async void because it is an event handler. LoadAllRegistersAsync catches its
    /// own exceptions, so a failed load shows a message instead of escaping here.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Both checks are needed because later code reads CurrentLedgerPeriodId.Value. Without an
        // open period the view asks to go back and loads nothing.
        if (!AppSession.HasOpenLedger || AppSession.CurrentLedgerPeriodId is null)
        {
            MessageBox.Show(
                "Please open a ledger period first.",
                "Ledger Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            RequestBack();
            return;
        }

        // Day 1 only serves to build a valid DateTime from the session year and month. The text is
        // the full month name and a four-digit year.
        PeriodTextBlock.Text =
            new DateTime(
                AppSession.CurrentYear,
                AppSession.CurrentMonth,
                1)
            .ToString("MMMM yyyy");

        // The lists must be loaded before ApplyCategorySelection runs, because its ApplySearch
        // call filters the cached fields.
        await LoadAllRegistersAsync(clearSearch: true);
        ApplyCategorySelection();
    }

    /// <summary>
    /// Ticking Banking unticks Non-Banking, so at most one register is shown after a click.
    /// </summary>
    private void BankingCategoryCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_changingCategory)
        {
            return;
        }

        _changingCategory = true;
        // Setting IsChecked to false here raises CategoryCheckBox_Unchecked for the other box,
        // which sees the flag and returns.
        NonBankingCategoryCheckBox.IsChecked = false;
        _changingCategory = false;

        ApplyCategorySelection();
    }

    private void NonBankingCategoryCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_changingCategory)
        {
            return;
        }

        _changingCategory = true;
        BankingCategoryCheckBox.IsChecked = false;
        _changingCategory = false;

        ApplyCategorySelection();
    }

    /// <summary>
    /// Unticking the box that is currently ticked leaves neither box ticked, and
    /// ApplyCategorySelection then shows the no-category panel.
    /// </summary>
    private void CategoryCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_changingCategory)
        {
            return;
        }

        ApplyCategorySelection();
    }

    /// <summary>
    /// Turns the checkbox state into panel and grid visibility and resets search and selection.
    /// Every category change therefore starts with an empty search and no enabled row buttons.
    /// </summary>
    private void ApplyCategorySelection()
    {
        bool isBanking =
            BankingCategoryCheckBox.IsChecked == true;

        bool isNonBanking =
            NonBankingCategoryCheckBox.IsChecked == true;

        NonBankingEntryPanel.Visibility = isNonBanking
            ? Visibility.Visible
            : Visibility.Collapsed;

        NonBankingEntryPanel.IsEnabled = isNonBanking;

        TransactionDataGrid.Visibility = isBanking
            ? Visibility.Visible
            : Visibility.Collapsed;

        NonBankingDataGrid.Visibility = isNonBanking
            ? Visibility.Visible
            : Visibility.Collapsed;

        BankingSummaryPanel.Visibility = isBanking
            ? Visibility.Visible
            : Visibility.Collapsed;

        NonBankingSummaryPanel.Visibility = isNonBanking
            ? Visibility.Visible
            : Visibility.Collapsed;

        NoCategoryPanel.Visibility = isBanking || isNonBanking
            ? Visibility.Collapsed
            : Visibility.Visible;

        SearchTextBox.IsEnabled = isBanking || isNonBanking;
        // Clearing non-empty text raises TextChanged, which calls ApplySearch. The explicit
        // ApplySearch calls below still re-filter the grid when the box was already empty.
        SearchTextBox.Clear();

        // The History, Edit and Void buttons act on a banking row, so they stay off until a row is
        // selected again.
        DisableSelectionButtons();

        if (isBanking)
        {
            CategoryStatusTextBlock.Text =
                "BANKING selected • Banking register is displayed.";

            StatusTextBlock.Text =
                "Banking register selected.";

            ApplySearch();
            return;
        }

        if (isNonBanking)
        {
            CategoryStatusTextBlock.Text =
                "NON-BANKING selected • Non-Banking register is displayed. Use Proceed for Non-Banking Activities to enter a new transaction.";

            StatusTextBlock.Text =
                "Non-Banking register selected.";

            ApplySearch();
            return;
        }

        // With neither box ticked, the search box is disabled and both prompts tell the operator
        // to pick a category.
        CategoryStatusTextBlock.Text =
            "Tick Banking or Non-Banking to view the respective register.";

        SearchStatusTextBlock.Text =
            "Tick a category to begin.";

        StatusTextBlock.Text =
            "No entry category selected.";
    }

    /// <summary>
    /// Fetches both lists for the open period, binds them unfiltered, refreshes the totals, then
    /// either clears the search or re-applies it. Any exception from these steps is shown in a
    /// message box and on the status line instead of being thrown to the caller.
    /// </summary>
    private async Task LoadAllRegistersAsync(bool clearSearch)
    {
        try
        {
            // With no period id the method returns quietly and leaves the grids and caches as they
            // were.
            if (AppSession.CurrentLedgerPeriodId is null)
            {
                return;
            }

            int ledgerPeriodId =
                AppSession.CurrentLedgerPeriodId.Value;

            _allTransactions =
                await _transactionService
                    .GetTransactionsForPeriodAsync(
                        ledgerPeriodId,
                        includeVoided: false);

            _allNonBankingEntries =
                await _cashWalletService
                    .GetNonBankingEntriesAsync(
                        ledgerPeriodId);

            // The full lists are bound first. ApplySearch may then swap ItemsSource for a filtered
            // list.
            TransactionDataGrid.ItemsSource =
                _allTransactions;

            NonBankingDataGrid.ItemsSource =
                _allNonBankingEntries;

            // The selection is cleared so the buttons never refer to a row from the list that was
            // just replaced.
            TransactionDataGrid.SelectedItem =
                null;

            DisableSelectionButtons();

            await UpdateSummariesAsync();

            // When clearSearch is true, clearing non-empty text triggers ApplySearch through
            // TextChanged. If the text was already empty, the full lists bound above stay in
            // place.
            if (clearSearch)
            {
                SearchTextBox.Clear();
            }
            else
            {
                ApplySearch();
            }

            // This runs after the search so the status line shows the loaded count. Edit and Void
            // then overwrite it with their own message.
            UpdateRegisterStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Transaction Register Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text =
                "Transaction Register could not be refreshed.";
        }
    }

    private async Task UpdateSummariesAsync()
    {
        // The service is asked for rows with includeVoided set to false, and this filter applies
        // the same rule again to the loaded list, so voided rows never count toward the totals.
        var activeTransactions =
            _allTransactions
                .Where(x => !x.IsDeleted)
                .ToList();

        // N0 formats the count with the current culture's group separators and no decimals.
        TransactionCountTextBlock.Text =
            activeTransactions.Count.ToString("N0");

        // A row with a null TransactionMode gives null through ?. and so counts in neither total.
        // For example, deposits of 500 and 250.50 and one withdrawal of 100 give ₹750.50 and
        // ₹100.00.
        decimal depositTotal =
            activeTransactions
                .Where(x =>
                    x.TransactionMode?.Category
                    == TransactionCategory.Deposit)
                .Sum(x => x.Amount);

        decimal withdrawalTotal =
            activeTransactions
                .Where(x =>
                    x.TransactionMode?.Category
                    == TransactionCategory.Withdrawal)
                .Sum(x => x.Amount);

        DepositSummaryTextBlock.Text =
            $"₹{depositTotal:N2}";

        WithdrawalSummaryTextBlock.Text =
            $"₹{withdrawalTotal:N2}";

        // The current balance comes from the ledger service, not from the deposit and withdrawal
        // totals worked out above.
        if (AppSession.CurrentLedgerPeriodId is not null)
        {
            decimal currentBalance =
                await _ledgerPeriodService
                    .GetCurrentBalanceAsync(
                        AppSession.CurrentLedgerPeriodId.Value);

            CurrentBalanceTextBlock.Text =
                $"₹{currentBalance:N2}";

            DateTime today = DateTime.Today;

            // The opening is looked up only when the session period is the current calendar month.
            // For any other period the closing cash shows "—".
            CashWalletDailyOpening? dailyOpening =
                AppSession.CurrentYear == today.Year
                && AppSession.CurrentMonth == today.Month
                    ? await _cashWalletService
                        .GetDailyOpeningAsync(
                            AppSession.CurrentLedgerPeriodId.Value,
                            today)
                    : null;

            // The snapshot is fetched only when today's opening exists. Without an opening the
            // closing cash stays "—".
            if (dailyOpening is not null)
            {
                CashWalletDailySnapshot snapshot =
                    await _cashWalletService
                        .GetDailySnapshotAsync(
                            AppSession.CurrentLedgerPeriodId.Value,
                            today);

                NonBankingClosingCashTextBlock.Text =
                    $"₹{snapshot.ClosingCashInHand:N2}";
            }
            else
            {
                NonBankingClosingCashTextBlock.Text = "—";
            }
        }

        // These non-banking figures use the whole cached list, not the filtered grid. For example,
        // entries of 200 with IsCashOut false and 50 and 30 with IsCashOut true give ₹200.00 and
        // ₹80.00.
        NonBankingCountTextBlock.Text =
            _allNonBankingEntries.Count.ToString("N0");

        NonBankingCashTotalTextBlock.Text =
            $"₹{_allNonBankingEntries
                .Where(x => !x.IsCashOut)
                .Sum(x => x.Amount):N2}";

        NonBankingExpenseTotalTextBlock.Text =
            $"₹{_allNonBankingEntries
                .Where(x => x.IsCashOut)
                .Sum(x => x.Amount):N2}";
    }

    private void ProceedBankingActivitiesButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Navigation works only when the hosting window is MainWindow; any other host shows the
        // error box below.
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.NavigateToTransactionEntry();
            return;
        }

        MessageBox.Show(
            "Unable to open the Banking Enter Transaction page.",
            "Navigation Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void ProceedNonBankingActivitiesButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.NavigateToNonBankingTransactionEntry();
            return;
        }

        MessageBox.Show(
            "Unable to open the Non-Banking Transaction page.",
            "Navigation Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void SearchTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        ApplySearch();
    }

    /// <summary>
    /// Filters only the register whose box is ticked, and Banking is checked first. Blank or
    /// whitespace text binds the cached list itself, and other text is trimmed before matching.
    /// </summary>
    private void ApplySearch()
    {
        string search =
            SearchTextBox.Text.Trim();

        if (BankingCategoryCheckBox.IsChecked == true)
        {
            // The selection is cleared before rebinding because the filtered list may not contain
            // the row that was selected.
            TransactionDataGrid.SelectedItem = null;
            DisableSelectionButtons();

            // A row matches if the text appears in any listed field. Amounts are formatted as
            // "0.00" with no grouping, so 1500 becomes "1500.00" and matches "1500" but not
            // "1,500". Dates are matched in dd-MM-yyyy form.
            var filteredTransactions =
                string.IsNullOrWhiteSpace(search)
                    ? _allTransactions
                    : _allTransactions
                        .Where(x =>
                            ContainsText(
                                x.SerialNumber.ToString(),
                                search)
                            ||
                            ContainsText(
                                x.TransactionDate
                                    .ToString("dd-MM-yyyy"),
                                search)
                            ||
                            ContainsText(
                                x.CustomerName,
                                search)
                            ||
                            ContainsText(
                                x.Particulars,
                                search)
                            ||
                            ContainsText(
                                x.TransactionMode?.Code,
                                search)
                            ||
                            ContainsText(
                                x.JournalNumber,
                                search)
                            ||
                            ContainsText(
                                x.Amount.ToString("0.00"),
                                search))
                        .ToList();

            TransactionDataGrid.ItemsSource =
                filteredTransactions;

            // The first count is the filtered list and the second is the whole cached list.
            SearchStatusTextBlock.Text =
                $"Banking: showing {filteredTransactions.Count:N0} of {_allTransactions.Count:N0} active entries.";

            return;
        }

        if (NonBankingCategoryCheckBox.IsChecked == true)
        {
            // Non-banking rows have no row buttons, so this branch leaves the selection state
            // alone.
            var filteredNonBankingEntries =
                string.IsNullOrWhiteSpace(search)
                    ? _allNonBankingEntries
                    : _allNonBankingEntries
                        .Where(x =>
                            ContainsText(
                                x.ReceiptDate
                                    .ToString("dd-MM-yyyy"),
                                search)
                            ||
                            ContainsText(
                                x.EntryType,
                                search)
                            ||
                            ContainsText(
                                x.CustomerName,
                                search)
                            ||
                            ContainsText(
                                x.ServiceDescription,
                                search)
                            ||
                            ContainsText(
                                x.ReferenceNumber,
                                search)
                            ||
                            ContainsText(
                                x.Amount.ToString("0.00"),
                                search))
                        .ToList();

            NonBankingDataGrid.ItemsSource =
                filteredNonBankingEntries;

            SearchStatusTextBlock.Text =
                $"Non-Banking: showing {filteredNonBankingEntries.Count:N0} of {_allNonBankingEntries.Count:N0} entries.";

            return;
        }

        SearchStatusTextBlock.Text =
            "Tick a category to begin.";
    }

    /// <summary>
    /// A null or blank source never matches. Otherwise matching is ordinal and ignores case.
    /// Callers pass search only after checking it is not blank.
    /// </summary>
    private static bool ContainsText(
        string? source,
        string search)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        return source.Contains(
            search,
            StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateRegisterStatus()
    {
        if (BankingCategoryCheckBox.IsChecked == true)
        {
            StatusTextBlock.Text =
                $"Loaded {_allTransactions.Count:N0} active Banking transaction(s).";

            return;
        }

        if (NonBankingCategoryCheckBox.IsChecked == true)
        {
            StatusTextBlock.Text =
                $"Loaded {_allNonBankingEntries.Count:N0} Non-Banking cash entry/entries including service cash and expenditure.";

            return;
        }

        StatusTextBlock.Text =
            "Tick Banking or Non-Banking to view the respective register.";
    }

    /// <summary>
    /// Setting SelectedItem to null elsewhere also raises this handler, which then disables the
    /// buttons. A deleted row still allows History but not Edit or Void.
    /// </summary>
    private void TransactionDataGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (
            BankingCategoryCheckBox.IsChecked != true
            ||
            TransactionDataGrid.SelectedItem
            is not Transaction transaction)
        {
            DisableSelectionButtons();
            return;
        }

        HistoryButton.IsEnabled = true;
        EditButton.IsEnabled = !transaction.IsDeleted;
        VoidButton.IsEnabled = !transaction.IsDeleted;

        StatusTextBlock.Text =
            $"Banking Transaction #{transaction.SerialNumber} selected.";
    }

    private void DisableSelectionButtons()
    {
        HistoryButton.IsEnabled = false;
        EditButton.IsEnabled = false;
        VoidButton.IsEnabled = false;
    }

    private void HistoryButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This handler reads the grid selection again, not a cached row, so it acts on whatever
        // row is selected at click time.
        if (
            TransactionDataGrid.SelectedItem
            is not Transaction transaction)
        {
            return;
        }

        var historyWindow = new AuditHistoryWindow(
            transaction.Id)
        {
            Owner = Window.GetWindow(this)
        };

        historyWindow.ShowDialog();
    }

    /// <summary>
    /// The registers reload only when the edit dialog returns true. Passing clearSearch false keeps
    /// the operator's filter.
    /// </summary>
    private async void EditButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (
            TransactionDataGrid.SelectedItem
            is not Transaction transaction)
        {
            return;
        }

        try
        {
            var editWindow = new EditTransactionWindow(
                transaction.Id)
            {
                Owner = Window.GetWindow(this)
            };

            bool? result = editWindow.ShowDialog();

            if (result == true)
            {
                await LoadAllRegistersAsync(
                    clearSearch: false);

                // This is set after the reload so it replaces the load-count text written by
                // UpdateRegisterStatus.
                StatusTextBlock.Text =
                    "Banking transaction updated and running balances recalculated.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Edit Transaction Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void VoidButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (
            TransactionDataGrid.SelectedItem
            is not Transaction transaction)
        {
            return;
        }

        // Voiding needs two steps: the reason dialog must return true, and the Yes/No confirmation
        // must return Yes. The reason is read from the dialog after it closes.
        var reasonWindow =
            new AuditReasonWindow(
                "Void Transaction Reason",
                $"Enter the reason for voiding Transaction #{transaction.SerialNumber}.")
            {
                Owner = Window.GetWindow(this)
            };

        bool? reasonResult =
            reasonWindow.ShowDialog();

        if (reasonResult != true)
        {
            return;
        }

        var confirmation =
            MessageBox.Show(
                $"VOID Banking Transaction #{transaction.SerialNumber}?\n\n" +
                $"Customer: {transaction.CustomerName}\n" +
                $"Mode: {transaction.TransactionMode?.Code ?? "-"}\n" +
                $"Amount: ₹{transaction.Amount:N2}\n\n" +
                $"Reason:\n{reasonWindow.Reason}\n\n" +
                "This will also update the live Cash Wallet automatically when the transaction is a Deposit or Withdrawal.",
                "Confirm Void",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The buttons are turned off before the awaited call, so they cannot be clicked again
            // for this row while it runs. Only a new selection turns them back on.
            DisableSelectionButtons();

            await _transactionService
                .VoidTransactionAsync(
                    transaction.Id,
                    reasonWindow.Reason);

            await LoadAllRegistersAsync(
                clearSearch: false);

            StatusTextBlock.Text =
                $"Banking Transaction #{transaction.SerialNumber} was voided successfully.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Void Transaction Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // The registers are reloaded after a failure too, so the grid shows the data as it now
            // is.
            await LoadAllRegistersAsync(
                clearSearch: false);
        }
    }

    /// <summary>
    /// The reload keeps the search text, but ApplyCategorySelection then clears it and resets the
    /// status. A refresh therefore ends with the unfiltered register of the ticked category.
    /// </summary>
    private async void RefreshButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await LoadAllRegistersAsync(
            clearSearch: false);

        ApplyCategorySelection();
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        RequestBack();
    }
}
