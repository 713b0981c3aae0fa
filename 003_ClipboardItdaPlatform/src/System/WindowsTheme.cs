using Microsoft.Win32;

namespace ClipboardItda.Platform.System;

/// <summary>Resolves the user's appearance choice against the Windows setting.</summary>
public static class WindowsTheme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Light is false and Dark is true; System follows the current user's "apps use light theme"
    /// setting, where 0 means dark. A missing or unreadable setting reads as light.
    /// </summary>
    public static bool ShouldUseDark(ThemePreference preference) => preference switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => AppsUseDark(),
    };

    private static bool AppsUseDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception error) when (error is global::System.Security.SecurityException or global::System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
