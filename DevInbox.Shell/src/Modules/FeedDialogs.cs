/*
 * Opens the RSS panel editor as a modal dialog, giving its view model the panel, an optional feed
 * discovery service and the configured minimum refresh interval.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DevInbox.Shell.Modules;

/// <summary>
/// What the RSS module asks of the host: its one dialog.
/// </summary>
internal sealed class FeedDialogs(IServiceProvider services, IOptions<FeedDefaults> options) : IFeedDialogs
{
    /// <summary>
    /// Returns what ShowModal returns; GetService, unlike GetRequiredService, hands the view model
    /// null rather than throwing when no IFeedDiscovery is registered.
    /// </summary>
    public bool EditPanel(FeedPanelSettings panel, bool isNew)
        => DialogService.ShowModal(new FeedPanelDialog(new FeedPanelDialogViewModel(
            panel, services.GetService<IFeedDiscovery>(), options.Value.MinRefreshMinutes, isNew)));
}
