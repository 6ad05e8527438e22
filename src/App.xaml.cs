using System.Windows;

namespace FNReplayStats;

/// <summary>The program's start: App.xaml holds the shared resources and opens MainWindow.</summary>
public partial class App : Application
{
}
