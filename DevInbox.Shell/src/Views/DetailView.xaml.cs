using System.Windows.Controls;

namespace DevInbox.Shell.Views;

/// <summary>The detail document of one item; everything it shows and does is bound to its
/// <see cref="ViewModels.DetailViewModel"/>.</summary>
public partial class DetailView : UserControl
{
    public DetailView() => InitializeComponent();
}
