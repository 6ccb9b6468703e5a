/*
 * Modal WPF dialog for choosing one of three transaction activities. Each button stores its choice
 * in Selection, sets DialogResult and closes, so callers should read Selection after ShowDialog
 * returns true.
 */
using System.Windows;

namespace KioskOperatorsTransactionManagement.Views;

public partial class ActivitySelectionWindow : Window
{
    /// <summary>
    /// Stays None, the enum's zero value, if the window closes without any button.
    /// </summary>
    public TransactionActivitySelection Selection { get; private set; }

    public ActivitySelectionWindow()
    {
        InitializeComponent();
    }

    private void BankingButton_Click(object sender, RoutedEventArgs e)
    {
        Selection = TransactionActivitySelection.Banking;
        // Only valid when the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void NonBankingButton_Click(object sender, RoutedEventArgs e)
    {
        Selection = TransactionActivitySelection.NonBanking;
        DialogResult = true;
        Close();
    }

    private void CashExpenditureButton_Click(object sender, RoutedEventArgs e)
    {
        Selection = TransactionActivitySelection.CashExpenditure;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Selection = TransactionActivitySelection.None;
        DialogResult = false;
        Close();
    }
}

public enum TransactionActivitySelection
{
    /// <summary>
    /// Must stay first so it remains the default value.
    /// </summary>
    None,
    Banking,
    NonBanking,
    CashExpenditure
}
