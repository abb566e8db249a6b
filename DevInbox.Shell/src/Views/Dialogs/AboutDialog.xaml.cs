using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using DevInbox.Shell.Controls;
using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>"About DevInbox": the running build, the .NET runtime and whether the WebView2
/// runtime (used by the embedded browsers) is installed.</summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();

        Assembly assembly = typeof(AboutDialog).Assembly;
        // The informational version is preferred, with the assembly version as fallback; both can
        // be null, and then the version text gets null.
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        // Cuts build metadata after '+', e.g. "2.3.1+abc" becomes "2.3.1"; a version without '+'
        // passes through whole.
        VersionText.Text = L.F("About_Version", version?.Split('+')[0]);

        RuntimeText.Text = L.F("About_Runtime", RuntimeInformation.FrameworkDescription, HtmlView.IsRuntimeAvailable() ? L.T("About_WebViewYes") : L.T("About_WebViewNo"));
    }
}
