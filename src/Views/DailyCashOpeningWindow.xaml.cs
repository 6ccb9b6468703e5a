/*
 * A dialog for entering the opening cash-in-hand for one business date in a ledger period. The
 * constructor that takes a period id enables entry. The date-only constructor leaves the id null,
 * and the load handler then turns the window into a reminder with just an OK button. With a
 * period, loading prefills any stored amount formatted with N2. Save validates the text, stores it
 * through CashWalletService, copies the returned amount into SavedOpeningCashInHand and closes
 * with DialogResult true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views
{
    public partial class DailyCashOpeningWindow : Window
    {
        /// <summary>
        /// Null means reminder mode: Window_Loaded checks it before any service call, and
        /// SaveButton_Click uses .Value only because the save button is collapsed in that mode.
        /// </summary>
        private readonly int? _ledgerPeriodId;
        /// <summary>
        /// Both constructors strip the time with .Date, so lookups and saves always use midnight of
        /// the business day.
        /// </summary>
        private readonly DateTime _businessDate;
        private readonly CashWalletService _cashWalletService;

        /// <summary>
        /// Filled from the stored record on load or from the saved record on Save, so it can be set
        /// even when the dialog ends with DialogResult false.
        /// </summary>
        public decimal? SavedOpeningCashInHand { get; private set; }

        public DailyCashOpeningWindow(int ledgerPeriodId, DateTime businessDate)
        {
            InitializeComponent();
            _ledgerPeriodId = ledgerPeriodId;
            _businessDate = businessDate.Date;
            _cashWalletService = new CashWalletService();
        }

        /// <summary>
        /// Reminder-only constructor; no ledger period is available, so nothing can be loaded or
        /// saved.
        /// </summary>
        public DailyCashOpeningWindow(DateTime businessDate)
        {
            InitializeComponent();
            _ledgerPeriodId = null;
            _businessDate = businessDate.Date;
            _cashWalletService = new CashWalletService();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BusinessDateTextBlock.Text = _businessDate.ToString("dddd, dd MMMM yyyy");

            // Reminder mode hides the input and Save and relabels Cancel as OK, which still
            // returns DialogResult false.
            if (_ledgerPeriodId == null)
            {
                HeaderTitleTextBlock.Text = "Daily Cash-in-Hand Reminder";
                HeaderSubtitleTextBlock.Text = "Manual opening cash is required before business activities begin.";
                OpeningCashLabelTextBlock.Visibility = Visibility.Collapsed;
                OpeningCashTextBox.Visibility = Visibility.Collapsed;
                NoLedgerNoticeBorder.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Collapsed;
                CancelButton.Content = "OK";
                CancelButton.Width = 120;
                return;
            }

            CashWalletDailyOpening? existing;

            // A failed lookup is shown as the save path shows its errors; the box stays empty.
            try
            {
                existing = await _cashWalletService.GetDailyOpeningAsync(_ledgerPeriodId.Value, _businessDate);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Daily Opening Cash",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (existing != null)
            {
                OpeningCashTextBox.Text =
                    existing.OpeningCashInHand.ToString(
                        "N2",
                        CultureInfo.CurrentCulture);

                // Set before the user acts, so a caller that sees a cancel can still read the
                // previously stored amount.
                SavedOpeningCashInHand = existing.OpeningCashInHand;
            }
            else
            {
                OpeningCashTextBox.Clear();
            }

            // Selecting all lets typing replace the prefilled value at once.
            OpeningCashTextBox.Focus();
            OpeningCashTextBox.SelectAll();
        }

        private async void SaveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Zero is accepted; only unparseable or negative input is refused.
            if (!TryParseMoney(
                    OpeningCashTextBox.Text,
                    out decimal openingCash)
                || openingCash < 0)
            {
                MessageBox.Show(
                    "Please enter a valid non-negative Opening Cash-in-Hand.",
                    "Daily Opening Cash",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                OpeningCashTextBox.Focus();
                OpeningCashTextBox.SelectAll();
                return;
            }

            try
            {
                // Disabled across the await so a second click cannot start another save; finally
                // re-enables it on success and failure alike.
                SaveButton.IsEnabled = false;

                var saved = await _cashWalletService.SetDailyOpeningAsync(
                    _ledgerPeriodId.Value,
                    _businessDate,
                    openingCash);

                SavedOpeningCashInHand =
                    saved.OpeningCashInHand;

                // DialogResult true tells the caller that SavedOpeningCashInHand now holds the
                // amount the service returned, not just the typed text.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Daily Opening Cash",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private static bool TryParseMoney(
            string text,
            out decimal value)
        {
            // Rupee signs are removed first; group separators stay for the parse, so text shown
            // with N2 such as "1,234.50" parses as 1234.50.
            var cleaned = (text ?? string.Empty)
                .Trim()
                .Replace("₹", string.Empty);

            // The current culture is tried first, so the amount the window displayed with N2 is
            // read back in the same culture; the invariant culture is the fallback.
            return decimal.TryParse(
                       cleaned,
                       NumberStyles.Number,
                       CultureInfo.CurrentCulture,
                       out value)

                || decimal.TryParse(
                       cleaned,
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out value);
        }

        private void CancelButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Cancel never calls the service and leaves SavedOpeningCashInHand as loading left it.
            DialogResult = false;
            Close();
        }
    }
}
