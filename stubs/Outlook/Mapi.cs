// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// the entry ids and the COM errors (HRESULTs) Outlook's objects hand out.
using System.Runtime.InteropServices;

namespace Outlook.Stub;

/// <summary>Entry ids, MAPI error codes and the COM errors Outlook raises.</summary>
internal static class Mapi
{
    /// <summary>MAPI_E_NOT_FOUND: what Outlook reports for an object or property that is not there.</summary>
    public const int NotFoundCode = unchecked((int)0x8004010F);

    /// <summary>E_INVALIDARG.</summary>
    public const int InvalidArgumentCode = unchecked((int)0x80070057);

    /// <summary>The schema-name prefix of a MAPI property tag.</summary>
    public const string ProptagPrefix = "http://schemas.microsoft.com/mapi/proptag/";

    /// <summary>A fresh entry or store id, hex as Outlook's are.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();

    public static COMException NotFound(string what)
        => new($"The attempted operation failed. An object could not be found: {what}", NotFoundCode);

    public static COMException InvalidArgument(string what)
        => new($"The parameter is incorrect: {what}", InvalidArgumentCode);
}
