/*
 * Records describing a selectable data source and its accounts; an account prints as its name.
 */
namespace DevInbox.Shell.ViewModels;

public sealed record DataSourceAccount(string? Id, string Name, string Description)
{
    public override string ToString() => Name;
}

public sealed record DataSourceChoice(
    string Key,
    string Glyph,
    string Title,
    string Description,
    IReadOnlyList<DataSourceAccount> Accounts,
    string? AccountLabel = null);
