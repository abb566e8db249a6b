using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DevInbox.Providers.Jira;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>Add/edit dialog for a Jira panel — pick a saved filter or type raw JQL, and
/// tune refresh, item count and taskbar flashing. Field validation runs in
/// <see cref="Apply"/> before the dialog closes.</summary>
public sealed partial class JiraPanelDialogViewModel : ObservableObject
{
	private readonly JiraPanelSettings _panel;
	private readonly IJiraConnector _connector;
	private readonly string _connectionId;

	/// <summary>The active instance's favourite filters, refreshed by
	/// <see cref="LoadFiltersCommand"/>.</summary>
	public ObservableCollection<JiraFilter> Filters { get; } = new();

	[ObservableProperty]
	private string _name;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UseJql))]
	private bool _useFilter;

	[ObservableProperty]
	private JiraFilter? _selectedFilter;

	[ObservableProperty]
	private string _jql;

	[ObservableProperty]
	private string _refreshMinutes;

	[ObservableProperty]
	private string _maxItems;

	[ObservableProperty]
	private bool _flashTaskbar;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(LoadFiltersCommand), nameof(TestCommand))]
	private bool _isBusy;

	[ObservableProperty]
	private string? _message;

	public JiraPanelDialogViewModel(JiraPanelSettings panel, IJiraConnector connector,
		string connectionId, bool isNew)
	{
		ArgumentNullException.ThrowIfNull(panel);
		_panel = panel;
		_connector = connector;
		_connectionId = connectionId;
		IsNew = isNew;

		_name = panel.Name;
		// A brand-new panel starts in filter mode; an existing one resumes in its own mode.
		_useFilter = isNew || !string.IsNullOrWhiteSpace(panel.FilterId);
		_jql = panel.Jql;
		_refreshMinutes = panel.RefreshMinutes.ToString(CultureInfo.CurrentCulture);
		_maxItems = panel.MaxItems.ToString(CultureInfo.CurrentCulture);
		_flashTaskbar = panel.FlashTaskbar;

		// Seed with the saved filter so edit-mode shows it with no server round trip; the user
		// can still press "Load" to refresh the list against the server.
		if (!string.IsNullOrWhiteSpace(panel.FilterId))
		{
			var current = new JiraFilter { Id = panel.FilterId, Name = panel.FilterName ?? panel.FilterId };
			Filters.Add(current);
			// Assign the backing field so OnSelectedFilterChanged does not run during construction
			// and overwrite the saved name.
			_selectedFilter = current;
		}
	}

	public bool IsNew { get; }

	public string Heading => IsNew ? L.T("JiraPanel_TitleNew") : L.T("JiraPanel_TitleEdit");

	/// <summary>Two-way binding for the radio: <c>true</c> = raw JQL textbox. Simply the inverse
	/// of <see cref="UseFilter"/> so the two radios can never both be checked.</summary>
	public bool UseJql
	{
		get => !UseFilter;
		set => UseFilter = !value;
	}

	/// <summary>
	/// While a server call runs, both Load and Test are disabled so calls never overlap. IsBusy
	/// re-queries their CanExecute.
	/// </summary>
	private bool CanCallServer() => !IsBusy;

	[RelayCommand(CanExecute = nameof(CanCallServer))]
	public async Task LoadFilters()
	{
		IsBusy = true;
		Message = L.T("JiraPanel_LoadingFilters");
		try
		{
			var fetched = await _connector.GetFavouriteFiltersAsync(_connectionId, CancellationToken.None);
			// Capture the selection before Clear(), because emptying the collection can reset
			// SelectedFilter through the bound list. If the old id is gone, the current
			// SelectedFilter is kept.
			var previouslySelectedId = SelectedFilter?.Id;

			Filters.Clear();
			foreach (var f in fetched.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
			{
				Filters.Add(f);
			}

			// Re-select the prior choice if it still exists on the server.
			SelectedFilter = Filters.FirstOrDefault(f => f.Id == previouslySelectedId) ?? SelectedFilter;
			Message = fetched.Count == 0 ? L.T("JiraPanel_NoFilters") : L.F("JiraPanel_FiltersLoaded", fetched.Count);
		}
		catch (Exception ex)
		{
			Message = L.F("Jira_TestFailed", ex.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanCallServer))]
	private async Task Test()
	{
		var jql = CurrentJql();
		// An empty query is rejected locally with no server call.
		if (jql.Length == 0)
		{
			Message = UseFilter ? L.T("JiraPanel_FilterRequired") : L.T("JiraPanel_JqlRequired");
			return;
		}

		IsBusy = true;
		Message = L.T("Jira_Testing");
		try
		{
			var count = await _connector.CountAsync(_connectionId, jql, CancellationToken.None);
			Message = L.F("JiraPanel_TestOk", count);
		}
		catch (Exception ex)
		{
			Message = L.F("Jira_TestFailed", ex.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>Validates the fields and, on success, writes them back into the bound panel.
	/// Returns a localized error to show, or <see langword="null"/> if applied.</summary>
	public string? Apply()
	{
		if (string.IsNullOrWhiteSpace(Name))
		{
			return L.T("FeedPanel_NameRequired");
		}

		if (CurrentJql().Length == 0)
		{
			return UseFilter ? L.T("JiraPanel_FilterRequired") : L.T("JiraPanel_JqlRequired");
		}

		// Parse with CurrentCulture to match how the constructor formatted the number.
		if (!int.TryParse(RefreshMinutes, CultureInfo.CurrentCulture, out var refresh) || refresh < 1)
		{
			return L.F("FeedPanel_RefreshInvalid", 1);
		}

		// Accepted range is 10 to 1000 inclusive.
		if (!int.TryParse(MaxItems, CultureInfo.CurrentCulture, out var max) || max < 10 || max > 1000)
		{
			return L.T("JiraPanel_MaxItemsInvalid");
		}

		_panel.Name = Name.Trim();
		// SelectedFilter cannot be null here. In filter mode the CurrentJql() check above already
		// returned an error when no filter was chosen.
		_panel.FilterId = UseFilter ? SelectedFilter!.Id : null;
		_panel.FilterName = UseFilter ? SelectedFilter!.Name : null;
		// Only one mode is stored. Filter mode clears Jql and JQL mode clears FilterId, which is
		// what the constructor reads to restore the mode.
		_panel.Jql = UseFilter ? string.Empty : Jql.Trim();
		_panel.RefreshMinutes = refresh;
		_panel.MaxItems = max;
		_panel.FlashTaskbar = FlashTaskbar;
		return null;
	}

	private string CurrentJql() => UseFilter
		? (SelectedFilter is { } f ? "filter = " + f.Id : string.Empty)
		: Jql.Trim();

	partial void OnSelectedFilterChanged(JiraFilter? value)
	{
		// Suggest the panel name from the filter if the user hasn't typed one yet.
		if (value is not null && (string.IsNullOrWhiteSpace(Name) || Name == L.T("JiraPanel_DefaultName")))
		{
			Name = value.Name;
		}
	}
}
