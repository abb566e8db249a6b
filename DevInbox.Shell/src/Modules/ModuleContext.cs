using Microsoft.Extensions.Configuration;

namespace DevInbox.Shell.Modules;

/// <summary>User data handed to modules without giving them the assembled per-module provider.</summary>
/// <param name="Configuration">The root <see cref="IConfiguration"/>; modules resolve their own section.</param>
/// <param name="IsDemo">True when the shell is running the synthetic demo feed instead of real sources.</param>
public sealed record ModuleContext(IConfiguration Configuration, bool IsDemo);
