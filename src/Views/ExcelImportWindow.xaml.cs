/*
 * Workspace view that imports a ledger workbook in two steps. Browse reads the chosen file into a
 * preview and asks the service for readiness errors. It then shows a summary, the errors followed
 * by the workbook's warnings, and the per-row grid, and enables Import only when no readiness
 * error exists. Import asks for confirmation, imports the kept preview and then drops it.
 */
using System.Windows;
using System.Windows.Controls;
using KioskOperatorsTransactionManagement.Models;
using KioskOperatorsTransactionManagement.Services;
using Microsoft.Win32;

namespace KioskOperatorsTransactionManagement.Views;

/// <summary>
/// Previews a ledger workbook, lists what blocks it, and imports it into the empty active ledger.
/// </summary>
public partial class ExcelImportWindow : UserControl, IWorkspaceView
{
    private readonly ExcelImportService _excelImportService;
    /// <summary>
    /// Holds the last previewed workbook between the two clicks. It is null before any preview and
    /// after a successful import.
    /// </summary>
    private ExcelImportPreview? _preview;

    public event EventHandler? BackRequested;

    public ExcelImportWindow()
    {
        InitializeComponent();
        _excelImportService = new ExcelImportService();
    }

    private async void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Excel Ledger",
            Filter = "Excel Workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The button is disabled before reading, so a preview that throws leaves importing
            // blocked rather than ready for an earlier workbook.
            ImportButton.IsEnabled = false;
            StatusTextBlock.Text = "Reading workbook...";

            _preview = await _excelImportService.PreviewAsync(dialog.FileName);
            // Readiness is checked separately from the preview's row checks. The tests show it
            // also compares the workbook's opening balance with the ledger's and refuses a ledger
            // that already holds transactions.
            var readinessErrors = await _excelImportService.GetImportReadinessErrorsAsync(_preview);

            PreviewSummaryTextBlock.Text =
                $"File: {_preview.FileName} • Worksheet: {_preview.WorksheetName} • Period: {_preview.PeriodName}\n" +
                $"Opening Balance: ₹{_preview.OpeningBalance:N2} • Calculated Closing Balance: " +
                (_preview.CalculatedClosingBalance.HasValue ? $"₹{_preview.CalculatedClosingBalance:N2}" : "—") + "\n" +
                $"Rows: {_preview.TotalRows} • Ready: {_preview.ValidRows} • Errors: {_preview.ErrorRows} • " +
                $"Warnings: {_preview.WarningRows} • Balance mismatches: {_preview.BalanceMismatchCount} • " +
                $"Duplicate journal groups: {_preview.DuplicateJournalCount}";

            MessagesTextBox.Text = string.Join(Environment.NewLine,
                readinessErrors.Select(x => "ERROR: " + x)
                    .Concat(_preview.GeneralWarnings.Select(x => "WARNING: " + x)));

            PreviewDataGrid.ItemsSource = _preview.Rows;
            // Only readiness errors gate the button, so warnings are shown but do not block the
            // import.
            ImportButton.IsEnabled = readinessErrors.Count == 0;

            StatusTextBlock.Text = readinessErrors.Count == 0
                ? "The workbook is ready to import."
                : "The workbook cannot be imported until the errors are corrected.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Excel Import Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            StatusTextBlock.Text = "The workbook could not be previewed.";
        }
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_preview == null)
        {
            return;
        }

        // The count offered is ValidRows, the rows the summary calls ready.
        if (MessageBox.Show(
                $"Import {_preview.ValidRows} transaction(s) from {_preview.FileName} into {_preview.PeriodName}?",
                "Confirm Excel Import",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ImportButton.IsEnabled = false;

            ExcelImportResult result = await _excelImportService.ImportAsync(_preview);

            StatusTextBlock.Text =
                $"Imported {result.ImportedTransactions} transaction(s) from {result.FileName} ({result.WorksheetName}). " +
                $"Opening Balance: ₹{result.OpeningBalance:N2} • Closing Balance: ₹{result.ClosingBalance:N2} • " +
                $"Warnings: {result.WarningCount}.";

            // Dropping the preview while the button stays disabled keeps the same workbook from
            // being imported twice, so a new Browse is needed.
            _preview = null;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Excel Import Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // On failure the preview is kept and the button turned back on, so the import can be
            // retried.
            ImportButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
