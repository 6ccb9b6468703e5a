/*
 * A WPF user control for entering one ledger transaction into the session's open ledger period. On
 * load, InitializeWindowAsync checks that the period is set, found, not closed and not from an
 * earlier month, fills the mode list and sets a default date. It then calls
 * PrepareNextTransactionAsync to show the next serial number and the current balance. Every failed
 * check raises BackRequested so the host can leave the view. Saving validates the date, the daily
 * cash opening, the customer, the mode, the amount and any duplicate journal number, creates the
 * transaction through TransactionService, and switches the balance panel into a "last saved
 * result" state. The _isLoading flag mutes the event handlers while code fills controls, and
 * _showingLastSavedResult with _nextBalanceBeforeAfterSave keeps the saved balances visible until
 * the cashier starts the next entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

// Embedded workspace representation of the standalone Transaction Entry form.
public partial class TransactionEntryWindow : UserControl, IWorkspaceView
{
    /// <summary>
    /// Created once in the constructor and kept for the control's lifetime; all ledger, transaction
    /// and cash-opening data is read and written through these services.
    /// </summary>
    private readonly LedgerPeriodService _ledgerPeriodService;
    private readonly TransactionService _transactionService;
    private readonly BalanceService _balanceService;
    private readonly CashWalletService _cashWalletService;

    /// <summary>
    /// Figure shown in the Balance Before box. PrepareNextTransactionAsync loads it from the
    /// ledger, a save sets it to the saved BalanceBefore, and BeginNextTransactionIfNeeded replaces
    /// it with the carried-forward balance.
    /// </summary>
    private decimal _balanceBefore;
    /// <summary>
    /// True from a successful save until BeginNextTransactionIfNeeded or
    /// PrepareNextTransactionAsync clears it. While it is true, RefreshBalanceDisplay leaves the
    /// Balance After box and its hint as they were saved.
    /// </summary>
    private bool _showingLastSavedResult;
    /// <summary>
    /// Balance After of the last saved transaction, held to become the next Balance Before.
    /// Example: a save with before ₹1,000.00 and after ₹1,500.00 stores 1500 here, and the next
    /// amount keystroke moves it into _balanceBefore.
    /// </summary>
    private decimal _nextBalanceBeforeAfterSave;
    /// <summary>
    /// True while code, not the cashier, fills or clears controls. The SelectionChanged,
    /// TextChanged and focus handlers return early while it is set, so programmatic changes never
    /// start the next transaction or reopen the drop-down.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Raised when a ledger check fails, when setup throws, or when Close is pressed; the host
    /// decides what going back means.
    /// </summary>
    public event EventHandler? BackRequested;

    private void RequestBack()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    public TransactionEntryWindow()
    {
        InitializeComponent();

        _ledgerPeriodService = new LedgerPeriodService();
        _transactionService = new TransactionService();
        _balanceService = new BalanceService();
        _cashWalletService = new CashWalletService();
    }

    /// <summary>
    /// Must be async void because it is a routed event handler. InitializeWindowAsync wraps all of
    /// its work in a try/catch that shows the error and requests back.
    /// </summary>
    private async void Window_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        await InitializeWindowAsync();
    }

    /// <summary>
    /// Runs the entry gates in a fixed order. Each failing gate shows a message, requests back and
    /// returns, so no later step, including loading modes and balances, runs for a rejected period.
    /// </summary>
    private async Task InitializeWindowAsync()
    {
        try
        {
            // Both values are checked because the lookup below uses CurrentYear and CurrentMonth,
            // while PrepareNextTransactionAsync and saving use CurrentLedgerPeriodId.Value.
            if (!AppSession.HasOpenLedger ||
                AppSession.CurrentLedgerPeriodId == null)
            {
                MessageBox.Show(
                    "Please open a ledger period first.",
                    "Ledger Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                RequestBack();
                return;
            }

            // Looked up by the session's year and month, not by the id checked above.
            var ledgerPeriod =
                await _ledgerPeriodService.GetPeriodAsync(
                    AppSession.CurrentYear,
                    AppSession.CurrentMonth);

            if (ledgerPeriod == null)
            {
                MessageBox.Show(
                    "The selected ledger period could not be found.",
                    "Ledger Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                RequestBack();
                return;
            }

            if (ledgerPeriod.IsClosed)
            {
                MessageBox.Show(
                    "This ledger period is closed. New transactions cannot be entered.",
                    "Ledger Closed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                RequestBack();
                return;
            }

            // Both dates are moved to the first of their month, so the comparison ignores the day.
            // A ledger for any month before today's month compares as earlier and is locked; the
            // current month or a later one passes.
            var today = DateTime.Today;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);
            var ledgerMonthStart = new DateTime(ledgerPeriod.Year, ledgerPeriod.Month, 1);

            // New transactions are only allowed in the current calendar month.
            // A ledger that belongs to an earlier month must be exported and
            // permanently deleted before fresh entry becomes available.
            if (ledgerMonthStart < currentMonthStart)
            {
                MessageBox.Show(
                    $"{ledgerMonthStart:MMMM yyyy} is a previous-month ledger.\n\n" +
                    "New transaction entry is locked until the required Excel/PDF export and permanent deletion are completed.",
                    "Previous Month Deletion Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                RequestBack();
                return;
            }

            // The header shows the ledger's month and year in the current culture's month name.
            PeriodTextBlock.Text =
                new DateTime(
                        ledgerPeriod.Year,
                        ledgerPeriod.Month,
                        1)
                    .ToString("MMMM yyyy");

            // Modes must load before PrepareNextTransactionAsync, which shows the mode prompt
            // against an unselected box.
            await LoadTransactionModesAsync();

            SetDefaultTransactionDate();

            // Passing false clears no inputs here; only the serial number, balances and prompt are
            // set.
            await PrepareNextTransactionAsync(
                clearEntryFields: false);
        }
        catch (Exception ex)
        {
            // Any exception during setup, including a service failure, is shown, and the control
            // asks to be closed instead of staying partly initialised.
            MessageBox.Show(
                ex.Message,
                "Transaction Entry Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            RequestBack();
        }
    }

    private async Task LoadTransactionModesAsync()
    {
        // Set so that replacing ItemsSource and resetting SelectedIndex do not reach the
        // SelectionChanged logic.
        _isLoading = true;

        try
        {
            var transactionModes =
                await _transactionService
                    .GetActiveTransactionModesAsync();

            // The Transaction Mode box is deliberately editable as well as
            // selectable. A cashier can type a known mode code directly, and
            // saving resolves the exact code to its configured mode profile.
            TransactionModeComboBox.ItemsSource =
                transactionModes;

            // -1 leaves no mode chosen, so the cashier must pick or type one for each entry.
            TransactionModeComboBox.SelectedIndex =
                -1;
        }
        finally
        {
            // Reset in finally so the handlers work again even if loading modes throws.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Uses today when today falls in the session month, otherwise the first day of the session
    /// month, so the default date always passes the month check in SaveTransactionButton_Click.
    /// </summary>
    private void SetDefaultTransactionDate()
    {
        var today = DateTime.Today;

        if (today.Year == AppSession.CurrentYear &&
            today.Month == AppSession.CurrentMonth)
        {
            TransactionDatePicker.SelectedDate = today;
            return;
        }

        TransactionDatePicker.SelectedDate =
            new DateTime(
                AppSession.CurrentYear,
                AppSession.CurrentMonth,
                1);
    }

    /// <summary>
    /// Reloads the serial number and balance from the ledger and resets the balance panel to the
    /// before-save state; with clearEntryFields true it also empties the inputs and the mode. It
    /// does nothing when no ledger period id is set.
    /// </summary>
    private async Task PrepareNextTransactionAsync(
        bool clearEntryFields)
    {
        if (AppSession.CurrentLedgerPeriodId == null)
        {
            return;
        }

        _isLoading = true;

        try
        {
            var ledgerPeriodId =
                AppSession.CurrentLedgerPeriodId.Value;

            // Both values come from the ledger service, so they reflect saved data rather than
            // figures cached in this control.
            var nextSerialNumber =
                await _ledgerPeriodService
                    .GetNextSerialNumberAsync(ledgerPeriodId);

            _balanceBefore =
                await _ledgerPeriodService
                    .GetCurrentBalanceAsync(ledgerPeriodId);

            _showingLastSavedResult =
                false;

            // Keeps the carry-forward value equal to the freshly loaded balance, so a later
            // BeginNextTransactionIfNeeded cannot bring back an older figure.
            _nextBalanceBeforeAfterSave =
                _balanceBefore;

            SerialNumberDisplayTextBlock.Text =
                nextSerialNumber.ToString();

            // N2 formats with the current culture's separators and two decimals, e.g. 12345.5 is
            // shown as ₹12,345.50 under an en-US culture.
            BalanceBeforeDisplayTextBlock.Text =
                $"₹{_balanceBefore:N2}";

            BalanceAfterDisplayTextBlock.Text =
                "—";

            BalanceAfterHintTextBlock.Text =
                "Balance After will display after SAVE TRANSACTION";

            if (clearEntryFields)
            {
                CustomerNameTextBox.Clear();
                ParticularsTextBox.Clear();
                AmountTextBox.Clear();
                JournalNumberTextBox.Clear();
                NotesTextBox.Clear();

                TransactionModeComboBox.SelectedIndex =
                    -1;
            }

            // The mode prompt is reset even when fields are kept, which also stops any running
            // effect animation.
            ShowModeSelectionPrompt();
        }
        finally
        {
            _isLoading = false;
        }

        // Runs after _isLoading is cleared; because _showingLastSavedResult is now false it
        // rewrites Balance Before and the dash placeholder.
        RefreshBalanceDisplay();

        CustomerNameTextBox.Focus();
    }

    /// <summary>
    /// A mode pick by the cashier ends any saved-result view, then redraws the effect panel and the
    /// balance boxes for the new mode.
    /// </summary>
    private void TransactionModeComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // Must run before RefreshBalanceDisplay. Otherwise RefreshBalanceDisplay would see
        // _showingLastSavedResult still true and keep showing the old saved values.
        BeginNextTransactionIfNeeded();

        // Runs after the next transaction has begun, so the effect panel describes the mode now
        // chosen.
        UpdateCashEffectDescription();

        RefreshBalanceDisplay();
    }

    /// <summary>
    /// Opens the drop-down as soon as the box gets keyboard focus, including focus set from code
    /// when the save path sends the cashier back to the mode box.
    /// </summary>
    private void TransactionModeComboBox_GotKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        TransactionModeComboBox.IsDropDownOpen = true;
    }

    /// <summary>
    /// When focus leaves the box, typed text that matches a mode code is turned into a real
    /// selection before the panel and balances are redrawn.
    /// </summary>
    private void TransactionModeComboBox_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // Cashiers may type "R", "WFA", etc. When the typed text exactly
        // matches an available code, make it the active mode immediately.
        SelectExactTypedTransactionModeIfAvailable();

        UpdateCashEffectDescription();

        RefreshBalanceDisplay();
    }

    /// <summary>
    /// Acts only when no item is selected and the trimmed text is not blank. It compares the text
    /// to each loaded mode's Code without regard to case and selects the first match. Example: "
    /// wfa " trims to "wfa" and matches a mode coded "WFA". Setting SelectedItem raises
    /// SelectionChanged, which also begins the next transaction.
    /// </summary>
    private void SelectExactTypedTransactionModeIfAvailable()
    {
        if (TransactionModeComboBox.SelectedItem is
            TransactionMode)
        {
            return;
        }

        var typedCode =
            (TransactionModeComboBox.Text ?? string.Empty)
            .Trim();

        if (string.IsNullOrWhiteSpace(typedCode))
        {
            return;
        }

        var exactMatch =
            TransactionModeComboBox.Items
                .OfType<TransactionMode>()
                .FirstOrDefault(
                    x => string.Equals(
                        x.Code,
                        typedCode,
                        StringComparison.OrdinalIgnoreCase));

        if (exactMatch == null)
        {
            return;
        }

        TransactionModeComboBox.SelectedItem =
            exactMatch;
    }

    /// <summary>
    /// Uses the same matching as SelectExactTypedTransactionModeIfAvailable but only returns the
    /// mode. The result is null when nothing is selected, the text is blank, or no code matches.
    /// The effect panel and the save path both rely on it, so a typed code is accepted without a
    /// drop-down pick.
    /// </summary>
    private TransactionMode? GetSelectedOrTypedTransactionMode()
    {
        if (TransactionModeComboBox.SelectedItem is
            TransactionMode selectedMode)
        {
            return selectedMode;
        }

        var typedCode =
            (TransactionModeComboBox.Text ?? string.Empty)
            .Trim();

        if (string.IsNullOrWhiteSpace(typedCode))
        {
            return null;
        }

        return
            TransactionModeComboBox.Items
                .OfType<TransactionMode>()
                .FirstOrDefault(
                    x => string.Equals(
                        x.Code,
                        typedCode,
                        StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Typing an amount after a save ends the saved-result view and moves the carried-forward
    /// balance into Balance Before.
    /// </summary>
    private void AmountTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        BeginNextTransactionIfNeeded();

        RefreshBalanceDisplay();
    }

    /// <summary>
    /// Shows either the prompt or the effect panel. When no mode resolves, the prompt asks for a
    /// valid mode if the box holds any text, and for a plain selection if it is empty.
    /// </summary>
    private void UpdateCashEffectDescription()
    {
        var selectedMode =
            GetSelectedOrTypedTransactionMode();

        if (selectedMode == null)
        {
            ShowModeSelectionPrompt(
                !string.IsNullOrWhiteSpace(
                    TransactionModeComboBox.Text));

            return;
        }

        // The highlighted effect panel is diagnostic only. It does not
        // replace or change the persisted ledger columns that remain the
        // source of truth for Excel/PDF export and future audits.
        ModePromptTextBlock.Visibility =
            Visibility.Collapsed;

        CashEffectTextBlock.Visibility =
            Visibility.Visible;

        // Withdrawal, Deposit and FundTransfer each have fixed wording. Adjustment depends on
        // CashEffect: -1 reads as a decrease, 1 as an increase, and any other value as no change.
        // Categories not listed fall to the generic line.
        CashEffectTextBlock.Text =
            selectedMode.Category switch
            {
                TransactionCategory.Withdrawal =>
                    "WITHDRAWAL TRANSACTION\n" +
                    "KO CASH HOLDING BALANCE: INCREASES (+ Amount)\n" +
                    "LIVE CASH WALLET BALANCE: DECREASES (- Amount)",

                TransactionCategory.Deposit =>
                    "DEPOSIT TRANSACTION\n" +
                    "KO CASH HOLDING BALANCE: DECREASES (- Amount)\n" +
                    "LIVE CASH WALLET BALANCE: INCREASES (+ Amount)",

                TransactionCategory.FundTransfer =>
                    "FUND TRANSFER TRANSACTION\n" +
                    "KO CASH HOLDING BALANCE: REMAINS SAME\n" +
                    "LIVE CASH WALLET BALANCE: REMAINS SAME",

                TransactionCategory.Adjustment => selectedMode.CashEffect switch
                {
                    -1 =>
                        "ADJUSTMENT TRANSACTION\n" +
                        "KO CASH HOLDING BALANCE: DECREASES (- Amount)\n" +
                        "LIVE CASH WALLET BALANCE: REMAINS SAME",

                    1 =>
                        "ADJUSTMENT TRANSACTION\n" +
                        "KO CASH HOLDING BALANCE: INCREASES (+ Amount)\n" +
                        "LIVE CASH WALLET BALANCE: REMAINS SAME",

                    _ =>
                        "ADJUSTMENT TRANSACTION\n" +
                        "KO CASH HOLDING BALANCE: REMAINS SAME\n" +
                        "LIVE CASH WALLET BALANCE: REMAINS SAME"
                },

                _ =>
                    "SELECTED MODE EFFECT COULD NOT BE DETERMINED"
            };

        // Colours and the pulse are applied on every call, so reselecting a mode restarts the
        // animation.
        ApplyModeEffectColours(selectedMode);
        StartModeEffectAnimation();
    }

    /// <summary>
    /// Stops the pulse first so the prompt stays static at full opacity and scale. The default
    /// false gives the neutral wording.
    /// </summary>
    private void ShowModeSelectionPrompt(
        bool invalidTypedValue = false)
    {
        StopModeEffectAnimation();

        ModePromptTextBlock.Visibility =
            Visibility.Visible;

        ModePromptTextBlock.Text =
            invalidTypedValue
                ? "Select a valid Transaction Mode"
                : "Select a Transaction Mode";

        CashEffectTextBlock.Visibility =
            Visibility.Collapsed;

        // New brushes replace whatever category colours ApplyModeEffectColours set last.
        ModeEffectBorder.Background =
            new SolidColorBrush(
                Color.FromRgb(255, 247, 252));

        ModeEffectBorder.BorderBrush =
            new SolidColorBrush(
                Color.FromRgb(243, 166, 208));

        ModePromptTextBlock.Foreground =
            new SolidColorBrush(
                Color.FromRgb(219, 39, 119));
    }

    /// <summary>
    /// Picks a surface, border and text colour by category from three switches with the same cases;
    /// any category not listed gets the default arm of each switch.
    /// </summary>
    private void ApplyModeEffectColours(
        TransactionMode mode)
    {
        var surfaceColour = mode.Category switch
        {
            TransactionCategory.Withdrawal =>
                Color.FromRgb(255, 241, 242),

            TransactionCategory.Deposit =>
                Color.FromRgb(236, 253, 245),

            TransactionCategory.FundTransfer =>
                Color.FromRgb(238, 242, 255),

            TransactionCategory.Adjustment =>
                Color.FromRgb(255, 247, 237),

            _ =>
                Color.FromRgb(250, 245, 255)
        };

        var borderColour = mode.Category switch
        {
            TransactionCategory.Withdrawal =>
                Color.FromRgb(244, 63, 94),

            TransactionCategory.Deposit =>
                Color.FromRgb(16, 185, 129),

            TransactionCategory.FundTransfer =>
                Color.FromRgb(99, 102, 241),

            TransactionCategory.Adjustment =>
                Color.FromRgb(249, 115, 22),

            _ =>
                Color.FromRgb(168, 85, 247)
        };

        var textColour = mode.Category switch
        {
            TransactionCategory.Withdrawal =>
                Color.FromRgb(225, 29, 72),

            TransactionCategory.Deposit =>
                Color.FromRgb(4, 120, 87),

            TransactionCategory.FundTransfer =>
                Color.FromRgb(67, 56, 202),

            TransactionCategory.Adjustment =>
                Color.FromRgb(194, 65, 12),

            _ =>
                Color.FromRgb(126, 34, 206)
        };

        ModeEffectBorder.Background =
            new SolidColorBrush(surfaceColour);

        ModeEffectBorder.BorderBrush =
            new SolidColorBrush(borderColour);

        CashEffectTextBlock.Foreground =
            new SolidColorBrush(textColour);
    }

    /// <summary>
    /// Stops the current pulse first so each call restarts from full opacity and scale. Each
    /// animation runs 620 ms toward 52% opacity and 104.5% scale, then reverses, so one full pulse
    /// takes 1240 ms. It repeats until StopModeEffectAnimation runs.
    /// </summary>
    private void StartModeEffectAnimation()
    {
        StopModeEffectAnimation();

        var opacityAnimation =
            new DoubleAnimation
            {
                From = 1.00,
                To = 0.52,
                Duration = TimeSpan.FromMilliseconds(620),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

        var scaleXAnimation =
            new DoubleAnimation
            {
                From = 1.00,
                To = 1.045,
                Duration = TimeSpan.FromMilliseconds(620),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

        var scaleYAnimation =
            new DoubleAnimation
            {
                From = 1.00,
                To = 1.045,
                Duration = TimeSpan.FromMilliseconds(620),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

        ModeEffectBorder.BeginAnimation(
            OpacityProperty,
            opacityAnimation);

        ModeEffectScaleTransform.BeginAnimation(
            ScaleTransform.ScaleXProperty,
            scaleXAnimation);

        ModeEffectScaleTransform.BeginAnimation(
            ScaleTransform.ScaleYProperty,
            scaleYAnimation);
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the running animation so each property falls back to
    /// its base value; the assignments below then set those base values to 1.
    /// </summary>
    private void StopModeEffectAnimation()
    {
        ModeEffectBorder.BeginAnimation(
            OpacityProperty,
            null);

        ModeEffectScaleTransform.BeginAnimation(
            ScaleTransform.ScaleXProperty,
            null);

        ModeEffectScaleTransform.BeginAnimation(
            ScaleTransform.ScaleYProperty,
            null);

        ModeEffectBorder.Opacity = 1;
        ModeEffectScaleTransform.ScaleX = 1;
        ModeEffectScaleTransform.ScaleY = 1;
    }

    /// <summary>
    /// Does anything only right after a save. It moves the saved Balance After into Balance Before,
    /// clears the after box and marks the next transaction as begun. Mode and amount changes call
    /// it before RefreshBalanceDisplay.
    /// </summary>
    private void BeginNextTransactionIfNeeded()
    {
        if (!_showingLastSavedResult)
        {
            return;
        }

        _balanceBefore =
            _nextBalanceBeforeAfterSave;

        _showingLastSavedResult =
            false;

        BalanceBeforeDisplayTextBlock.Text =
            $"₹{_balanceBefore:N2}";

        BalanceAfterDisplayTextBlock.Text =
            "—";

        BalanceAfterHintTextBlock.Text =
            "Balance After will display after SAVE TRANSACTION";
    }

    /// <summary>
    /// Always rewrites Balance Before from _balanceBefore; the after box is reset only when no
    /// saved result is being shown.
    /// </summary>
    private void RefreshBalanceDisplay()
    {
        BalanceBeforeDisplayTextBlock.Text =
            $"₹{_balanceBefore:N2}";

        // If the last save result is being shown, preserve all three boxes
        // exactly as saved until the cashier changes Mode or starts the next
        // transaction. This avoids visual confusion while typing.
        if (_showingLastSavedResult)
        {
            return;
        }

        BalanceAfterDisplayTextBlock.Text =
            "—";

        BalanceAfterHintTextBlock.Text =
            "Balance After will display after SAVE TRANSACTION";
    }

    /// <summary>
    /// Called only after a successful create. All changes happen under _isLoading, because clearing
    /// AmountTextBox and resetting the mode would otherwise raise handlers that call
    /// BeginNextTransactionIfNeeded and wipe the saved result straight away.
    /// </summary>
    private async Task ShowSavedTransactionResultAsync(
        Transaction savedTransaction)
    {
        if (AppSession.CurrentLedgerPeriodId == null)
        {
            return;
        }

        _isLoading = true;

        try
        {
            _balanceBefore =
                savedTransaction.BalanceBefore;

            _nextBalanceBeforeAfterSave =
                savedTransaction.BalanceAfter;

            _showingLastSavedResult =
                true;

            BalanceBeforeDisplayTextBlock.Text =
                $"₹{savedTransaction.BalanceBefore:N2}";

            BalanceAfterDisplayTextBlock.Text =
                $"₹{savedTransaction.BalanceAfter:N2}";

            BalanceAfterHintTextBlock.Text =
                $"Saved Transaction #{savedTransaction.SerialNumber} final balance";

            // The serial number is fetched again from the ledger after the save, rather than
            // computed from the saved one.
            var nextSerialNumber =
                await _ledgerPeriodService
                    .GetNextSerialNumberAsync(
                        AppSession.CurrentLedgerPeriodId.Value);

            SerialNumberDisplayTextBlock.Text =
                nextSerialNumber.ToString();

            CustomerNameTextBox.Clear();
            ParticularsTextBox.Clear();
            AmountTextBox.Clear();
            JournalNumberTextBox.Clear();
            NotesTextBox.Clear();

            TransactionModeComboBox.SelectedIndex =
                -1;

            ShowModeSelectionPrompt();
        }
        finally
        {
            _isLoading = false;
        }

        CustomerNameTextBox.Focus();
    }

    /// <summary>
    /// Validates inputs in order, stopping at the first failure with the focus on the field
    /// concerned, then saves. Any exception is shown in the catch, and the button is turned back on
    /// in finally.
    /// </summary>
    private async void SaveTransactionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // Disabled from the first check to block a second click during the awaited lookups
            // and the save. The finally block turns it back on after every path, including the
            // early returns below.
            SaveTransactionButton.IsEnabled =
                false;

            if (AppSession.CurrentLedgerPeriodId == null)
            {
                MessageBox.Show(
                    "No ledger period is currently open.",
                    "Ledger Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (TransactionDatePicker.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select the transaction date.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TransactionDatePicker.Focus();

                return;
            }

            // .Date drops any time part, so only the calendar day is checked and saved.
            var transactionDate =
                TransactionDatePicker.SelectedDate.Value.Date;

            // The date must fall in the session's year and month. The default from
            // SetDefaultTransactionDate always passes, but a date picked by hand can fail here.
            if (transactionDate.Year !=
                    AppSession.CurrentYear ||
                transactionDate.Month !=
                    AppSession.CurrentMonth)
            {
                MessageBox.Show(
                    $"The transaction date must be within {new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, 1):MMMM yyyy}.",
                    "Invalid Transaction Date",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TransactionDatePicker.Focus();

                return;
            }

            // Checked before the customer, mode and amount, so a missing opening sends the cashier
            // to the opening dialog first. A false result stops the save and leaves the inputs as
            // typed.
            if (!await EnsureDailyOpeningForTransactionDateAsync(
                    transactionDate))
            {
                return;
            }

            var customerName =
                CustomerNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(customerName))
            {
                MessageBox.Show(
                    "Please enter the customer name.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CustomerNameTextBox.Focus();

                return;
            }

            // A typed exact code is accepted the same way as a drop-down pick.
            var transactionMode =
                GetSelectedOrTypedTransactionMode();

            if (transactionMode == null)
            {
                MessageBox.Show(
                    "Please select a valid Instrument / Mode.\n\nYou may also type or paste the exact mode code into the box.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TransactionModeComboBox.Focus();
                TransactionModeComboBox.IsDropDownOpen = true;

                return;
            }

            // Select the resolved mode in the box before saving.
            TransactionModeComboBox.SelectedItem =
                transactionMode;

            // See TryParseMoney; a blank or unparseable amount is rejected here.
            if (!TryParseMoney(
                    AmountTextBox.Text,
                    out var amount))
            {
                MessageBox.Show(
                    "Please enter a valid transaction amount.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                AmountTextBox.Focus();

                return;
            }

            // Zero and negative amounts parse successfully, so they are rejected separately here.
            if (amount <= 0)
            {
                MessageBox.Show(
                    "Transaction amount must be greater than zero.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                AmountTextBox.Focus();

                return;
            }

            var journalNumber =
                JournalNumberTextBox.Text.Trim();

            // Only non-empty journal numbers are checked against the current period. The cashier
            // may still choose Yes to save a duplicate; any other answer returns focus to the
            // journal box with its text selected.
            if (!string.IsNullOrWhiteSpace(journalNumber))
            {
                var duplicate =
                    await _transactionService
                        .FindDuplicateJournalAsync(
                            AppSession
                                .CurrentLedgerPeriodId
                                .Value,
                            journalNumber,
                            null);

                if (duplicate != null)
                {
                    // Shows "-" when the duplicate has no mode loaded.
                    var duplicateMode =
                        duplicate.TransactionMode?.Code
                        ?? "-";

                    var proceedResult =
                        MessageBox.Show(
                            $"Journal number " +
                            $"'{journalNumber}' " +
                            $"already exists.\n\n" +

                            $"Existing Transaction:\n" +
                            $"Serial No.: " +
                            $"{duplicate.SerialNumber}\n" +

                            $"Date: " +
                            $"{duplicate.TransactionDate:dd-MM-yyyy}\n" +

                            $"Customer: " +
                            $"{duplicate.CustomerName}\n" +

                            $"Mode: " +
                            $"{duplicateMode}\n" +

                            $"Amount: " +
                            $"₹{duplicate.Amount:N2}\n\n" +

                            $"Do you still want to save " +
                            $"this transaction?",

                            "Duplicate Journal Number",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                    if (proceedResult !=
                        MessageBoxResult.Yes)
                    {
                        JournalNumberTextBox.Focus();

                        JournalNumberTextBox.SelectAll();

                        return;
                    }
                }
            }

            StatusTextBlock.Text =
                "Saving transaction...";

            // Customer name and journal number are sent trimmed, while particulars and notes are
            // sent exactly as typed. The last argument is the same fixed text for every new entry.
            var savedTransaction =
                await _transactionService
                    .CreateTransactionAsync(
                        AppSession
                            .CurrentLedgerPeriodId
                            .Value,

                        transactionDate,

                        customerName,

                        ParticularsTextBox.Text,

                        transactionMode.Id,

                        amount,

                        journalNumber,

                        NotesTextBox.Text,

                        "Transaction created");

            StatusTextBlock.Text =
                $"Transaction #{savedTransaction.SerialNumber} " +
                $"saved successfully. " +
                $"Balance After: " +
                $"₹{savedTransaction.BalanceAfter:N2}";

            // The mode code comes from the mode resolved in this method, not from the saved
            // transaction.
            LastSavedTransactionTextBlock.Text =
                $"#{savedTransaction.SerialNumber}  |  " +
                $"{savedTransaction.TransactionDate:dd-MM-yyyy}  |  " +
                $"{savedTransaction.CustomerName}  |  " +
                $"{transactionMode.Code}  |  " +
                $"₹{savedTransaction.Amount:N2}  |  " +
                $"Balance After ₹" +
                $"{savedTransaction.BalanceAfter:N2}";

            // Runs only after the create succeeds, so a failed save keeps every input for another
            // attempt.
            await ShowSavedTransactionResultAsync(savedTransaction);
        }
        catch (Exception ex)
        {
            // Reached for any exception from a lookup or the save; the inputs and the balance
            // panel are left unchanged.
            StatusTextBlock.Text =
                "Transaction could not be saved.";

            MessageBox.Show(
                ex.Message,
                "Save Transaction Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveTransactionButton.IsEnabled =
                true;
        }
    }

    /// <summary>
    /// Returns true when an opening already exists for the date. Otherwise it warns the cashier and
    /// opens the opening dialog modally, owned by the window that hosts this control, and returns
    /// true only if that dialog reports it saved. The entry fields here stay untouched while the
    /// dialog is open.
    /// </summary>
    private async Task<bool> EnsureDailyOpeningForTransactionDateAsync(
        DateTime transactionDate)
    {
        if (AppSession.CurrentLedgerPeriodId == null)
        {
            return false;
        }

        var ledgerPeriodId =
            AppSession.CurrentLedgerPeriodId.Value;

        var hasOpening =
            await _cashWalletService.HasDailyOpeningAsync(
                ledgerPeriodId,
                transactionDate);

        if (hasOpening)
        {
            return true;
        }

        MessageBox.Show(
            $"Manual Opening Cash-in-Hand is required for " +
            $"{transactionDate:dd-MM-yyyy} before saving any " +
            $"Banking transaction for that day.",
            "Daily Opening Cash Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Banking transactions cannot be saved before Cash-in-Hand. Route the
        // cashier to the Opening Posting gateway without losing the journal
        // details already entered here.
        var openingWindow =
            new DailyCashOpeningWindow(
                ledgerPeriodId,
                transactionDate)
            {
                Owner = Window.GetWindow(this)
            };

        var openingSaved =
            openingWindow.ShowDialog();

        // ShowDialog returns bool?, so both false and null (closed without a result) count as not
        // saved.
        return openingSaved == true;
    }

    /// <summary>
    /// Tries the current culture first and the invariant culture second. NumberStyles.Number allows
    /// surrounding spaces, a sign, thousands separators and a decimal point, so " 1,500.00 " parses
    /// as 1500.00 under the invariant culture. Null or blank text makes both attempts return false.
    /// Negative values parse, and the caller rejects them.
    /// </summary>
    private static bool TryParseMoney(
        string text,
        out decimal value)
    {
        if (decimal.TryParse(
                text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture,
                out value))
        {
            return true;
        }

        return decimal.TryParse(
            text,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Close only raises BackRequested; nothing typed is saved.
    /// </summary>
    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        RequestBack();
    }
}
