/*
 * Shows time statistics by setting the given view model as the data context, with no OK handling
 * here.
 */
using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class TimeStatsDialog : Window
{
    public TimeStatsDialog(TimeStatsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
