using System.Windows;

namespace WpfDash;

public partial class App : System.Windows.Application
{
}
