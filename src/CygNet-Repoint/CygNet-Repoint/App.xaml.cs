using System.Windows;

namespace CygNetRepoint;

/// <summary>
/// The application. App.xaml opens MainWindow and holds the brushes the window uses.
/// </summary>
public partial class App : Application
{
}
