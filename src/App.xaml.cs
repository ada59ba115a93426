using System.Windows;

namespace InstaladorDataObra;

public partial class App : Application
{
}
