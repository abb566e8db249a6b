using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Configuration defaults shared by every feed panel.
/// </summary>
public sealed class FeedDefaults
{
    public int TimeoutSeconds { get; set; } = 20;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public long MaxDownloadBytes { get; set; } = 5L * 1024 * 1024;
    public int DefaultRefreshMinutes { get; set; } = 15;
    /// <summary>
    /// Handed to the panel dialog as the lowest refresh interval it offers.
    /// </summary>
    public int MinRefreshMinutes { get; set; } = 1;
    public int DefaultMaxItems { get; set; } = 200;
    public int ReadStateCapPerFeed { get; set; } = 2000;
}

/// <summary>Reads the user's feed panels from <see cref="UserSettings"/>.</summary>
public static class FeedSettingsExtensions
{
    /// <summary>The user's feed panels.</summary>
    public static List<FeedPanelSettings> FeedPanels(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<FeedPanelSettings>>("FeedPanels");
    }
}
