/*
 * Walks the user through closing the open ledger month in three gated steps. It loads the closing
 * state and shows its summary and reconciliation status, writes a monthly Excel and PDF report to
 * paths the user picks, then hard-deletes the ledger after a final confirmation. The fields
 * _closingState and _exportedFiles carry results between these steps, and UpdateDeleteButtonState
 * reads both, plus the acknowledgement box and typed text, to decide whether deletion is enabled.
 * Deletion needs a verified export first, since PermanentDeleteButton_Click returns while no
 * export result is held. The view never removes itself; it raises BackRequested and leaves the
 * move to its subscriber.
 */
using KioskOperatorsTransactionManagement.Services;
using KioskOperatorsTransactionManagement.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace KioskOperatorsTransactionManagement.Views;

public partial class MonthClosingWindow : UserControl, IWorkspaceView
{
    /// <summary>
    /// Raised through RequestBack in three cases: no ledger is open on load, the ledger was
    /// deleted, or Close was pressed. Handlers receive this control as sender.
    /// </summary>
    public event EventHandler? BackRequested;

    private void RequestBack()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both services are created once per view instance in the constructor and are reused for every
    /// load, export and delete.
    /// </summary>
    private readonly MonthClosingService _monthClosingService;
    private readonly ReportExportService _reportExportService;
    /// <summary>
    /// Null until the first successful load. A failed load leaves it unchanged, so every reader
    /// checks for null before using it.
    /// </summary>
    private MonthClosingState? _closingState;
    /// <summary>
    /// Holds the last verified export. It is cleared when an export starts and when one fails, so a
    /// non-null value means both files passed the BothExist check at export time.
    /// </summary>
    private ExportedReportFiles? _exportedFiles;

    /// <summary>
    /// Set only after a successful permanent deletion, just before the session is cleared and back
    /// is requested. It stays null on cancel or failure.
    /// </summary>
    public MonthClosingResult? ClosingResult { get; private set; }

    public MonthClosingWindow()
    {
        InitializeComponent();

        _monthClosingService = new MonthClosingService();
        _reportExportService = new ReportExportService();
    }

    /// <summary>
    /// Both session checks are needed: a ledger flag without a period id would leave
    /// GetClosingStateAsync nothing to query. In that case the view asks to go back instead of
    /// loading.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!AppSession.HasOpenLedger || !AppSession.CurrentLedgerPeriodId.HasValue)
        {
            MessageBox.Show(
                "Please open or select the month to close first.",
                "Ledger Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            RequestBack();
            return;
        }

        await RefreshClosingStateAsync();
    }

    /// <summary>
    /// Any failure from the service is caught here and shown as a message. The controls then keep
    /// whatever text they held before, and the Generate button keeps its prior enabled state.
    /// </summary>
    private async Task RefreshClosingStateAsync()
    {
        try
        {
            if (AppSession.CurrentLedgerPeriodId == null)
            {
                return;
            }

            StatusTextBlock.Text = "Checking month-closing requirements...";

            _closingState = await _monthClosingService.GetClosingStateAsync(AppSession.CurrentLedgerPeriodId.Value);

            PeriodTextBlock.Text = _closingState.PeriodName;
            // Amounts use standard numeric formats, so under an en-US style culture 1234.5
            // displays as ₹1,234.50 and a count of 1200 as 1,200.
            TransactionCountTextBlock.Text = _closingState.Summary.TotalTransactions.ToString("N0");
            OpeningBalanceTextBlock.Text = $"₹{_closingState.Summary.OpeningBalance:N2}";
            DepositTextBlock.Text =
                $"{_closingState.Summary.DepositCount:N0} / " +
                $"₹{_closingState.Summary.DepositAmount:N2}";
            WithdrawalTextBlock.Text =
                $"{_closingState.Summary.WithdrawalCount:N0} / " +
                $"₹{_closingState.Summary.WithdrawalAmount:N2}";
            ClosingBalanceTextBlock.Text = $"₹{_closingState.Summary.ClosingBalance:N2}";

            // There are three outcomes. A matching reconciliation shows green. A period with no
            // monthly reconciliation shows that one is required. Any other case means a saved
            // reconciliation exists but is outdated or unbalanced.
            if (_closingState.ReconciliationMatchesCurrentBalance)
            {
                ReconciliationStatusTextBlock.Text = "RECONCILED - CURRENT BALANCE VERIFIED";
                ReconciliationStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkGreen;
            }
            else if (_closingState.LatestMonthlyReconciliation == null)
            {
                ReconciliationStatusTextBlock.Text = "MONTHLY RECONCILIATION REQUIRED";
                ReconciliationStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
            }
            else
            {
                ReconciliationStatusTextBlock.Text =
                    "RECONCILIATION IS OUTDATED OR NOT BALANCED - " +
                    "SAVE A NEW MONTHLY RECONCILIATION";
                ReconciliationStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
            }

            // Export is allowed only after reconciliation, whether or not the calendar month has
            // ended. MonthCompleted only changes the wording, because early closing is permitted.
            GenerateExportsButton.IsEnabled = _closingState.ReconciliationMatchesCurrentBalance;
            if (_closingState.ReconciliationMatchesCurrentBalance)
            {
                StatusTextBlock.Text = _closingState.MonthCompleted
                    ? "Step 1 complete. Generate the required monthly Excel and PDF files."
                    : "Early/manual month closing is allowed. Step 1 is complete; generate the required monthly Excel and PDF files when you are ready to permanently close this ledger.";
            }
            else
            {
                StatusTextBlock.Text = _closingState.MonthCompleted
                    ? "Complete and save a MONTHLY reconciliation with Difference = ₹0.00 before permanent deletion."
                    : "Early/manual month closing is allowed at any time, but a current MONTHLY reconciliation with Difference = ₹0.00 is still required before export and permanent deletion.";
            }
            // The reconciliation flag is one of the four inputs to the delete gate, so the gate is
            // recomputed after every load.
            UpdateDeleteButtonState();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Month Closing Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "Month-closing state could not be loaded.";
        }
    }

