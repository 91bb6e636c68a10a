using System.Security;
using Microsoft.Win32;

namespace SelsaZa.App.Office;

/// <summary>
/// Which classic Outlook state this PC is in, as far as the checks below can tell.
/// </summary>
internal enum OutlookState
{
    Classic,
    NotInstalled,
    SwitchedToNew,
    NoProfile
}

/// <summary>
/// Quick checks of whether Word and classic Outlook can be automated on this PC.
///
/// These are deliberately cheap and side-effect free. A false "not installed"
/// would kill a conversion that would have worked, so each probe either
/// returns a definite answer or stays out of the way.
/// </summary>
internal static class OfficePreflight
{
    /// <summary>
    /// The verdict we show. Running classic Outlook is proof enough on its own
    /// and skips both registry reads.
    /// </summary>
    public static OutlookState Outlook()
    {
        // No registered ProgID means no COM server to automate, so nothing else is worth checking.
        if (Type.GetTypeFromProgID("Outlook.Application") is null) return OutlookState.NotInstalled;
        // Checked before the registry, so a running classic Outlook wins even if the new-Outlook
        // switch or profile key says otherwise.
        if (Com.ProcessIds("OUTLOOK").Count > 0) return OutlookState.Classic;

        // Any non-zero value here means the user has switched to the new client.
        if (ReadDword(@"Software\Microsoft\Office\16.0\Outlook\Preferences", "UseNewOutlook") is not (null or 0))
            return OutlookState.SwitchedToNew;

        // Classic keeps one sub-key per profile. Fail open when the key can't be read.
        if (!HasOutlookProfile()) return OutlookState.NoProfile;

        // Reached when the switch is off or unset and a profile key exists, or the profile key
        // can't be read.
        return OutlookState.Classic;
    }

    /// <summary>
    /// A sentence explaining why .msg files can't be converted in the given state,
    /// or null when they can.
    /// </summary>
    public static string? MsgBlocker(OutlookState state) => state switch
    {
        OutlookState.NotInstalled =>
            "The .msg files need classic Outlook, and this PC doesn't have it. The new Outlook for " +
            "Windows can't be used by other programs. To convert .msg files, install classic Outlook " +
            "(part of Microsoft 365 Apps) and set up an email account in it.",

        OutlookState.SwitchedToNew =>
            "The .msg files need classic Outlook, and Outlook on this PC is switched to the new " +
            "Outlook, which other programs can't use. To convert .msg files, turn off the " +
            "\"New Outlook\" switch at the top right of Outlook, let classic Outlook open, then try again.",

        OutlookState.NoProfile =>
            "The .msg files need classic Outlook, and it has no email account set up yet. Open Outlook " +
            "once and finish setting it up, then try again.",

        _ => null,
    };

    /// <summary>
    /// A sentence explaining that Word is missing, or null when Word is registered.
    /// </summary>
    public static string? WordBlocker() =>
        Type.GetTypeFromProgID("Word.Application") is not null ? null
            : "Microsoft Word isn't installed. Word makes the PDFs, so the desktop version of Word is needed.";

    /// <summary>
    /// Classic Outlook keeps one sub-key per profile in here. A missing or
    /// unreadable key counts as having a profile; only an empty one doesn't.
    /// </summary>
    private static bool HasOutlookProfile()
    {
        try
        {
            using var profiles = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles");
            // A missing Profiles key returns true, so only a key that exists with zero sub-keys
            // blocks .msg conversion.
            return profiles is null || profiles.SubKeyCount > 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Read failures fail open: a wrong "no profile" would stop a conversion that might
            // work.
            return true;
        }
    }

    /// <summary>
    /// Reads a DWORD per-user; a missing or malformed key reports nothing.
    /// Only HKEY_CURRENT_USER is read.
    /// </summary>
    private static int? ReadDword(string key, string name)
    {
        try
        {
            using var subKey = Registry.CurrentUser.OpenSubKey(key);
            // Only a REG_DWORD comes back as int; a string or binary value under the same name
            // reads as null, which Outlook treats like "not switched".
            return subKey?.GetValue(name) is int value ? value : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Treated the same as a missing value, so an unreadable key never reports the new
            // client.
            return null;
        }
    }
}
