namespace KioskOperatorsTransactionManagement.Views;

/// <summary>
/// A view hosted in the main window's workspace; BackRequested returns to the dashboard.
/// </summary>
public interface IWorkspaceView
{
    event EventHandler? BackRequested;
}
