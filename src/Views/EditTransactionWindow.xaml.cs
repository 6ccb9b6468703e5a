/*
 * A dialog for editing one existing ledger transaction found by id. Loading fetches the
 * transaction and refuses missing or voided ones. It fills the mode list and fields while
 * _isLoading stops the change handlers from reacting, then draws a balance preview. Changing the
 * mode or amount recomputes the preview from the stored balance-before through BalanceService, for
 * display only. Save validates date, customer, mode and amount in that order. It offers a Yes/No
 * override for a duplicate journal number and asks for confirmation. It then calls
 * UpdateTransactionAsync and closes with DialogResult true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views
{
    public partial class EditTransactionWindow : Window
    {
        private readonly long _transactionId;
        private readonly TransactionService _transactionService;
        private readonly BalanceService _balanceService;

        private Transaction? _transaction;
        /// <summary>
        /// Copied from the stored transaction once; changing the date picker does not update it, so
        /// the preview always starts from this value.
        /// </summary>
        private decimal _balanceBefore;
        /// <summary>
        /// Setting ItemsSource, SelectedItem and AmountTextBox.Text during loading raises
        /// SelectionChanged and TextChanged before all fields are filled; both handlers return
        /// early while this is true.
        /// </summary>
        private bool _isLoading;

        public EditTransactionWindow(long transactionId)
        {
            InitializeComponent();

            _transactionId = transactionId;
            _transactionService = new TransactionService();
            _balanceService = new BalanceService();
        }

        private async void Window_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            await LoadTransactionAsync();
        }

        private async Task LoadTransactionAsync()
        {
            try
            {
                _isLoading = true;
                _transaction =
                    await _transactionService.GetTransactionByIdAsync(_transactionId);

                if (_transaction == null)
                {
                    MessageBox.Show(
                        "Transaction was not found.",
                        "Transaction Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // The return skips the preview at the end of the method, while the finally
                    // still clears _isLoading.
                    Close();
                    return;
                }

                if (_transaction.IsDeleted)
                {
                    MessageBox.Show(
                        "This transaction has already been voided.",
                        "Transaction Voided",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    Close();
                    return;
                }

                var modes =
                    await _transactionService.GetActiveTransactionModesAsync();

                TransactionModeComboBox.ItemsSource = modes;

                // If the stored mode is not among the active modes, this is null, so the combo
                // stays empty, the cash-effect text asks for a mode and Save refuses until one is
                // chosen.
                var selectedMode = modes.FirstOrDefault(
                    x => x.Id == _transaction.TransactionModeId);

                TransactionModeComboBox.SelectedItem = selectedMode;

                TransactionDatePicker.SelectedDate =
                    _transaction.TransactionDate;

                CustomerNameTextBox.Text =
                    _transaction.CustomerName;

                ParticularsTextBox.Text =
                    _transaction.Particulars;

                // Written with "0.00" in the current culture, without group separators, so
                // TryParseMoney reads it back in that culture.
                AmountTextBox.Text =
                    _transaction.Amount.ToString(
                        "0.00",
                        CultureInfo.CurrentCulture);

                JournalNumberTextBox.Text =
                    _transaction.JournalNumber;

                NotesTextBox.Text =
                    _transaction.Notes;

                _balanceBefore =
                    _transaction.BalanceBefore;

                SerialNumberTextBlock.Text =
                    _transaction.SerialNumber.ToString();

                BalanceBeforeTextBlock.Text =
                    $"₹{_balanceBefore:N2}";

                BalanceAfterTextBlock.Text =
                    $"₹{_transaction.BalanceAfter:N2}";

                var period = _transaction.LedgerPeriod;

                // Builds the first day of the period's month only to format its month name and
                // year; without a period the text is empty.
                var periodText = period != null
                    ? new DateTime(period.Year, period.Month, 1)
                        .ToString("MMMM yyyy")
                    : string.Empty;

                // For serial 17 this reads "Transaction #17 • " plus the month text, or just
                // "Transaction #17" when there is no period.
                TransactionInfoTextBlock.Text =
                    $"Transaction #{_transaction.SerialNumber}" +
                    (string.IsNullOrWhiteSpace(periodText)
                        ? string.Empty
                        : " • " + periodText);

                UpdateCashEffectDescription();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Edit Transaction Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // After this Close, control falls through the finally and still reaches the
                // preview call below.
                Close();
            }
            finally
            {
                _isLoading = false;
            }

            // Runs after the finally, so _isLoading is already false, and the preview reflects the
            // mode and amount just filled in.
            RecalculatePreview();
        }

        private void TransactionModeComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while fields are being filled.
            if (_isLoading)
            {
                return;
            }

            UpdateCashEffectDescription();
            RecalculatePreview();
        }

        private void AmountTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            RecalculatePreview();
        }

        /// <summary>
        /// Maps CashEffect -1, 0 and 1 to text; any other value is shown as its raw number.
        /// </summary>
        private void UpdateCashEffectDescription()
        {
            var mode = TransactionModeComboBox.SelectedItem as TransactionMode;

            if (mode == null)
            {
                CashEffectTextBlock.Text =
                    "Select a transaction mode.";

                return;
            }

            CashEffectTextBlock.Text = mode.CashEffect switch
            {
                -1 => "Cash / running balance decreases",
                0 => "No effect on running balance",
                1 => "Cash / running balance increases",
                _ => $"Balance effect: {mode.CashEffect}"
            };
        }

        /// <summary>
        /// The after-balance is reset to balance-before first, so every early return (no mode,
        /// unparseable amount, amount of zero or less) and any exception from CalculateBalanceAfter
        /// leave the preview showing no change.
        /// </summary>
        private void RecalculatePreview()
        {
            BalanceAfterTextBlock.Text =
                $"₹{_balanceBefore:N2}";

            var mode =
                TransactionModeComboBox.SelectedItem as TransactionMode;

            if (mode == null)
            {
                return;
            }

            if (!TryParseMoney(
                    AmountTextBox.Text,
                    out decimal amount))
            {
                return;
            }

            // Same rule as Save, which refuses amounts of zero or less.
            if (amount <= 0)
            {
                return;
            }

            try
            {
                // For example, with balance-before 1,000.00, amount 250 and a mode the service
                // applies as a decrease, the preview would show ₹750.00; the rule itself lives in
                // BalanceService.
                decimal balanceAfter =
                    _balanceService.CalculateBalanceAfter(
                        _balanceBefore,
                        amount,
                        mode);

                BalanceAfterTextBlock.Text =
                    $"₹{balanceAfter:N2}";
            }
            catch
            {
                BalanceAfterTextBlock.Text =
                    $"₹{_balanceBefore:N2}";
            }
        }

        private async void SaveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                // Null only when loading failed; the click then does nothing.
                if (_transaction == null)
                {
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

                // The trimmed name is both checked and saved; Particulars and Notes are passed as
                // typed.
                string customerName = CustomerNameTextBox.Text.Trim();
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

                var transactionMode =
                    TransactionModeComboBox.SelectedItem as TransactionMode;

                if (transactionMode == null)
                {
                    MessageBox.Show(
                        "Please select a transaction mode.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    TransactionModeComboBox.Focus();
                    return;
                }

                if (!TryParseMoney(
                        AmountTextBox.Text,
                        out decimal amount))
                {
                    MessageBox.Show(
                        "Please enter a valid transaction amount.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    AmountTextBox.Focus();
                    return;
                }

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

                string journalNumber =
                    JournalNumberTextBox.Text.Trim();

                // Checked only for a non-blank number; the lookup gets the period, the trimmed
                // number and this transaction's own Id.
                if (!string.IsNullOrWhiteSpace(journalNumber))
                {
                    var duplicate =
                        await _transactionService.FindDuplicateJournalAsync(
                            _transaction.LedgerPeriodId,
                            journalNumber,
                            _transaction.Id);

                    if (duplicate != null)
                    {
                        var duplicateMode =
                            duplicate.TransactionMode?.Code ?? "-";

                        var duplicateResult = MessageBox.Show(
                            $"Journal number '{journalNumber}' " +
                            $"already exists.\n\n" +

                            $"Existing Transaction:\n" +
                            $"Serial No.: {duplicate.SerialNumber}\n" +
                            $"Date: {duplicate.TransactionDate:dd-MM-yyyy}\n" +
                            $"Customer: {duplicate.CustomerName}\n" +
                            $"Mode: {duplicateMode}\n" +
                            $"Amount: ₹{duplicate.Amount:N2}\n\n" +

                            $"Do you still want to save these changes?",
                            "Duplicate Journal Number",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Any answer other than Yes returns to the journal box with its text
                        // selected so it can be changed.
                        if (duplicateResult != MessageBoxResult.Yes)
                        {
                            JournalNumberTextBox.Focus();
                            JournalNumberTextBox.SelectAll();
                            return;
                        }
                    }
                }

                // Asked only after every validation and the duplicate prompt have passed, so No
                // leaves all edits in the form.
                var confirmation = MessageBox.Show(
                    "Saving this transaction will automatically recalculate the running balances of this transaction and all later transactions.\n\n" +
                    "Continue?",
                    "Confirm Transaction Edit",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                // Disabled across the update; the finally re-enables it on every path, including
                // the early validation returns.
                SaveButton.IsEnabled = false;
                StatusTextBlock.Text =
                    "Saving changes and recalculating ledger...";

                // The date is passed with its time stripped, and the last argument is a fixed
                // "Transaction edited" text.
                await _transactionService.UpdateTransactionAsync(
                    _transaction.Id,
                    TransactionDatePicker.SelectedDate.Value.Date,
                    customerName,
                    ParticularsTextBox.Text,
                    transactionMode.Id,
                    amount,
                    journalNumber,
                    NotesTextBox.Text,
                    "Transaction edited");

                MessageBox.Show(
                    "Transaction updated successfully.\n\n" +
                    "All subsequent running balances have been recalculated.",
                    "Transaction Updated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // DialogResult true tells the caller the stored transaction and later balances
                // have changed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The status line is changed only on failure; success closes the window instead.
                StatusTextBlock.Text =
                    "Transaction could not be updated.";

                MessageBox.Show(
                    ex.Message,
                    "Update Transaction Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the opening-cash parser, no currency sign is removed, so "₹100" fails to parse.
        /// </summary>
        private static bool TryParseMoney(
            string text,
            out decimal value)
        {
            if (decimal.TryParse(
                    text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out value))
            {
                return true;
            }

            // The invariant culture is tried only when the current-culture parse fails.
            return decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        private void CancelButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Closes without saving; nothing was written, since all changes stay in the form until
            // Save.
            DialogResult = false;
            Close();
        }
    }
}
