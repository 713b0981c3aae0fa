using System.Windows;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Services;

/// <summary>
/// Swaps the token palette a preference calls for, by replacing one entry in application-level
/// merged dictionaries.
/// </summary>
/// <remarks>
/// <para>
/// One palette is merged at a time, so every <c>DynamicResource</c> consumer re-resolves to the new
/// values without being rebuilt. Dark and light are complete separate sets.
/// </para>
/// </remarks>
/// <param name="application">The running application whose application-level resources are updated.</param>
public sealed class ThemeSwitcher(Application application)
{
    private static readonly Uri LightPalette = new("Resources/Palette.Light.xaml", UriKind.Relative);
    private static readonly Uri DarkPalette = new("Resources/Palette.Dark.xaml", UriKind.Relative);

    private readonly Application _application = application;
    private ResourceDictionary? _current;

    /// <summary>True while the dark palette is the one in force. Meaningful only after the first
    /// <see cref="Apply"/>.</summary>
    public bool IsDark { get; private set; }

    /// <summary>Resolves the preference against the Windows setting and applies the resulting palette.</summary>
    public void Apply(ThemePreference preference)
        => Set(WindowsTheme.ShouldUseDark(preference));

    private void Set(bool dark)
    {
        // Skips reloading when the palette is unchanged. The _current check ensures the first
        // Apply always loads, even though IsDark starts false.
        if (_current is not null && dark == IsDark)
        {
            return;
        }

        // Relative URIs resolve against the application's resources, so the palette files must
        // ship at these paths.
        var next = new ResourceDictionary { Source = dark ? DarkPalette : LightPalette };
        var merged = _application.Resources.MergedDictionaries;
        if (_current is not null)
        {
            // Only the dictionary this switcher added is removed. Other merged dictionaries stay
            // in place.
            merged.Remove(_current);
        }

        // Inserting at index 0 places the palette before the other merged dictionaries, so any
        // later dictionary defining the same key takes precedence over it.
        merged.Insert(0, next);
        _current = next;
        IsDark = dark;
    }
}
