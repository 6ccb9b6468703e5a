/*
 * A WPF user control that previews a Banking or Non-Banking report for the ledger month open in
 * AppSession and saves it as Excel, PDF or both to paths the user picks. Loading checks for an
 * open ledger and fills the combo boxes and date pickers while _isInitializing is set, so the
 * change handlers stay quiet until a single preview runs at the end. After that, every change to
 * category, scope or date recomputes the preview through LoadPreviewAsync, which caches the result
 * only for the active category. The export handlers need that cached result only to suggest a file
 * name; the export itself calls the matching service again with the dates currently in the
 * pickers. Closing, or finding no open ledger, raises BackRequested.
 */
using System.Diagnostics;
using System.IO;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace KioskOperatorsTransactionManagement.Views
{
    /// <summary>Embedded WPF workspace for report selection, preview and Excel/PDF export.</summary>
    public partial class ReportsExportWindow : UserControl, IWorkspaceView
    {
        /// <summary>
        /// Raised with this control as sender when the Close button is pressed or when loading
        /// finds no open ledger period.
        /// </summary>
        public event EventHandler? BackRequested;
        private void RequestBack() => BackRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// One service per category. Preview and export go to whichever one IsBankingReport selects
        /// at the moment of the call.
        /// </summary>
        private readonly ReportExportService _reportExportService;
        private readonly NonBankingReportExportService _nonBankingReportExportService;
        /// <summary>
        /// Cached previews. After a successful preview, only the one for the active category is
        /// non-null. An invalid range or a failed preview clears both, and exporting then stops at
        /// TryGetSuggestedBaseName.
        /// </summary>
        private ReportData? _currentReport;
        private NonBankingReportData? _currentNonBankingReport;
        /// <summary>
        /// While true, the selection and date handlers return at once. Code that sets controls
        /// itself raises this flag so that each such change does not start its own preview.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Set by every successful export and read by OpenFolderButton_Click. For a combined export
        /// it holds the Excel path.
        /// </summary>
        private string? _lastExportPath;

        public ReportsExportWindow()
        {
            InitializeComponent();
            _reportExportService = new ReportExportService();
            _nonBankingReportExportService = new NonBankingReportExportService();
        }

        /// <summary>
        /// Leaves the view straight away when AppSession has no open ledger period. Otherwise it
        /// sets up the controls and loads the first preview.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!AppSession.HasOpenLedger || !AppSession.CurrentLedgerPeriodId.HasValue)
            {
                MessageBox.Show("Please open or select a ledger month first.", "Ledger Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                RequestBack();
                return;
            }

            // Setting SelectedIndex and SelectedDate below would fire the change handlers, each
            // starting a preview. The flag mutes them until setup is done.
            _isInitializing = true;
            try
            {
                PeriodTextBlock.Text = new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, 1).ToString("MMMM yyyy");
                ReportCategoryComboBox.ItemsSource = new[]
                {
                    "Banking",
                    "Non-Banking"
                };
                ReportCategoryComboBox.SelectedIndex = 0;
                ReportScopeComboBox.ItemsSource = new[]
                {
                    "Current Ledger - Imported + Entered",
                    "Daily",
                    "Customized Date Selection (Manual From / To)"
                };
                ReportScopeComboBox.SelectedIndex = 0;

                // The bounds of the ledger month, from the 1st to its last day (for example the
                // 30th in a 30-day month). DaysInMonth handles February in leap years.
                var monthStart = new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, 1);
                var monthEnd = new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, DateTime.DaysInMonth(AppSession.CurrentYear, AppSession.CurrentMonth));
                FromDatePicker.SelectedDate = monthStart;
                ToDatePicker.SelectedDate = monthEnd;
                // Index 0 maps to Monthly, so this call sets the same month bounds again and locks
                // both pickers.
                UpdateDateControls();
                UpdateCategoryVisuals();
            }
            finally
            {
                // Reset in finally, so an exception during setup cannot leave the handlers muted
                // for good.
                _isInitializing = false;
            }

            // The only preview for the initial state, run after the flag is cleared.
            await LoadPreviewAsync();
        }

        /// <summary>
        /// Only index 1 means Non-Banking. Any other index, including -1 when nothing is selected,
        /// is treated as Banking.
        /// </summary>
        private bool IsBankingReport => ReportCategoryComboBox.SelectedIndex != 1;
        private string SelectedCategoryName => IsBankingReport ? "Banking" : "Non-Banking";

        private void UpdateCategoryVisuals()
        {
            if (IsBankingReport)
            {
                SelectedReportCategoryTextBlock.Text = "BANKING";
                SelectedReportCategoryTextBlock.Foreground = System.Windows.Media.Brushes.RoyalBlue;
                ExportDescriptionTextBlock.Text = "Banking export includes imported Excel transactions and all later Banking transactions entered manually. Choose the save location each time.";
            }
            else
            {
                SelectedReportCategoryTextBlock.Text = "NON-BANKING";
                SelectedReportCategoryTextBlock.Foreground = System.Windows.Media.Brushes.SeaGreen;
                ExportDescriptionTextBlock.Text = "Non-Banking export includes cash received for kiosk / online services provided to customers or public. Choose the save location each time.";
            }
        }

        /// <summary>
        /// Maps scope index 0 to Monthly and 1 to Daily. Index 2, and any other value such as -1,
        /// falls through to DateRange.
        /// </summary>
        private ReportScope GetScope()
        {
            return ReportScopeComboBox.SelectedIndex switch
            {
                0 => ReportScope.Monthly,
                1 => ReportScope.Daily,
                _ => ReportScope.DateRange
            };
        }

        /// <summary>
        /// First resets both pickers to enabled and fully opaque, then locks them by scope. Monthly
        /// locks them through hit testing and focus rather than IsEnabled, so they keep their
        /// normal look.
        /// </summary>
        private void UpdateDateControls()
        {
            var scope = GetScope();
            var monthStart = new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, 1);
            var monthEnd = new DateTime(AppSession.CurrentYear, AppSession.CurrentMonth, DateTime.DaysInMonth(AppSession.CurrentYear, AppSession.CurrentMonth));

            FromDatePicker.IsEnabled = true;
            ToDatePicker.IsEnabled = true;
            FromDatePicker.Opacity = 1;
            ToDatePicker.Opacity = 1;

            if (scope == ReportScope.Monthly)
            {
                FromDatePicker.SelectedDate = monthStart;
                ToDatePicker.SelectedDate = monthEnd;
                FromDatePicker.IsHitTestVisible = false;
                ToDatePicker.IsHitTestVisible = false;
                FromDatePicker.Focusable = false;
                ToDatePicker.Focusable = false;
                return;
            }

            if (scope == ReportScope.Daily)
            {
                // Daily defaults to today when the ledger month is the current calendar month, and
                // otherwise to the last day of the ledger month.
                var dailyDate = DateTime.Today.Year == AppSession.CurrentYear && DateTime.Today.Month == AppSession.CurrentMonth
                    ? DateTime.Today
                    : monthEnd;
                FromDatePicker.SelectedDate = dailyDate;
                ToDatePicker.SelectedDate = dailyDate;
                FromDatePicker.IsHitTestVisible = true;
                // In Daily scope only From can be edited. ReportDatePicker_SelectedDateChanged
                // copies From into To.
                ToDatePicker.IsHitTestVisible = false;
                FromDatePicker.Focusable = true;
                ToDatePicker.Focusable = false;
                return;
            }

            // The custom range keeps the dates left by the previous scope. After switching from
            // Daily, both pickers still hold that one day. Month bounds fill in only an empty
            // picker.
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = monthStart;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = monthEnd;
            FromDatePicker.IsHitTestVisible = true;
            ToDatePicker.IsHitTestVisible = true;
            FromDatePicker.Focusable = true;
            ToDatePicker.Focusable = true;
        }

        /// <summary>
        /// A category change leaves the dates alone. It updates the header and description and
        /// recomputes the preview with the other service.
        /// </summary>
        private async void ReportCategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            UpdateCategoryVisuals();
            await LoadPreviewAsync();
        }

        private async void ReportScopeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // UpdateDateControls assigns SelectedDate. Without the flag, the date handler would
            // start one preview per assignment, on top of the one below.
            _isInitializing = true;
            try
            {
                UpdateDateControls();
            }
            finally
            {
                _isInitializing = false;
            }
            await LoadPreviewAsync();
        }

        private async void ReportDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            // In Daily scope, To follows From so the range is always a single day. The flag keeps
            // this assignment from re-entering the handler and starting a second preview.
            if (GetScope() == ReportScope.Daily && FromDatePicker.SelectedDate.HasValue)
            {
                _isInitializing = true;
                ToDatePicker.SelectedDate = FromDatePicker.SelectedDate.Value.Date;
                _isInitializing = false;
            }

            await LoadPreviewAsync();
        }

        private async void RefreshPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadPreviewAsync();
        }

        /// <summary>
        /// Returns silently when there is no ledger period or a picker is empty, and leaves the
        /// caches as they were. A reversed range clears both caches, so exports are refused until
        /// it is corrected.
        /// </summary>
        private async Task LoadPreviewAsync()
        {
            try
            {
                if (!AppSession.CurrentLedgerPeriodId.HasValue) return;
                if (!FromDatePicker.SelectedDate.HasValue || !ToDatePicker.SelectedDate.HasValue) return;

                var fromDate = FromDatePicker.SelectedDate.Value.Date;
                var toDate = ToDatePicker.SelectedDate.Value.Date;

                if (fromDate > toDate)
                {
                    _currentReport = null;
                    _currentNonBankingReport = null;
                    StatusTextBlock.Text = "From Date cannot be later than To Date.";
                    return;
                }

                // The status shows the category here, before the await. The service call may take
                // a while, and the text is replaced once the preview is filled in.
                StatusTextBlock.Text = $"Calculating {SelectedCategoryName} report preview...";

                if (IsBankingReport)
                {
                    // The other category's cache is cleared before awaiting. A switch during the
                    // await therefore never leaves two caches set.
                    _currentNonBankingReport = null;
                    var report = await _reportExportService.GetReportDataAsync(AppSession.CurrentLedgerPeriodId.Value, GetScope(), fromDate, toDate);
                    // A result that arrives after the category changed is dropped, so it cannot
                    // overwrite the other category's preview and cache.
                    if (!IsBankingReport) return;
                    _currentReport = report;

                    // The six preview rows are shared by both categories, so each branch writes
                    // its own labels before its values.
                    PreviewLabel1TextBlock.Text = "Opening KO Cash Holding Balance";
                    PreviewLabel2TextBlock.Text = "Closing KO Cash Holding Balance";
                    PreviewLabel3TextBlock.Text = "Transactions";
                    PreviewLabel4TextBlock.Text = "Deposits";
                    PreviewLabel5TextBlock.Text = "Withdrawals";
                    PreviewLabel6TextBlock.Text = "Total Value";

                    OpeningBalanceTextBlock.Text = $"₹{_currentReport.OpeningBalance:N2}";
                    ClosingBalanceTextBlock.Text = $"₹{_currentReport.ClosingBalance:N2}";
                    TransactionCountTextBlock.Text = _currentReport.Summary.TotalTransactions.ToString("N0");
                    // Shown as count and amount, for example "3 / ₹1,500.00". N0 and N2 add
                    // separators by the current culture, and N2 rounds to two decimals.
                    DepositTextBlock.Text = $"{_currentReport.Summary.DepositCount:N0} / " + $"₹{_currentReport.Summary.DepositAmount:N2}";
                    WithdrawalTextBlock.Text = $"{_currentReport.Summary.WithdrawalCount:N0} / " + $"₹{_currentReport.Summary.WithdrawalAmount:N2}";
                    TotalValueTextBlock.Text = $"₹{_currentReport.Summary.TotalTransactionValue:N2}";
                    StatusTextBlock.Text = $"Ready to export Banking report: {_currentReport.ReportTitle}.";
                    return;
                }

                _currentReport = null;
                var nonBankingReport = await _nonBankingReportExportService.GetReportDataAsync(AppSession.CurrentLedgerPeriodId.Value, GetScope(), fromDate, toDate);
                // Checks for the opposite case from the Banking branch: a Non-Banking result is
                // dropped if Banking was selected while it loaded.
                if (IsBankingReport) return;
                _currentNonBankingReport = nonBankingReport;

                PreviewLabel1TextBlock.Text = "Report Category";
                PreviewLabel2TextBlock.Text = "Report Period";
                PreviewLabel3TextBlock.Text = "Transactions";
                PreviewLabel4TextBlock.Text = "Service Cash Received";
                PreviewLabel5TextBlock.Text = "Cash Expenditure Paid";
                PreviewLabel6TextBlock.Text = "Net Cash Movement";

                OpeningBalanceTextBlock.Text = "NON-BANKING";
                // The second row holds the period instead of a balance. Daily shows the From date
                // in dd-MM-yyyy form. Other scopes show From as dd-MM and To with its year.
                ClosingBalanceTextBlock.Text = _currentNonBankingReport.Scope == ReportScope.Daily
                    ? _currentNonBankingReport.FromDate.ToString("dd-MM-yyyy")
                    : $"{_currentNonBankingReport.FromDate:dd-MM} to {_currentNonBankingReport.ToDate:dd-MM-yyyy}";
                TransactionCountTextBlock.Text = _currentNonBankingReport.TotalTransactions.ToString("N0");
                DepositTextBlock.Text = $"₹{_currentNonBankingReport.TotalCashReceived:N2}";
                WithdrawalTextBlock.Text = $"₹{_currentNonBankingReport.TotalCashPaid:N2}";
                TotalValueTextBlock.Text = $"₹{_currentNonBankingReport.NetCashMovement:N2}";
                StatusTextBlock.Text = $"Ready to export Non-Banking report: {_currentNonBankingReport.ReportTitle}.";
            }
            catch (Exception ex)
            {
                // Any failure from the services clears both caches, so the export buttons then ask
                // for a refreshed preview instead of using stale data.
                _currentReport = null;
                _currentNonBankingReport = null;
                StatusTextBlock.Text = "Report preview could not be calculated.";
                MessageBox.Show(ex.Message, "Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the pickers again instead of the cached report, so the export uses the dates shown
        /// now. With no ledger period it returns false without a message. On failure the outputs
        /// are 0 and DateTime.MinValue.
        /// </summary>
        private bool TryGetExportArguments(out int ledgerPeriodId, out DateTime fromDate, out DateTime toDate)
        {
            ledgerPeriodId = 0;
            fromDate = DateTime.MinValue;
            toDate = DateTime.MinValue;

            if (!AppSession.CurrentLedgerPeriodId.HasValue)
            {
                return false;
            }

            if (!FromDatePicker.SelectedDate.HasValue || !ToDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Please select the report date(s).", "Report Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            ledgerPeriodId = AppSession.CurrentLedgerPeriodId.Value;
            fromDate = FromDatePicker.SelectedDate.Value.Date;
            toDate = ToDatePicker.SelectedDate.Value.Date;

            if (fromDate > toDate)
            {
                MessageBox.Show("From Date cannot be later than To Date.", "Report Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs the cached preview of the active category only to build a default file name. When
        /// that preview is missing it asks the user to refresh and refuses.
        /// </summary>
        private bool TryGetSuggestedBaseName(out string baseName)
        {
            baseName = string.Empty;

            if (IsBankingReport)
            {
                if (_currentReport == null)
                {
                    MessageBox.Show("Please refresh the Banking report preview before exporting.", "Report Preview Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                baseName = ReportExportService.GetSuggestedBaseName(_currentReport);
                return true;
            }

            if (_currentNonBankingReport == null)
            {
                MessageBox.Show("Please refresh the Non-Banking report preview before exporting.", "Report Preview Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            baseName = NonBankingReportExportService.GetSuggestedBaseName(_currentNonBankingReport);
            return true;
        }

        /// <summary>
        /// AddExtension appends the default extension when the typed name has none. OverwritePrompt
        /// makes the dialog confirm before an existing file is replaced.
        /// </summary>
        private static SaveFileDialog CreateSaveDialog(string title, string defaultExtension, string filter, string suggestedFileName)
        {
            return new SaveFileDialog
            {
                Title = title,
                DefaultExt = defaultExtension,
                AddExtension = true,
                Filter = filter,
                FileName = suggestedFileName,
                OverwritePrompt = true
            };
        }

        /// <summary>
        /// Order: validate dates, require a preview, ask for a path, then generate. Cancelling the
        /// dialog only updates the status. Buttons are disabled while the file is generated and
        /// turned back on in finally, whether it succeeds or fails.
        /// </summary>
        private async void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetExportArguments(out var ledgerPeriodId, out var fromDate, out var toDate)) return;
            if (!TryGetSuggestedBaseName(out var baseName)) return;

            var dialog = CreateSaveDialog($"Save {SelectedCategoryName} Excel Report", ".xlsx", "Excel Workbook (*.xlsx)|*.xlsx", baseName + ".xlsx");

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                StatusTextBlock.Text = "Excel export cancelled.";
                return;
            }

            try
            {
                SetExportButtonsEnabled(false);
                StatusTextBlock.Text = $"Generating {SelectedCategoryName} Excel report...";

                // The category is read again after the dialog closes. The path the service returns
                // is the one that is recorded and shown, not the dialog's.
                var filePath = IsBankingReport
                    ? await _reportExportService.ExportExcelToPathAsync(ledgerPeriodId, GetScope(), fromDate, toDate, dialog.FileName)
                    : await _nonBankingReportExportService.ExportExcelToPathAsync(ledgerPeriodId, GetScope(), fromDate, toDate, dialog.FileName);
                _lastExportPath = filePath;

                StatusTextBlock.Text = $"Excel exported: {filePath}";
                ShowExportSuccess("Excel report generated successfully.", filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Excel Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetExportButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Same flow as the Excel export, with the PDF extension, filter and service method.
        /// </summary>
        private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetExportArguments(out var ledgerPeriodId, out var fromDate, out var toDate)) return;
            if (!TryGetSuggestedBaseName(out var baseName)) return;

            var dialog = CreateSaveDialog($"Save {SelectedCategoryName} PDF Report", ".pdf", "PDF Document (*.pdf)|*.pdf", baseName + ".pdf");

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                StatusTextBlock.Text = "PDF export cancelled.";
                return;
            }

            try
            {
                SetExportButtonsEnabled(false);
                StatusTextBlock.Text = $"Generating {SelectedCategoryName} PDF report...";

                var filePath = IsBankingReport
                    ? await _reportExportService.ExportPdfToPathAsync(ledgerPeriodId, GetScope(), fromDate, toDate, dialog.FileName)
                    : await _nonBankingReportExportService.ExportPdfToPathAsync(ledgerPeriodId, GetScope(), fromDate, toDate, dialog.FileName);
                _lastExportPath = filePath;

                StatusTextBlock.Text = $"PDF exported: {filePath}";
                ShowExportSuccess("PDF report generated successfully.", filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PDF Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetExportButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Both save paths are collected before anything is generated. Cancelling either dialog
        /// therefore writes no file, which the second cancel message reports.
        /// </summary>
        private async void ExportBothButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetExportArguments(out var ledgerPeriodId, out var fromDate, out var toDate)) return;
            if (!TryGetSuggestedBaseName(out var baseName)) return;

            var excelDialog = CreateSaveDialog($"Save {SelectedCategoryName} Excel Report", ".xlsx", "Excel Workbook (*.xlsx)|*.xlsx", baseName + ".xlsx");

            if (excelDialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                StatusTextBlock.Text = "Excel/PDF export cancelled.";
                return;
            }

            var pdfDialog = CreateSaveDialog($"Save {SelectedCategoryName} PDF Report", ".pdf", "PDF Document (*.pdf)|*.pdf", baseName + ".pdf");

            if (pdfDialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                StatusTextBlock.Text = "Excel/PDF export cancelled. No report was generated.";
                return;
            }

            try
            {
                SetExportButtonsEnabled(false);
                StatusTextBlock.Text = $"Generating {SelectedCategoryName} Excel and PDF reports...";

                var files = IsBankingReport
                    ? await _reportExportService.ExportBothToPathsAsync(ledgerPeriodId, GetScope(), fromDate, toDate, excelDialog.FileName, pdfDialog.FileName)
                    : await _nonBankingReportExportService.ExportBothToPathsAsync(ledgerPeriodId, GetScope(), fromDate, toDate, excelDialog.FileName, pdfDialog.FileName);
                // The result reports whether both files exist. If not, an exception is thrown on
                // purpose so the failure goes through the same error box as a service exception.
                if (!files.BothExist)
                    throw new InvalidOperationException("One or both export files could not be verified after generation.");
                // Only the Excel path is remembered. Open Folder goes to the Excel file's folder
                // even when the PDF was saved somewhere else.
                _lastExportPath = files.ExcelFilePath;
                StatusTextBlock.Text = "Excel and PDF reports generated successfully.";
                ShowBothExportSuccess(files.ExcelFilePath, files.PdfFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Report Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetExportButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Only the three export buttons are toggled. Category, scope, dates, refresh and Open
        /// Folder stay usable while an export runs.
        /// </summary>
        private void SetExportButtonsEnabled(bool enabled)
        {
            ExportExcelButton.IsEnabled = enabled;
            ExportPdfButton.IsEnabled = enabled;
            ExportBothButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Yes is the default button, so pressing Enter opens the file.
        /// </summary>
        private void ShowExportSuccess(string message, string filePath)
        {
            var result = MessageBox.Show(
                $"{message}\n\n" +
                $"Saved to:\n{filePath}\n\n" +
                "Do you want to open it now?",
                "Export Completed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes);

            if (result == MessageBoxResult.Yes)
            {
                OpenExportedFile(filePath);
            }
        }

        /// <summary>
        /// When confirmed, opens Excel first and then PDF. Each open handles its own errors, so a
        /// failure on one still lets the other open.
        /// </summary>
        private void ShowBothExportSuccess(string excelFilePath, string pdfFilePath)
        {
            var result = MessageBox.Show(
                $"Excel and PDF reports were generated successfully.\n\n" +
                $"Excel:\n{excelFilePath}\n\n" +
                $"PDF:\n{pdfFilePath}\n\n" +
                "Do you want to open both files now?",
                "Export Completed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes);

            if (result == MessageBoxResult.Yes)
            {
                OpenExportedFile(excelFilePath);
                OpenExportedFile(pdfFilePath);
            }
        }

        /// <summary>
        /// Checks that the file exists first, and warns if it does not. UseShellExecute lets
        /// Windows open the file with the application linked to its extension.
        /// </summary>
        private void OpenExportedFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    MessageBox.Show("The exported file could not be found.", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The report was exported successfully, but Windows could not open it.\n\n" + ex.Message,
                    "Open Exported File",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the folder of _lastExportPath through the shell. It first reports when nothing has
        /// been exported in this control yet, or when that folder no longer exists.
        /// </summary>
        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_lastExportPath))
                {
                    MessageBox.Show("No report has been exported in this window yet.", "No Export Available", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var folder = Path.GetDirectoryName(_lastExportPath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    MessageBox.Show("The folder containing the last exported report could not be found.", "Export Folder Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open Folder Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Raises BackRequested. Nothing in this control is reset or cleared here.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestBack();
        }
    }
}
