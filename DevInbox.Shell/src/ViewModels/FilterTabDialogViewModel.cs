/*
 * Turns a saved filter tab into editable dialog fields and turns them back into a new tab. The
 * constructor fills the fields from the tab's filter: missing text becomes an empty string, the
 * day count becomes current-culture text, and instants become local calendar dates. It also adds
 * one checkbox per source, ticked when that source's id is in the filter, ignoring case. The Show
 * properties ask the schema which fields to display. Apply checks the name and the day count, then
 * stores a new FilterTabSettings in Result, dropping the values of hidden fields; on failure it
 * returns a message and leaves Result as it was.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>Valeurs des champs du dialogue de filtre. Produit un <see cref="FilterTabSettings"/>.</summary>
public sealed partial class FilterTabDialogViewModel : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _senderContains;
    [ObservableProperty] private string _subjectContains;
    [ObservableProperty] private string _keywords;
    [ObservableProperty] private bool _allKeywords;
    [ObservableProperty] private bool _unreadOnly;
    [ObservableProperty] private bool _hasAttachment;
    /// <summary>
    /// Kept as text so that Apply, not the field, reports input that is not a number.
    /// </summary>
    [ObservableProperty] private string _lastDays;
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;

    public ObservableCollection<SelectableSource> Sources { get; } = [];

    public FilterTabDialogViewModel(
        FilterSchema schema,
        IReadOnlyList<SourceRef> sources,
        FilterTabSettings tab)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(tab);

        Schema = schema;
        var filter = tab.Filter;

        _name = tab.Name;
        _senderContains = filter.SenderContains ?? string.Empty;
        _subjectContains = filter.SubjectContains ?? string.Empty;
        _keywords = filter.Keywords ?? string.Empty;
        _allKeywords = filter.KeywordMode == KeywordMode.All;
        _unreadOnly = filter.UnreadOnly;
        _hasAttachment = filter.HasAttachment;
        _lastDays = filter.LastDays?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        // Only the calendar day is kept here; Apply rebuilds the time of day from it.
        _from = filter.From?.LocalDateTime.Date;
        _to = filter.To?.LocalDateTime.Date;

        foreach (var source in sources)
        {
            Sources.Add(new SelectableSource(
                source, filter.SourceIds.Contains(source.Id, StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Pilote quels champs saisissables l’onglet affiche.</summary>
    public FilterSchema Schema { get; }

    /// <summary>La case source n’est utile qu’avec plus d’une source.</summary>
    public bool ShowSources => Schema.Supports(FilterFields.Sources) && Sources.Count > 1;

    public string SourcesLabel => L.Field(Schema.SourcesLabel);
    public bool ShowSender => Schema.Supports(FilterFields.SenderContains);
    public bool ShowSubject => Schema.Supports(FilterFields.SubjectContains);
    public bool ShowKeywords => Schema.Supports(FilterFields.Keywords);
    public bool ShowAttachment => Schema.Supports(FilterFields.HasAttachment);
    public bool ShowDates => Schema.Supports(FilterFields.DateRange);

    /// <summary>Définitif après <see cref="Apply"/> réussi.</summary>
    public FilterTabSettings? Result { get; private set; }

    /// <summary>Construit le résultat. Renvoie <c>null</c> si tout est valide,
    /// sinon le message d'erreur (dialogue ouvert pour corriger).</summary>
    public string? Apply()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            return L.T("Filter_NameRequired");
        }

        int? lastDays = null;
        if (!string.IsNullOrWhiteSpace(LastDays))
        {
            // Parsed with the same culture the constructor used to format it; "0", negatives and
            // non-numbers give the error.
            if (!int.TryParse(LastDays, CultureInfo.CurrentCulture, out var parsedDays) || parsedDays < 1)
            {
                return L.T("Filter_LastDaysInvalid");
            }

            lastDays = parsedDays;
        }

        Result = new FilterTabSettings
        {
            Name = Name.Trim(),
            Filter = new FilterDefinition
            {
                SourceIds = [.. Sources.Where(s => s.IsSelected).Select(s => s.Source.Id)],
                SenderContains = ShowSender ? Clean(SenderContains) : null,
                SubjectContains = ShowSubject ? Clean(SubjectContains) : null,
                Keywords = ShowKeywords ? Clean(Keywords) : null,
                KeywordMode = AllKeywords ? KeywordMode.All : KeywordMode.Any,
                UnreadOnly = UnreadOnly,
                HasAttachment = ShowAttachment && HasAttachment,
                LastDays = lastDays,
                From = ShowDates && From is { } f ? new DateTimeOffset(f.Date) : null,
                To = ShowDates && To is { } t ? new DateTimeOffset(t.Date.AddDays(1).AddTicks(-1)) : null,
            },
        };

        return null;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so an empty field is saved as no criterion
    /// rather than as an empty match.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
