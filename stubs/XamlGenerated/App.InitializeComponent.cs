// Stand-in for the XAML compiler's generated App.g.i.cs, compiled only off Windows, where
// XamlCompiler.exe cannot run. On Windows the real XAML compiler generates this method from App.xaml.
namespace CalendarWidget
{
    public partial class App
    {
        // App.xaml declares nothing beyond the application itself, so there is nothing to load.
        private void InitializeComponent()
        {
        }
    }
}
