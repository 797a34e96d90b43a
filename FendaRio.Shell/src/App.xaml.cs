using System.Windows;

namespace FendaRio.Shell;

public partial class App : Application
{
}
