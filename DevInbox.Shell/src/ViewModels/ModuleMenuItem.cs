using CommunityToolkit.Mvvm.Input;

namespace DevInbox.Shell.ViewModels;

/// <summary>One entry in a module's submenu: a display header and the command to run when it's
/// picked.</summary>
public sealed record ModuleMenuItem(string Header, IRelayCommand Command);
