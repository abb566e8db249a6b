// Compile-only stand-ins for the few WPF members the linked UI-free shell files touch (MainViewModel's
// Application.Current?.Dispatcher, BookmarkTreeNode's Thickness); WPF itself is Windows-only. There is no
// Application here, so MainViewModel runs its UI work inline.
namespace System.Windows
{
    public sealed class Application
    {
        public static Application? Current => null;

        public Threading.Dispatcher Dispatcher { get; } = new();
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom);
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public bool CheckAccess() => true;

        public void BeginInvoke(Action action) => action();
    }
}
