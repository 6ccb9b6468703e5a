/*
 * Drives the main dashboard window. On first render it migrates the database, seeds transaction
 * modes, restores a ledger period into AppSession when exactly one exists, then refreshes the
 * ledger panel and the daily-opening tile. Most button handlers first pass EnsureLedgerSelected,
 * then swap the dashboard for a workspace control through ShowWorkspace; that workspace's
 * BackRequested event brings the dashboard back and refreshes it. AppSession is the shared state:
 * UpdateLedgerDisplayAsync re-reads the session's period and rewrites the session, and the action
 * buttons are enabled according to whether that period is closed or earlier than the current
 * calendar month. A one-second timer keeps the clock current and re-runs the daily cash opening
 * prompt when the date changes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using KioskOperatorsTransactionManagement.Data;
using KioskOperatorsTransactionManagement.Services;
using KioskOperatorsTransactionManagement.Views;

namespace KioskOperatorsTransactionManagement;

public partial class MainWindow : Window
{
    /// <summary>
    /// These service instances live as long as the window; each call in this file passes them the
    /// ledger period id, or the year and month, taken from AppSession.
    /// </summary>
    private readonly LedgerPeriodService _ledgerPeriodService = new();
    private readonly CashWalletService _cashWalletService = new();

    /// <summary>
    /// Created in the constructor and never stopped in this class, so it ticks for as long as the
    /// window exists.
    /// </summary>
    private readonly DispatcherTimer _dashboardClockTimer;
    /// <summary>
    /// Starts at the construction date so the first tick is not treated as a date change; the
    /// startup prompt for today comes from Window_ContentRendered instead.
    /// </summary>
    private DateTime _lastObservedBusinessDate = DateTime.Today;
    /// <summary>
    /// Set on the first ContentRendered so that database setup and the startup prompts run only
    /// once.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Limits the previous-month warning box to one showing per run of refreshes that find an older
    /// open ledger; it is reset whenever a refresh finds any other state.
    /// </summary>
    private bool _previousMonthWarningShown;

    public MainWindow()
    {
        InitializeComponent();

        _dashboardClockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _dashboardClockTimer.Tick += DashboardClockTimer_Tick;

        // Filling the clock before starting the timer keeps the text block from being blank during
        // the first second.
        UpdateDashboardClock();
        _dashboardClockTimer.Start();
    }

    /// <summary>
    /// Each tick redraws the clock and compares today's date with the last one seen; a change, such
    /// as passing midnight, prompts for the new day's cash opening.
    /// </summary>
    private async void DashboardClockTimer_Tick(object? sender, EventArgs e)
    {
        UpdateDashboardClock();

        DateTime currentBusinessDate = DateTime.Today;

        if (currentBusinessDate != _lastObservedBusinessDate)
        {
            // The stored date is updated before the await, so ticks that fire while the modal
            // opening dialog is open see no change and do not open a second dialog.
            _lastObservedBusinessDate = currentBusinessDate;
            await PromptForTodayOpeningCashIfRequiredAsync();
        }
    }

    private void UpdateDashboardClock()
    {
        DateTime now = DateTime.Now;
        // "hh" together with "tt" gives a 12-hour clock with an AM/PM designator, for example
        // 09:05:03 PM instead of 21:05:03.
        DashboardClockTextBlock.Text = $"{now:dddd, dd MMMM yyyy}  •  {now:hh:mm:ss tt}";
    }

    private void ContactUsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true for a URI to be handed to the system's default handler;
        // otherwise .NET tries to start the URI as an executable file.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });

        // Marking the event handled stops the Hyperlink from also trying to navigate on its own.
        e.Handled = true;
    }

    /// <summary>
    /// Setup runs after the window has first been drawn, so the user sees the window and its status
    /// messages while the database work proceeds.
    /// </summary>
    private async void Window_ContentRendered(object sender, EventArgs e)
    {
        if (_isLoaded)
            return;

        _isLoaded = true;

        DatabaseStatusTextBlock.Text = "Database: Connecting...";
        StatusTextBlock.Text = "Loading application data...";

        // Yielding at Background priority lets the dispatcher render the "Connecting..." texts
        // before the database calls below begin.
        await Dispatcher.Yield(DispatcherPriority.Background);

        // Migration and mode seeding finish here before any ledger query runs below.
        await CheckDatabaseAsync();

        // CheckDatabaseAsync shows its own error; a database that still fails here keeps that
        // error state instead of ending the application.
        try
        {
            await RestoreSingleWorkingLedgerAsync();
            await UpdateLedgerDisplayAsync();
            await PromptForTodayOpeningCashIfRequiredAsync();
        }
        catch (Exception ex)
        {
            DatabaseStatusTextBlock.Text = "Database: Error";
            StatusTextBlock.Text = "Database error: " + ex.Message;
        }
    }

    /// <summary>
    /// Applies pending EF Core migrations, ensures the master transaction modes exist, then tests
    /// the connection, reporting the outcome in the two status text blocks. Every exception is
    /// caught and shown there instead of being thrown.
    /// </summary>
    private async Task CheckDatabaseAsync()
    {
        try
        {
            using var db = new AppDbContext();

            await db.Database.MigrateAsync();

            var transactionModeCatalogService = new TransactionModeCatalogService();
            await transactionModeCatalogService.EnsureMasterModesAsync();

            // The connection test comes after migration and seeding; an exception in either of
            // those skips it and goes to the catch below.
            bool canConnect = await db.Database.CanConnectAsync();

            if (canConnect)
            {
                DatabaseStatusTextBlock.Text = "Database: Connected";
                StatusTextBlock.Text = "Database connection successful.";
            }
            else
            {
                DatabaseStatusTextBlock.Text = "Database: Not Connected";
                StatusTextBlock.Text = "The database could not be opened.";
            }
        }
        catch (Exception ex)
        {
            DatabaseStatusTextBlock.Text = "Database: Error";
            StatusTextBlock.Text = "Database error: " + ex.Message;
        }
    }

    private async void OpenLedgerPeriodButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = new OpenLedgerPeriodWindow
            {
                Owner = this
            };

            // The dialog's result is ignored, because the ledger display is re-read from
            // AppSession afterwards whatever the user chose.
            window.ShowDialog();

            await UpdateLedgerDisplayAsync();
            // After a possible new ledger, today's opening is checked at once, and this may open
            // the daily cash opening dialog.
            await PromptForTodayOpeningCashIfRequiredAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Open Ledger Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Ledger period could not be opened.";
        }
    }

    /// <summary>
    /// Leads the operator through activity selection. Each of the three entry kinds needs a daily
    /// cash opening for today before its workspace opens, and closing the selection dialog without
    /// confirming does nothing.
    /// </summary>
    private async void EnterTransactionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        var selectionWindow = new ActivitySelectionWindow
        {
            Owner = this
        };

        if (selectionWindow.ShowDialog() != true)
            return;

        if (selectionWindow.Selection == TransactionActivitySelection.Banking)
        {
            // With showDialog true, a missing opening opens the dialog; cancelling it returns
            // false and the workspace is not opened.
            if (!await EnsureDailyOpeningForDateAsync(DateTime.Today,
                    showDialog: true))
            {
                return;
            }

            // ShowWorkspace throws InvalidOperationException when the view is not an
            // IWorkspaceView; that error, and any error from the view's constructor, lands in this
            // catch.
            try
            {
                ShowWorkspace(new TransactionEntryWindow());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Banking Transaction Entry Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusTextBlock.Text = "Banking transaction entry could not be opened.";
            }

            return;
        }

        if (selectionWindow.Selection == TransactionActivitySelection.NonBanking)
        {
            if (!await EnsureDailyOpeningForDateAsync(DateTime.Today,
                    showDialog: true))
            {
                return;
            }

            try
            {
                ShowWorkspace(new NonBankingTransactionEntryWindow());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Non-Banking Transaction Entry Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusTextBlock.Text = "Non-Banking transaction entry could not be opened.";
            }

            return;
        }
        if (selectionWindow.Selection == TransactionActivitySelection.CashExpenditure)
        {
            if (!await EnsureDailyOpeningForDateAsync(DateTime.Today,
                    showDialog: true))
            {
                return;
            }
            try
            {
                ShowWorkspace(new CashExpenditureEntryWindow());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Cash Expenditure Entry Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusTextBlock.Text = "Cash expenditure entry could not be opened.";
            }
        }
    }

    /// <summary>
    /// The register, import, summary, reports and month-closing handlers follow one pattern:
    /// require a ledger, open the workspace, and report any failure both in a message box and in
    /// the status bar.
    /// </summary>
    private void TransactionRegisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        try
        {
            ShowWorkspace(new TransactionRegisterWindow());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Transaction Register Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Transaction register could not be opened.";
        }
    }

    private void ImportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        try
        {
            ShowWorkspace(new ExcelImportWindow());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Excel Import Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Excel import could not be opened.";
        }
    }

    private void SummaryReconciliationButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        try
        {
            ShowWorkspace(new SummaryReconciliationWindow());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Summary / Reconciliation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Summary / Reconciliation could not be opened.";
        }
    }

    private void ReportsExportButton_Click(object sender, RoutedEventArgs e)
{
    if (!EnsureLedgerSelected())
        return;

    try
    {
        ShowWorkspace(new ReportsExportWindow());
    }
    catch (Exception ex)
    {
        MessageBox.Show(ex.Message,
            "Reports / Export Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        StatusTextBlock.Text = "Reports / Export could not be opened.";
    }
}

    private void MonthClosingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        // The month-closing workspace opens only after a Yes to this warning; a No leaves the
        // dashboard unchanged.
        if (MessageBox.Show(
                "Permanent deletion finalizes and removes the current ledger." +
                "\n\n" +
                "You may perform this at any time. It still requires a fully reconciled monthly cash balance, verified Excel and PDF exports, and explicit permanent-deletion confirmation." +
                "\n\n" +
                "After deletion, NO next month is created automatically and NO opening balance is displayed. Before future transaction entry, manually start a ledger and confirm its Year, Month and Opening KO Cash Holding Balance." +
                "\n\n" +
                "Open the permanent month-closing workflow now?",
                "Mandatory Month Closing",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ShowWorkspace(new MonthClosingWindow());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Month Closing Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Month Closing could not be opened.";
        }
    }

    /// <summary>
    /// Swaps the dashboard for a workspace control. The control must implement IWorkspaceView so
    /// that its BackRequested event can return here; otherwise this throws before anything on
    /// screen changes.
    /// </summary>
    private void ShowWorkspace(UserControl view)
    {
        if (view is not IWorkspaceView workspaceView)
        {
            throw new InvalidOperationException(
                "The requested workspace does not support dashboard navigation.");
        }

        // Unhooking the control being replaced keeps a discarded workspace from later firing the
        // handler and resetting the dashboard.
        if (WorkspaceHost.Content is IWorkspaceView existingWorkspaceView)
        {
            existingWorkspaceView.BackRequested -= WorkspaceView_BackRequested;
        }

        workspaceView.BackRequested += WorkspaceView_BackRequested;

        // Only one of the dashboard and the workspace host is visible at a time; the back handler
        // reverses these three steps.
        DashboardRoot.Visibility = Visibility.Collapsed;
        WorkspaceHost.Content = view;
        WorkspaceHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// UpdateLedgerDisplayAsync catches its own errors; UpdateDailyCashOpeningButtonAsync does not,
    /// so its error is caught here rather than escaping this async void handler.
    /// </summary>
    private async void WorkspaceView_BackRequested(object? sender, EventArgs e)
{
    // The handler is removed first, so a sender that raises BackRequested again cannot run this
    // refresh a second time.
    if (sender is IWorkspaceView workspaceView)
    {
        workspaceView.BackRequested -= WorkspaceView_BackRequested;
    }

    // Setting Content to null drops the workspace control; the next ShowWorkspace call always
    // receives a newly created one.
    WorkspaceHost.Content = null;
    WorkspaceHost.Visibility = Visibility.Collapsed;
    DashboardRoot.Visibility = Visibility.Visible;

    // The ledger panel is re-read from the database on every return, so changes saved inside the
    // workspace appear on the dashboard.
    await UpdateLedgerDisplayAsync();
    // The ledger display may have enabled the daily-opening button; this refresh then sets its
    // text and keeps it enabled only for the current month.
    try
    {
        await UpdateDailyCashOpeningButtonAsync();
    }
    catch (Exception ex)
    {
        DatabaseStatusTextBlock.Text = "Database: Error";
        StatusTextBlock.Text = "Database error: " + ex.Message;
    }
}

    /// <summary>
    /// Opens the banking entry workspace directly, applying the same ledger check and daily opening
    /// check as the Enter Transaction button, but without the activity selection dialog.
    /// </summary>
    public async void NavigateToTransactionEntry()
    {
        if (!EnsureLedgerSelected())
            return;

        if (!await EnsureDailyOpeningForDateAsync(DateTime.Today,
                showDialog: true))
        {
            return;
        }

        ShowWorkspace(new TransactionEntryWindow());
    }
    /// <summary>
    /// Same gates as NavigateToTransactionEntry, ending in the non-banking entry workspace.
    /// </summary>
    public async void NavigateToNonBankingTransactionEntry()
{
    if (!EnsureLedgerSelected())
        return;

    if (!await EnsureDailyOpeningForDateAsync(DateTime.Today,
            showDialog: true))
    {
        return;
    }

    ShowWorkspace(new NonBankingTransactionEntryWindow());
}
    /// <summary>
    /// Requires only a ledger; unlike the dashboard button, neither this method nor
    /// NavigateToMonthClosing catches an error from ShowWorkspace.
    /// </summary>
    public void NavigateToSummaryReconciliation()
{
    if (!EnsureLedgerSelected())
        return;

    ShowWorkspace(new SummaryReconciliationWindow());
}
    /// <summary>
    /// Unlike MonthClosingButton_Click, this entry point opens the month-closing workspace without
    /// the confirmation box.
    /// </summary>
    public void NavigateToMonthClosing()
{
    if (!EnsureLedgerSelected())
        return;

    ShowWorkspace(new MonthClosingWindow());
}

    private async void DailyCashOpeningButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLedgerSelected())
            return;

        // forceDialogEvenIfExists makes the dialog open for today whether or not an opening is
        // already stored; the tile is then refreshed from the database.
        await EnsureDailyOpeningForDateAsync(DateTime.Today,
            showDialog: true,
            forceDialogEvenIfExists: true);

        await UpdateDailyCashOpeningButtonAsync();
    }

    /// <summary>
    /// Called at startup, after a ledger is opened, and when the date changes. It handles three
    /// cases: no ledger in the session, a session ledger for another month, and a current-month
    /// ledger, where the dialog opens only if no opening is stored for today.
    /// </summary>
    private async Task PromptForTodayOpeningCashIfRequiredAsync()
    {
        DateTime today = DateTime.Today;

        // At startup, there may not yet be an active ledger period selected.
        // In that situation, the cash setup dialog is shown for today.
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            // This constructor takes only the date, so the dialog opens without a ledger period
            // id.
            new DailyCashOpeningWindow(today)
            {
                Owner = this
            }.ShowDialog();

            return;
        }

        // Once a ledger period is active, the daily opening process remains
        // restricted to that reporting period.
        if (AppSession.CurrentYear != today.Year ||
            AppSession.CurrentMonth != today.Month)
        {
            await UpdateDailyCashOpeningButtonAsync();
            return;
        }

        // For example, with a current-month ledger and no opening stored for today, hasOpening is
        // false, the dialog opens, and the tile is then updated to show the result.
        bool hasOpening = await _cashWalletService.HasDailyOpeningAsync(
            AppSession.CurrentLedgerPeriodId.Value, today);

        if (!hasOpening)
        {
            await EnsureDailyOpeningForDateAsync(today,
                showDialog: true,
                forceDialogEvenIfExists: false);
        }

        await UpdateDailyCashOpeningButtonAsync();
    }

    /// <summary>
    /// Returns true when an opening already exists for businessDate and no forced dialog is
    /// requested, or when the dialog closes with a true result. Returns false when there is no
    /// session ledger, when a dialog is needed but showDialog is false, or when the dialog is
    /// cancelled.
    /// </summary>
    private async Task<bool> EnsureDailyOpeningForDateAsync(DateTime businessDate,
        bool showDialog,
        bool forceDialogEvenIfExists = false)
    {
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
            return false;

        int ledgerPeriodId = AppSession.CurrentLedgerPeriodId.Value;

        var opening = await _cashWalletService.GetDailyOpeningAsync(ledgerPeriodId, businessDate);

        // When forced, an existing opening no longer returns early, and the dialog result alone
        // decides; cancelling then returns false even though an opening is stored.
        if (opening is not null && !forceDialogEvenIfExists)
            return true;

        if (!showDialog)
            return false;

        var window = new DailyCashOpeningWindow(ledgerPeriodId, businessDate)
        {
            Owner = this
        };

        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Sets the daily opening tile from AppSession and today's stored opening, showing "NO ACTIVE
    /// LEDGER", "CURRENT MONTH ONLY", "SET REQUIRED" or the amount.
    /// </summary>
    private async Task UpdateDailyCashOpeningButtonAsync()
    {
        if (!AppSession.CurrentLedgerPeriodId.HasValue)
        {
            DailyCashOpeningButton.IsEnabled = false;
            DailyCashOpeningValueTextBlock.Text = "NO ACTIVE LEDGER";
            return;
        }

        DateTime today = DateTime.Today;

        // Daily cash openings remain restricted to the active ledger period.
        if (AppSession.CurrentYear != today.Year ||
            AppSession.CurrentMonth != today.Month)
        {
            DailyCashOpeningButton.IsEnabled = false;
            DailyCashOpeningValueTextBlock.Text = "CURRENT MONTH ONLY";
            return;
        }

        var opening = await _cashWalletService.GetDailyOpeningAsync(
            AppSession.CurrentLedgerPeriodId.Value, today);

        // The button stays gated by transaction entry, so a closed ledger keeps it disabled.
        DailyCashOpeningButton.IsEnabled = EnterTransactionButton.IsEnabled;
        // N2 prints two decimals with the culture's digit grouping; for example, an opening of
        // 12500 shows as ₹12,500.00 where commas group thousands.
        DailyCashOpeningValueTextBlock.Text = opening is null
            ? "SET REQUIRED"
            : $"₹{opening.OpeningCashInHand:N2}";
    }

    /// <summary>
    /// Runs the same migration and seeding check as startup, then refreshes both panels; unlike
    /// startup, it neither restores a ledger nor opens the daily prompt.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckDatabaseAsync();
        await UpdateLedgerDisplayAsync();

        try
        {
            await UpdateDailyCashOpeningButtonAsync();
        }
        catch (Exception ex)
        {
            DatabaseStatusTextBlock.Text = "Database: Error";
            StatusTextBlock.Text = "Database error: " + ex.Message;
        }
    }

    /// <summary>
    /// When the session has no open ledger and the database holds exactly one period, that period
    /// becomes the session ledger. With zero periods or several, nothing is chosen. Only the
    /// session is set here; UpdateLedgerDisplayAsync fills the display afterwards.
    /// </summary>
    private async Task RestoreSingleWorkingLedgerAsync()
    {
        if (AppSession.HasOpenLedger)
            return;

        var periods = await _ledgerPeriodService.GetAllPeriodsAsync();

        if (periods.Count != 1)
            return;

        var period = periods[0];

        AppSession.CurrentLedgerPeriodId = period.Id;
        AppSession.CurrentYear = period.Year;
        AppSession.CurrentMonth = period.Month;
        AppSession.OpeningBalance = period.OpeningBalance;
    }

    /// <summary>
    /// Loads the session's period by year and month, copies its stored values back into AppSession,
    /// fills the ledger panel and decides which actions are enabled. Any failure clears the panel
    /// and disables the ledger actions, so stale values do not stay on screen.
    /// </summary>
    private async Task UpdateLedgerDisplayAsync()
    {
        try
        {
            if (!AppSession.HasOpenLedger)
            {
                ClearLedgerDisplay();
                return;
            }

            var period = await _ledgerPeriodService.GetPeriodAsync(
                AppSession.CurrentYear,
                AppSession.CurrentMonth);

            if (period is null)
            {
                // A session that points at a period no longer found is cleared, so
                // EnsureLedgerSelected and the daily tile then see no ledger.
                AppSession.Clear();
                ClearLedgerDisplay();
                StatusTextBlock.Text = "The selected ledger period could not be found.";
                return;
            }

            // The session is rewritten from the database row, so an id or opening balance that
            // differs from what was held is picked up.
            AppSession.CurrentLedgerPeriodId = period.Id;
            AppSession.CurrentYear = period.Year;
            AppSession.CurrentMonth = period.Month;
            AppSession.OpeningBalance = period.OpeningBalance;

            decimal currentBalance = await _ledgerPeriodService.GetCurrentBalanceAsync(period.Id);

            var periodMonth = new DateTime(period.Year, period.Month, 1);

            LedgerPeriodTextBlock.Text = periodMonth.ToString("MMMM yyyy");
            OpeningBalanceTextBlock.Text = $"₹{period.OpeningBalance:N2}";
            CurrentBalanceTextBlock.Text = $"₹{currentBalance:N2}";

            var currentCalendarMonth = new DateTime(
                DateTime.Today.Year,
                DateTime.Today.Month,
                1);

            // Both dates are pinned to day 1, so only year and month are compared. A period for
            // month 12 counts as previous in month 1 of the next year, and a period later than the
            // current month counts as open.
            bool isPreviousCalendarMonth = periodMonth < currentCalendarMonth;

            // The closed flag takes precedence, so a closed earlier-month ledger shows CLOSED
            // while the second argument below still blocks opening a new ledger.
            LedgerStatusTextBlock.Text = period.IsClosed
                ? "CLOSED"
                : (isPreviousCalendarMonth
                    ? "PREVIOUS MONTH - DELETE REQUIRED"
                    : "OPEN");

            // A closed ledger remains viewable/reportable. A previous-month
            // open ledger must be reconciled, exported and permanently deleted
            // before the system will allow a new ledger to be started.
            EnableLedgerActions(!period.IsClosed && !isPreviousCalendarMonth,
                isPreviousCalendarMonth);

            if (!period.IsClosed && isPreviousCalendarMonth)
            {
                StatusTextBlock.Text =
                    $"{periodMonth:MMMM yyyy} is a previous-month ledger. " +
                    "Before any new-month activity can begin, reconcile it, generate the required Excel/PDF files, and permanently delete all of its local data. New transaction entry and Excel import are locked until deletion is completed.";

                // The status text is rewritten on every refresh, but the message box appears only
                // on the first refresh that finds this state.
                if (!_previousMonthWarningShown)
                {
                    _previousMonthWarningShown = true;

                    MessageBox.Show(
                        $"{periodMonth:MMMM yyyy} is still present in the local database." +
                        "\n\n" +
                        $"Before activities for {currentCalendarMonth:MMMM yyyy} can begin, you must complete reconciliation, generate the required monthly Excel and PDF files, and permanently delete the previous-month ledger." +
                        "\n\n" +
                        "New transaction entry and Excel import are locked until this is completed.",
                        "Previous Month Deletion Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            else
            {
                // Resetting the flag here means the warning box appears again if a later refresh
                // finds a previous-month ledger after some other state was seen.
                _previousMonthWarningShown = false;

                StatusTextBlock.Text =
                    $"Ledger loaded: {periodMonth:MMMM yyyy}. " +
                    $"Current balance: ₹{currentBalance:N2}.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Ledger Display Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            ClearLedgerDisplay();
            StatusTextBlock.Text = "Ledger information could not be refreshed.";
        }
    }

    /// <summary>
    /// Entry, import and the daily opening follow allowTransactionEntry; opening a ledger follows
    /// only the deletion flag; the viewing and closing actions are always enabled once a period is
    /// loaded. For example, with a closed current-month ledger, entry is off but a new ledger can
    /// still be opened.
    /// </summary>
    private void EnableLedgerActions(bool allowTransactionEntry, bool previousMonthDeletionRequired)
    {
        // New month activities are locked while an older month still awaits
        // reconciliation, exports, deletion, or manual new-ledger setup.
        EnterTransactionButton.IsEnabled = allowTransactionEntry;
        ImportExcelButton.IsEnabled = allowTransactionEntry;

        // A new ledger cannot be opened while an older month remains awaiting deletion.
        // Daily Cash Opening uses the active ledger and business date, so it remains gated by allowTransactionEntry.
        OpenLedgerPeriodButton.IsEnabled = !previousMonthDeletionRequired;
        DailyCashOpeningButton.IsEnabled = allowTransactionEntry;

        TransactionRegisterButton.IsEnabled = true;
        SummaryReconciliationButton.IsEnabled = true;
        ReportsExportButton.IsEnabled = true;
        MonthClosingButton.IsEnabled = true;
    }

     /// <summary>
     /// Used when no ledger is loaded or a refresh fails; it resets the panel and leaves only the
     /// open-ledger button usable.
     /// </summary>
     private void ClearLedgerDisplay()
    {
        LedgerPeriodTextBlock.Text = "No Active Ledger";
        OpeningBalanceTextBlock.Text = "—";
        CurrentBalanceTextBlock.Text = "—";
        LedgerStatusTextBlock.Text = "SETUP REQUIRED";

        DisableLedgerActions();

        StatusTextBlock.Text =
            "Before recording transactions, click 'Start / Open Ledger' and manually confirm the Year, Month, Opening KO Cash Holding Balance and Opening Cash-in-Hand Balance.";
    }

    private void DisableLedgerActions()
    {
        EnterTransactionButton.IsEnabled = false;
        TransactionRegisterButton.IsEnabled = false;
        ImportExcelButton.IsEnabled = false;
        SummaryReconciliationButton.IsEnabled = false;
        ReportsExportButton.IsEnabled = false;
        MonthClosingButton.IsEnabled = false;
        OpenLedgerPeriodButton.IsEnabled = true;
        DailyCashOpeningButton.IsEnabled = false;
    }

    /// <summary>
    /// Requires both the session's open-ledger flag and a period id; when either is missing, it
    /// shows the setup instructions and returns false so the caller stops.
    /// </summary>
    private bool EnsureLedgerSelected()
    {
        if (AppSession.HasOpenLedger && AppSession.CurrentLedgerPeriodId.HasValue)
            return true;

        MessageBox.Show(
            "No active ledger exists.\n\n" +
            "Before recording transactions, click 'Start / Open Ledger' and manually confirm the Year, Month, Opening KO Cash Holding Balance and Opening Cash-in-Hand Balance.",
            "Ledger Setup Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        return false;
    }
}