    private void OpenReconciliationButton_Click(object sender, RoutedEventArgs e)
    {
        // Reconciliation lives on a different screen. It is reached only when this control is
        // hosted inside MainWindow; in any other host an error is shown instead.
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.NavigateToSummaryReconciliation();
            return;
        }

        MessageBox.Show(
            "The dashboard navigation host could not be found.",
            "Navigation Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Two save dialogs run in sequence, and a cancel in either returns before anything is
    /// generated. On cancel, _exportedFiles keeps any earlier verified export, so the delete gate
    /// is unchanged.
    /// </summary>
    private async void GenerateExportsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closingState == null || AppSession.CurrentLedgerPeriodId == null)
        {
            return;
        }

        // The reconciliation is re-checked here even though the button is disabled without it,
        // because the state could be stale relative to the button.
        if (!_closingState.ReconciliationMatchesCurrentBalance)
        {
            MessageBox.Show(
                "Complete a current MONTHLY cash reconciliation first. The saved difference must be ₹0.00 and its system/physical cash must match the current monthly closing balance.",
                "Reconciliation Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Both dialogs suggest the same base name, so the Excel and PDF files differ only by
        // extension.
        var suggestedBaseName =
            $"{_closingState.PeriodName} Transaction Register";

        var excelDialog = new SaveFileDialog
        {
            Title = "Save Required Monthly Excel Report",
            DefaultExt = ".xlsx",
            AddExtension = true,
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = suggestedBaseName + ".xlsx",
            OverwritePrompt = true
        };

        if (excelDialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            StatusTextBlock.Text =
                "Monthly closing export cancelled. No data has been deleted.";

            return;
        }

        var pdfDialog = new SaveFileDialog
        {
            Title = "Save Required Monthly PDF Report",
            DefaultExt = ".pdf",
            AddExtension = true,
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = suggestedBaseName + ".pdf",
            OverwritePrompt = true
        };

        if (pdfDialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            StatusTextBlock.Text =
                "Monthly closing export cancelled. No report was generated and no data has been deleted.";

            return;
        }

        try
        {
            // The earlier export result is dropped and both buttons stay disabled while the export
            // runs, so neither a second click nor the confirmation controls can start an
            // overlapping export or a delete.
            _exportedFiles = null;
            GenerateExportsButton.IsEnabled = false;
            PermanentDeleteButton.IsEnabled = false;
            StatusTextBlock.Text = "Generating and verifying the mandatory monthly Excel and PDF files...";

            // The report covers the whole calendar month of the ledger. For a February in a leap
            // year, DaysInMonth returns 29, so the range runs from day 1 to day 29.
            var monthStartDate = new DateTime(
                _closingState.LedgerPeriod.Year,
                _closingState.LedgerPeriod.Month,
                1);

            var monthEndDate = new DateTime(
                _closingState.LedgerPeriod.Year,
                _closingState.LedgerPeriod.Month,
                DateTime.DaysInMonth(
                    _closingState.LedgerPeriod.Year,
                    _closingState.LedgerPeriod.Month));

            _exportedFiles = await _reportExportService.ExportBothToPathsAsync(
                AppSession.CurrentLedgerPeriodId.Value,
                ReportScope.Monthly,
                monthStartDate,
                monthEndDate,
                excelDialog.FileName,
                pdfDialog.FileName);

            // Throwing here sends the failure through the catch below, which clears the export
            // result and resets the status labels, so deletion stays blocked.
            if (!_exportedFiles.BothExist)
            {
                throw new InvalidOperationException(
                    "The Excel and PDF files could not both be verified after generation.");
            }

            ExcelStatusTextBlock.Text = "GENERATED & VERIFIED";
            ExcelStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkGreen;
            ExcelPathTextBlock.Text = _exportedFiles.ExcelFilePath;

            PdfStatusTextBlock.Text = "GENERATED & VERIFIED";
            PdfStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkGreen;
            PdfPathTextBlock.Text = _exportedFiles.PdfFilePath;

            StatusTextBlock.Text =
                "Step 2 complete. Review the Excel/PDF files, tick the acknowledgement, type DELETE, then permanently close the month.";

            // The message box defaults to Yes, so pressing Enter opens both files for review.
            var answer = MessageBox.Show(
                $"Required monthly exports were generated and verified.\n\n" +
                $"Excel:\n{_exportedFiles.ExcelFilePath}\n\n" +
                $"PDF:\n{_exportedFiles.PdfFilePath}\n\n" +
                "Please review both files before permanent deletion.\n\n" +
                "Do you want to open both files now?",
                "Monthly Exports Completed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes);

            if (answer == MessageBoxResult.Yes)
            {
                OpenExportedFile(_exportedFiles.ExcelFilePath);
                OpenExportedFile(_exportedFiles.PdfFilePath);
            }
        }
        catch (Exception ex)
        {
            // Clearing the result makes exportsCompleted false in UpdateDeleteButtonState, so a
            // failed export can never enable deletion.
            _exportedFiles = null;
            ResetExportStatus();

            MessageBox.Show(
                ex.Message,
                "Monthly Export Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text =
                "Required monthly exports were not completed. Permanent deletion remains blocked.";
        }
        finally
        {
            // This finally block is reached only after the reconciliation check passed, so
            // re-enabling Generate here matches the rule set in RefreshClosingStateAsync.
            GenerateExportsButton.IsEnabled = true;
            UpdateDeleteButtonState();
        }
    }

    /// <summary>
    /// Restores the "not generated" labels after a failed export, so no stale path or success text
    /// stays on screen.
    /// </summary>
    private void ResetExportStatus()
    {
        ExcelStatusTextBlock.Text = "NOT GENERATED";
        ExcelStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
        ExcelPathTextBlock.Text = "-";

        PdfStatusTextBlock.Text = "NOT GENERATED";
        PdfStatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
        PdfPathTextBlock.Text = "-";
    }

    /// <summary>
    /// Each change to the confirmation controls recomputes the gate, so the delete button tracks
    /// every tick and keystroke.
    /// </summary>
    private void DeletionConfirmation_Changed(object sender, RoutedEventArgs e)
    {
        UpdateDeleteButtonState();
    }

    /// <summary>
    /// Deletion is enabled only when all four conditions hold. Comparing nullable values to true
    /// treats a missing state, export or checkbox value as false.
    /// </summary>
    private void UpdateDeleteButtonState()
    {
        var reconciliationCompleted =
            _closingState?.ReconciliationMatchesCurrentBalance == true;

        var exportsCompleted = _exportedFiles?.BothExist == true;

        var acknowledged =
            PermanentDeleteAcknowledgementCheckBox.IsChecked == true;

        // Surrounding spaces are trimmed before an exact, case-sensitive match. " DELETE " passes,
        // while "Delete" and "delete" fail.
        var typedCorrectly =
            string.Equals(
                DeleteConfirmationTextBox.Text.Trim(),
                "DELETE",
                StringComparison.Ordinal);

        PermanentDeleteButton.IsEnabled =
            reconciliationCompleted &&
            exportsCompleted &&
            acknowledged &&
            typedCorrectly;
    }

    private async void PermanentDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicking without a verified export does nothing, so a delete cannot skip the export step
        // even if the button were enabled.
        if (
            _closingState == null ||
            _exportedFiles == null ||
            AppSession.CurrentLedgerPeriodId == null)
        {
            return;
        }

        var calendarMonthReached = _closingState.MonthCompleted;

        // The warning is added only when the calendar month has not ended. The month-end date is
        // shown day first, for example 31-01 before the year.
        var calendarWarning = calendarMonthReached
            ? string.Empty
            : $"\n\nIMPORTANT: {_closingState.PeriodName} has not reached its calendar " +
              $"month-end ({_closingState.MonthEndDate:dd-MM-yyyy}). " +
              "You have chosen to close and permanently delete it early.";

        var finalConfirmation = MessageBox.Show(
            $"FINAL PERMANENT DELETION CONFIRMATION\n\n" +
            $"Month: {_closingState.PeriodName}\n" +
            $"Transactions: {_closingState.Summary.TotalTransactions:N0}\n" +
            $"Closing Balance: ₹{_closingState.Summary.ClosingBalance:N2}" +
            calendarWarning +
            "\n\nThe current ledger will be permanently hard-deleted from SQLite " +
            "after the application verifies the Excel and PDF files again. " +
            "NO balance, transaction, reconciliation, audit history, summary information, or other ledger data will remain in the local database. " +
            "NO future month will be created automatically.\n\n" +
            "When you are ready to begin transactions again, manually start a ledger and enter the Year, Month and Opening Balance first.\n\n" +
            "This cannot be undone from the application. Continue?",
            "Permanent Month Deletion",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (finalConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Both buttons are disabled while the delete runs, so neither a second delete nor a new
        // export can start at the same time.
        try
        {
            PermanentDeleteButton.IsEnabled = false;
            GenerateExportsButton.IsEnabled = false;
            StatusTextBlock.Text = "Permanently deleting all current-ledger information. No future month will be created automatically...";

            // The service receives the exported file paths and the raw, untrimmed confirmation
            // text as typed.
            var result = await _monthClosingService.PermanentlyDeleteCurrentLedgerAsync(
                AppSession.CurrentLedgerPeriodId.Value,
                _exportedFiles.ExcelFilePath,
                _exportedFiles.PdfFilePath,
                DeleteConfirmationTextBox.Text);

            // The result is stored and the session cleared before the message box and RequestBack,
            // so whatever handles the back request already sees no open ledger.
            ClosingResult = result;
            AppSession.Clear();

            MessageBox.Show(
                $"Permanent deletion completed successfully.\n\n" +
                $"Deleted ledger: {result.DeletedPeriodName}\n" +
                $"Deleted transaction rows: {result.DeletedTransactionCount:N0}\n" +
                $"Retained external Excel: {result.ExcelFilePath}\n" +
                $"Retained external PDF: {result.PdfFilePath}\n\n" +
                $"There is now NO active ledger in the local database.\n\nBefore recording another transaction, use 'Start / Open Ledger' and manually enter the Year, Month and Opening Balance.",
                "Ledger Permanently Deleted",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RequestBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Permanent Month Closing Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text =
                "Month deletion was not completed. The current ledger remains in the database.";

            GenerateExportsButton.IsEnabled = true;
            UpdateDeleteButtonState();
        }
    }

    /// <summary>
    /// UseShellExecute hands the path to the Windows shell, which opens the file in the program
    /// registered for its extension.
    /// </summary>
    private void OpenExportedFile(string filePath)
    {
        try
        {
            if (
                string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath))
            {
                MessageBox.Show(
                    "The exported file could not be found.",
                    "File Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            // A failure here is shown as a warning rather than an error, because the export itself
            // has already succeeded.
            MessageBox.Show(
                "The report was exported successfully, but Windows could not open it.\n\n" +
                ex.Message,
                "Open Exported File",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenExportFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_exportedFiles == null)
            {
                MessageBox.Show(
                    "Generate the required monthly Excel and PDF files first.",
                    "No Export Available",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The two reports may have been saved in different folders, so both directories are
            // collected.
            var excelFolder = Path.GetDirectoryName(_exportedFiles.ExcelFilePath);
            var pdfFolder = Path.GetDirectoryName(_exportedFiles.PdfFilePath);

            // Empty or missing folders are dropped, and duplicates are removed case-insensitively.
            // When both files share a folder, only one Explorer window opens.
            var foldersToOpen = new[]
            {
                excelFolder,
                pdfFolder
            }
            .Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

            if (foldersToOpen.Count == 0)
            {
                MessageBox.Show(
                    "The saved report locations could not be found.",
                    "Export Folder Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            foreach (var folderPath in foldersToOpen)
            {
                // Passing a folder path with shell execution opens it in the default file browser,
                // one window per remaining folder.
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = folderPath,
                        UseShellExecute = true
                    });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Open Folder Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closing leaves any exported files on disk and deletes nothing; it only asks the host to go
    /// back.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        RequestBack();
    }
}
