namespace DevInbox.Shell.Modules;

/// <summary>A command a module exposes, supplied by the module rather than hardcoded by the
/// caller.</summary>
/// <remarks>
/// How the command is surfaced — as a menu item, a toolbar button, or both — is the caller's
/// choice, so this carries only the display header, the action, and whether it is meaningful in
/// demo mode.
/// </remarks>
/// <param name="Header">The label shown to the user.</param>
/// <param name="Execute">The action, handed the host as the bridge to UI.</param>
/// <param name="AvailableInDemo">False when the action is meaningless with the demo feed.</param>
public sealed record ModuleCommand(string Header, Action<IModuleHost> Execute, bool AvailableInDemo = true);
