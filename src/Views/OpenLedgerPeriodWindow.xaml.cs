/*
 * Dialog that starts a monthly working ledger, or reopens the stored one, together with the
 * separate cash wallet tied to it. Picking a month or leaving the year box reloads what is stored
 * for that period, filling the two opening fields and locking them as activity requires.
 * Confirming validates the period and both amounts, then reuses, corrects or creates the
 * LedgerPeriod through LedgerPeriodService, and creates or updates its CashWalletPeriod through
 * CashWalletService. The period's id, year, month and opening balance reach AppSession only after
 * all of that succeeds, and the dialog then closes with a true result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

public partial class OpenLedgerPeriodWindow : Window
{
    private readonly LedgerPeriodService _ledgerPeriodService;
    private readonly CashWalletService _cashWalletService;
    /// <summary>
    /// True only while the constructor fills defaults, so the selection change raised by
    /// SetDefaults does not start a database read; Window_Loaded does the first read instead.
    /// </summary>
    private bool _isInitializing;

    public OpenLedgerPeriodWindow()
    {
        InitializeComponent();

        _ledgerPeriodService = new LedgerPeriodService();
        _cashWalletService = new CashWalletService();
        _isInitializing = true;

        LoadMonths();
        SetDefaults();

        _isInitializing = false;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadExistingLedgerInformationAsync();
    }

    private void LoadMonths()
    {
        // For twelve-month calendars MonthNames ends with an empty entry; dropping blanks keeps
        // list index + 1 equal to the month number used by TryGetSelectedPeriod.
        MonthComboBox.ItemsSource = DateTimeFormatInfo.CurrentInfo.MonthNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    private void SetDefaults()
    {
        DateTime today = DateTime.Today;

        YearTextBox.Text = today.Year.ToString();
        // Months count from 1 and list indexes from 0, so the fourth month selects index 3.
        MonthComboBox.SelectedIndex = today.Month - 1;
        OpeningBalanceTextBox.Text = string.Empty;
        OpeningCashInHandTextBox.Text = string.Empty;
    }

    private async void MonthComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        await LoadExistingLedgerInformationAsync();
    }

    /// <summary>
    /// Reloads on losing focus rather than per keystroke, so half-typed years are not looked up.
    /// </summary>
    private async void YearTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        await LoadExistingLedgerInformationAsync();
    }

    /// <summary>
    /// Fails on non-integer text, on years outside 2000 to 2100 or with no month chosen; year can
    /// hold a parsed value even on false, so callers use the outputs only on true. Example: "2024"
    /// with index 0 gives year 2024, month 1.
    /// </summary>
    private bool TryGetSelectedPeriod(out int year, out int month)
    {
        year = 0;
        month = 0;

        if (!int.TryParse(YearTextBox.Text.Trim(), out year))
        {
            return false;
        }

        if (year < 2000 || year > 2100)
        {
            return false;
        }

        if (MonthComboBox.SelectedIndex < 0)
        {
            return false;
        }

        month = MonthComboBox.SelectedIndex + 1;
        return true;
    }

    /// <summary>
    /// Blank text is rejected explicitly, zero is accepted and negatives fail. Example: "₹0" gives
    /// 0 and true; "-5" parses but returns false.
    /// </summary>
    private static bool TryParseMoney(string? text, out decimal amount)
    {
        amount = 0;

        string normalized = (text ?? string.Empty)
            .Trim()
            .Replace("₹", string.Empty);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        return (decimal.TryParse(
                    normalized,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out amount) ||
                decimal.TryParse(
                    normalized,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out amount)) &&
               amount >= 0;
    }

    /// <summary>
    /// Every branch sets both text boxes and their read-only state, so switching periods never
    /// leaves values or locks from the previous one. Errors go to the status line instead of a
    /// dialog, since this runs from load and selection events.
    /// </summary>
    private async Task LoadExistingLedgerInformationAsync()
    {
        try
        {
            if (!TryGetSelectedPeriod(out int year, out int month))
            {
                OpeningBalanceTextBox.Text = string.Empty;
                OpeningCashInHandTextBox.Text = string.Empty;
                OpeningBalanceTextBox.IsReadOnly = false;
                OpeningCashInHandTextBox.IsReadOnly = false;
                StatusTextBlock.Text = "Enter a valid year and select a month.";
                return;
            }

            LedgerPeriod? existingPeriod = await _ledgerPeriodService.GetPeriodAsync(
                year,
                month);

            // No stored period: the fields stay editable and the status says whether a start is
            // possible, since only one ledger may exist at a time.
            if (existingPeriod == null)
            {
                OpeningBalanceTextBox.Text = string.Empty;
                OpeningCashInHandTextBox.Text = string.Empty;
                OpeningBalanceTextBox.IsReadOnly = false;
                OpeningCashInHandTextBox.IsReadOnly = false;

                bool anyLedgerExists = await _ledgerPeriodService.HasAnyLedgerPeriodAsync();
                StatusTextBlock.Text = anyLedgerExists
                    ? "This month does not exist. Finish/delete the existing working ledger first. After deletion, start the required working month manually."
                    : "No active ledger exists. Enter Year, Month, Opening KO Cash Holding Balance and Opening Cash-in-Hand, then click Start Ledger.";
                return;
            }

            // Banking transactions decide the KO opening lock; the two wallet lookups that follow
            // decide the cash-in-hand field.
            bool hasTransactions = await _ledgerPeriodService.HasTransactionsAsync(
                existingPeriod.Id);

            CashWalletPeriod? cashWalletPeriod =
                await _cashWalletService.GetPeriodAsync(existingPeriod.Id);

            bool cashWalletHasActivity = await _cashWalletService.HasWalletActivityAsync(
                existingPeriod.Id);

            // A period without a wallet shows an empty cash field, which the Start handler rejects
            // until it is filled.
            OpeningCashInHandTextBox.Text =
                cashWalletPeriod?.OpeningCashInHand.ToString(
                    "N2",
                    CultureInfo.CurrentCulture) ?? string.Empty;

            // Cash-in-hand is locked only when a wallet period exists and there is wallet activity
            // (a deposit, withdrawal or wallet entry) or the period is closed; fund transfers and
            // adjustments do not lock it.
            OpeningCashInHandTextBox.IsReadOnly =
                cashWalletPeriod != null &&
                (cashWalletHasActivity || existingPeriod.IsClosed);

            OpeningBalanceTextBox.Text =
                existingPeriod.OpeningBalance.ToString("N2", CultureInfo.CurrentCulture);

            // Locked by any transaction or a closed period, a wider rule than the cash-in-hand
            // lock above.
            OpeningBalanceTextBox.IsReadOnly = hasTransactions || existingPeriod.IsClosed;

            if (existingPeriod.IsClosed)
            {
                StatusTextBlock.Text =
                    "This ledger period already exists and is CLOSED. " +
                    $"Opening KO Cash Holding Balance: ₹{existingPeriod.OpeningBalance:N2}.";
                return;
            }

            if (hasTransactions)
            {
                // Transactions exist but no wallet: the cash field stays editable so the wallet
                // can still be initialised for this ledger.
                StatusTextBlock.Text = cashWalletPeriod == null
                    ? "Existing working ledger found. Banking transactions exist. Enter the initial Opening Cash-in-Hand to initialize the separate Cash Wallet."
                    : "Existing working ledger found. Transactions already exist, so opening balances are locked.";
                return;
            }

            StatusTextBlock.Text =
                "Existing empty working ledger found. Opening KO Cash Holding Balance and Opening Cash-in-Hand may be corrected before activity starts.";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "Unable to read ledger information: " + ex.Message;
        }
    }

    /// <summary>
    /// Checks the period, the opening balance, the cash-in-hand and then the future-month rule
    /// before any database call; the first failure warns and returns without writing anything.
    /// </summary>
    private async void OpenMonthButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryGetSelectedPeriod(out int year, out int month))
            {
                MessageBox.Show(
                    "Please enter a valid year and select a month.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!TryParseMoney(OpeningBalanceTextBox.Text, out decimal openingBalance))
            {
                MessageBox.Show(
                    "Please enter a valid non-negative Opening KO Cash Holding Balance.",
                    "Opening KO Cash Holding Balance",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                OpeningBalanceTextBox.Focus();
                OpeningBalanceTextBox.SelectAll();
                return;
            }

            if (!TryParseMoney(OpeningCashInHandTextBox.Text, out decimal openingCashInHand))
            {
                MessageBox.Show(
                    "Please enter a valid non-negative Opening Cash-in-Hand for the Cash Wallet.",
                    "Opening Cash-in-Hand",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                OpeningCashInHandTextBox.Focus();
                OpeningCashInHandTextBox.SelectAll();
                return;
            }

            // Both are first-of-month values, so the comparison works on whole months and any day
            // of the current month counts as the current month.
            DateTime selectedMonth = new(year, month, 1);
            DateTime currentMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

            // Also applies to stored periods, so a period dated after the current month cannot be
            // reopened here.
            if (selectedMonth > currentMonth)
            {
                MessageBox.Show(
                    $"You cannot start {selectedMonth:MMMM yyyy} yet because that month has not arrived.\n\n" +
                    $"The current month is {currentMonth:MMMM yyyy}.",
                    "Future Ledger Not Allowed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            LedgerPeriod? existingPeriod = await _ledgerPeriodService.GetPeriodAsync(
                year,
                month);

            LedgerPeriod period;

            if (existingPeriod != null)
            {
                bool hasTransactions = await _ledgerPeriodService.HasTransactionsAsync(
                    existingPeriod.Id);

                if (existingPeriod.IsClosed)
                {
                    // Closed/finished ledgers are read-only.
                    period = existingPeriod;
                }
                else if (hasTransactions)
                {
                    // Opening balance cannot be changed after transactions exist.
                    if (openingBalance != existingPeriod.OpeningBalance)
                    {
                        // Reached only when the values differ as decimals; trailing zeros do not
                        // count, so a typed 1250.5 matches a stored 1250.50.
                        MessageBox.Show(
                            "The Opening KO Cash Holding Balance cannot be changed because transactions already exist.\n\n" +
                            $"Stored opening balance: ₹{existingPeriod.OpeningBalance:N2}",
                            "Opening Balance Locked",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    period = existingPeriod;
                }
                else
                {
                    // Empty month: allow correcting the opening before entering transactions.
                    if (openingBalance != existingPeriod.OpeningBalance)
                    {
                        // period becomes the returned record, so the session values set below
                        // carry the corrected opening.
                        period = await _ledgerPeriodService.UpdateOpeningBalanceAsync(
                            existingPeriod.Id,
                            openingBalance);
                    }
                    else
                    {
                        period = existingPeriod;
                    }
                }
            }
            else
            {
                // Normal monthly cycle: start only the current calendar month.
                // The older month should be finished/exported/deleted first.
                if (selectedMonth != currentMonth)
                {
                    MessageBox.Show(
                        $"A new working ledger can be started only for the current calendar month.\n\n" +
                        $"Current month: {currentMonth:MMMM yyyy}\n" +
                        $"Selected month: {selectedMonth:MMMM yyyy}",
                        "Current Month Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Checked after the current-month rule; any stored period, closed or not, blocks
                // creating another.
                if (await _ledgerPeriodService.HasAnyLedgerPeriodAsync())
                {
                    MessageBox.Show(
                        "A working ledger already exists in the database.\n\n" +
                        "Only one working ledger is allowed at a time. Export and permanently delete the existing ledger first. After deletion, return here and manually start the required Year, Month and Opening KO Cash Holding Balance.",
                        "Month Closing Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Yes is the default button; any other answer returns before anything is written.
                MessageBoxResult confirm = MessageBox.Show(
                    $"Start the working ledger with these values?\n\n" +
                    $"Period: {selectedMonth:MMMM yyyy}\n" +
                    $"Opening KO Cash Holding Balance: ₹{openingBalance:N2}\n" +
                    $"Opening Cash-in-Hand (Cash Wallet): ₹{openingCashInHand:N2}\n\n" +
                    "Any later Excel import into this empty ledger must contain exactly the same banking Opening Balance. Cash Wallet opening cash remains separate.",
                    "Confirm Working Ledger",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                period = await _ledgerPeriodService.CreatePeriodAsync(
                    year,
                    month,
                    openingBalance);
            }

            // Runs for reused, corrected and newly created periods alike, so a ledger without a
            // wallet gets one from the entered cash-in-hand.
            CashWalletPeriod? existingWalletPeriod =
                await _cashWalletService.GetPeriodAsync(period.Id);

            if (existingWalletPeriod == null)
            {
                await _cashWalletService.CreatePeriodAsync(period.Id, openingCashInHand);
                // Today's opening is recorded from the month's opening cash-in-hand only when the
                // wallet is first created for the current month, so receipts for today need no
                // separate daily opening entry; an earlier month has no today.
                if (selectedMonth == currentMonth)
                {
                    await _cashWalletService.SetDailyOpeningAsync(
                        period.Id,
                        DateTime.Today,
                        openingCashInHand);
                }
            }
            else if (openingCashInHand != existingWalletPeriod.OpeningCashInHand)
            {
                // An existing wallet changes only when the entered cash-in-hand differs; no daily
                // opening is written on this path.
                await _cashWalletService.UpdateOpeningCashInHandAsync(
                    period.Id,
                    openingCashInHand);
            }

            // Taken from the returned period rather than the inputs, so a reused period keeps its
            // stored year, month and opening balance.
            AppSession.CurrentLedgerPeriodId = period.Id;
            AppSession.CurrentYear = period.Year;
            AppSession.CurrentMonth = period.Month;
            AppSession.OpeningBalance = period.OpeningBalance;

            // A true result tells the caller a ledger is now set in AppSession; an exception lands
            // in the catch, leaving the dialog open and the session unchanged.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Unable to Open Ledger",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes with a false result and leaves AppSession as it was.
        DialogResult = false;
        Close();
    }
}
