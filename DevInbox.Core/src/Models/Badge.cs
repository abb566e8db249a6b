namespace DevInbox.Core.Models;

/// <summary>A small status chip rendered after a row's title.</summary>
public sealed record Badge(string Text, BadgeKind Kind = BadgeKind.Neutral, string? Tooltip = null);
