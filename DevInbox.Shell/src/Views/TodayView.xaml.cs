/*
 * Code-behind that tracks whether its TodayViewModel is on screen and turns clicks and keys on
 * entries into calls on that model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views;

public partial class TodayView : UserControl
{
    /// <summary>
    /// The current view model, replaced on each DataContext change; handlers do nothing while it is
    /// null.
    /// </summary>
    private TodayViewModel? _vm;

    public TodayView()
    {
        InitializeComponent();
        // A new DataContext replaces the view model, which is no longer shown, and refreshes the
        // new one's shown state right away.
        DataContextChanged += (_, _) => { if (_vm is not null) _vm.IsShown = false; _vm = DataContext as TodayViewModel; UpdateShown(); };
        IsVisibleChanged += (_, _) => UpdateShown();
        Loaded += (_, _) => UpdateShown();
        Unloaded += (_, _) => UpdateShown();
    }

    /// <summary>
    /// IsShown is true only while the view is both loaded and visible.
    /// </summary>
    private void UpdateShown()
    {
        if (_vm is not null)
            _vm.IsShown = IsVisible && IsLoaded;
    }

    /// <summary>
    /// The ContextMenu does not inherit the view's DataContext, so it is passed in before opening
    /// it at the button.
    /// </summary>
    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        if (MenuButton.ContextMenu is { } menu)
        {
            menu.DataContext = DataContext;
            menu.PlacementTarget = MenuButton;
            menu.IsOpen = true;
        }
    }

    private void OnEntryClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm is null || (sender as FrameworkElement)?.DataContext is not TodayEntryViewModel entry)
            return;

        // Double-click or Ctrl+click opens the entry in the browser, otherwise it opens; a
        // double-click's first press has already run Open.
        if (e.ClickCount == 2 || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            _vm.OpenInBrowser(entry);
        else
            _vm.Open(entry);
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is not null
            && (sender as ListBox)?.SelectedItem is TodayEntryViewModel entry)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    _vm.Open(entry);
                    e.Handled = true;
                    break;
                case Key.Space:
                    _vm.ToggleReadCommand.Execute(entry);
                    e.Handled = true;
                    break;
                // E completes only when the entry's own panel supports it and no modifier is held.
                case Key.E when entry.Panel.CanComplete && Keyboard.Modifiers == ModifierKeys.None:
                    _vm.CompleteCommand.Execute(entry);
                    e.Handled = true;
                    break;
            }
        }
    }
}
