namespace DevInbox.Core.Abstractions;

/// <summary>Optional panel-lifecycle hooks for providers that hold per-panel caches or resources.</summary>
public interface IPanelResources
{
    /// <summary>Releases any cache keyed to the given panel id.</summary>
    void ReleasePanel(string panelId);
}
