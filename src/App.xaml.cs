using System.Windows;

namespace CastScreen.Windows;

public partial class App : Application
{
}
