using DevInbox.Core;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Outlook;

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable
{
    /// <summary>
    /// Lookup order: blank name takes the default store, then a store whose display name matches
    /// ignoring case, then an address resolved as a recipient; otherwise it throws.
    /// </summary>
    private Mailbox OpenMailbox(string? name)
    {
        dynamic ns = Namespace;
        // Trimming first makes a null or whitespace-only name select the default store.
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            object defaultStore = ns.DefaultStore;
            return new Mailbox(ns, defaultStore, ((dynamic)defaultStore).GetRootFolder(), null);
        }

        var stores = ns.Stores;
        int count = stores.Count;
        // Outlook collections are indexed from 1 to Count inclusive.
        for (int i = 1; i <= count; i++)
        {
            // A null store is skipped so the remaining stores are still searched.
            var store = Try<object>(() => stores.Item(i));
            if (store is not null && string.Equals(Try(() => (string)((dynamic)store).DisplayName), name, StringComparison.OrdinalIgnoreCase))
                return new Mailbox(ns, store, ((dynamic)store).GetRootFolder(), null);
        }

        // Ein Postfach, das in Outlook nicht hinzugefuegt ist, etwa ein an ein
        // Exchange vergebenes Team-Postfach, liefert die einzige Adresse die der
        // Nutzer dafuer kennt. Ein nicht aufloesbarer Name bleibt
        // ein Konfigurationsfehler statt auf das Postfach der Anmeldung zu fallen.
        if (name.Contains('@', StringComparison.Ordinal))
        {
            object recipient = ns.CreateRecipient(name);
            if (!(bool)((dynamic)recipient).Resolve())
                throw new OutlookException(UiText.Pick(
                    $"Die Adresse „{name}“ ist in Outlook unbekannt.",
                    $"Outlook does not know the address \"{name}\"."));
            // This mailbox has no store or root folder, only the resolved recipient.
            return new Mailbox(ns, null, null, recipient);
        }

        throw new OutlookException(UiText.Pick(
            $"Das Postfach „{name}“ ist in Outlook nicht vorhanden. Für ein Team-Postfach, das nicht in Outlook eingebunden ist, die E-Mail-Adresse eingeben.",
            $"Outlook has no mailbox \"{name}\". For a team mailbox that is not added to Outlook, enter its e-mail address."));
    }
}
