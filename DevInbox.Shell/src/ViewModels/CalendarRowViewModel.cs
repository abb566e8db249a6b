using CommunityToolkit.Mvvm.ComponentModel;

using DevInbox.Providers.Calendar;

namespace DevInbox.Shell.ViewModels;

/// <summary>One feed of the Calendar grid — a labelled iCalendar feed,
/// with its host as the second column.</summary>
public sealed partial class CalendarRowViewModel : ObservableObject
{
	public CalendarRowViewModel(string id, string name, string url)
	{
		Id = id;
		_name = name;
		Url = url;
	}

	public string Id { get; }

	[ObservableProperty] string _name;

	/// <summary>
	/// Host and IsInsecure derive from this address; one that fails normalization shows as itself
	/// in the host column, and IsInsecure checks only the raw scheme prefix, in any case.
	/// </summary>
	public string Url { get; }

	/// <summary>The second column — the host, falling back to the raw address.</summary>
	public string Host => CalendarOptions.TryNormalizeUrl(Url, out var uri) ? uri.Host : Url;

	/// <summary>Plain `http://` feeds are flagged with a warning mark.</summary>
	public bool IsInsecure
		=> Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

	[ObservableProperty] string? _status;
}
