using System.Windows;

namespace KioskOperatorsTransactionManagement;

public partial class App : Application
{
}
