/*
 * Shows the period name and the system balance and physical cash given by the caller, each as
 * rupees with two decimals; Proceed closes it with a true DialogResult.
 */
using System.Windows;

namespace KioskOperatorsTransactionManagement.Views;

public partial class ReconciliationSuccessWindow : Window
{
    public ReconciliationSuccessWindow(
        string periodName,
        decimal systemBalance,
        decimal physicalCash)
    {
        InitializeComponent();

        PeriodTextBlock.Text = periodName;
        SystemBalanceTextBlock.Text = $"₹{systemBalance:N2}";
        PhysicalCashTextBlock.Text = $"₹{physicalCash:N2}";
    }

    private void ProceedButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
