/*
 * Collects a non-blank reason: OK with empty or whitespace-only text warns and keeps the dialog
 * open, otherwise the trimmed text goes into Reason and the dialog closes with a true result.
 */
using System.Windows;

namespace KioskOperatorsTransactionManagement.Views;

/// <summary>
/// Asks for the reason that is written to the audit log; Cancel (IsCancel) closes with false.
/// </summary>
public partial class AuditReasonWindow : Window
{
    /// <summary>
    /// Stays empty unless OK succeeds, so callers should read it only after a true dialog result.
    /// </summary>
    public string Reason { get; private set; } = string.Empty;

    public AuditReasonWindow(string title, string prompt)
    {
        InitializeComponent();

        Title = title;
        PromptTextBlock.Text = prompt;
        Loaded += (_, _) => ReasonTextBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ReasonTextBox.Text))
        {
            MessageBox.Show(
                "Please enter a reason.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ReasonTextBox.Focus();
            return;
        }

        Reason = ReasonTextBox.Text.Trim();
        DialogResult = true;
        Close();
    }
}
