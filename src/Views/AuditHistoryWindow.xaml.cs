/*
 * Shows the audit history of a single transaction in a grid. The id passed to the constructor is
 * kept until the window loads; then the rows are fetched and bound, and any failure appears in an
 * error box instead.
 */
using System.Windows;
using KioskOperatorsTransactionManagement.Services;

namespace KioskOperatorsTransactionManagement.Views;

/// <summary>
/// Read-only list of one transaction's audit rows, newest first.
/// </summary>
public partial class AuditHistoryWindow : Window
{
    private readonly long _transactionId;

    public AuditHistoryWindow(long transactionId)
    {
        InitializeComponent();
        _transactionId = transactionId;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            AuditDataGrid.ItemsSource =
                await new AuditLogService().GetTransactionHistoryAsync(_transactionId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Audit History Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
