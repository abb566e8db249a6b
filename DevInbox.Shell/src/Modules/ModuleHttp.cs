namespace DevInbox.Shell.Modules;

/// <summary>HTTP details shared by the modules' clients.</summary>
public static class ModuleHttp
{
    /// <summary>The User-Agent every module's HTTP client sends.</summary>
    public static string UserAgent { get; } =
        "DevInbox/" + typeof(ModuleHttp).Assembly.GetName().Version?.ToString(3);
}
