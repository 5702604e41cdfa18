using System.Windows;

namespace CyroLix.App;

public partial class App : Application
{
}
