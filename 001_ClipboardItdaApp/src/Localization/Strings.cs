/*
 * Translates UI text keyed by its Korean wording into the resolved app language through one shared
 * instance that raises change notifications. Use resolves System from the current UI culture. Text
 * and the indexer search catalogues that are loaded from embedded JSON on first need and cached
 * per language, and fall back to the Korean key.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Localization;

public sealed class Strings : INotifyPropertyChanged
{
    public static Strings Instance { get; } = new();

    readonly Dictionary<AppLanguage, Catalogue> _catalogues = new();
    AppLanguage _resolved = AppLanguage.Korean;

    Strings() => Use(AppLanguage.System);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Bumps on first use and whenever the resolved language changes.
    /// </summary>
    public int Revision { get; private set; }
    public AppLanguage Resolved => _resolved;

    public void Use(AppLanguage language)
    {
        var resolved = Resolve(language);
        // Revision starts at 0, so the constructor's first call always bumps it, even when the
        // result equals the Korean default. Later calls with the same result do nothing.
        if (resolved == _resolved && Revision > 0) return;
        _resolved = resolved;
        Revision++;
        // Both events fire only on a real change, so bindings on Revision re-read every translated
        // string.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Resolved)));
    }

    static AppLanguage Resolve(AppLanguage language)
    {
        if (language != AppLanguage.System) return language;
        // Example: a UI culture of ja-JP gives Japanese, and any other language such as de gives
        // English.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "ko" => AppLanguage.Korean,
            "ja" => AppLanguage.Japanese,
            _ => AppLanguage.English,
        };
    }

    public string this[string korean] => Text(korean);

    /// <summary>
    /// Null or empty keys come back unchanged and load no catalogue. A key missing from both
    /// catalogues returns itself, so the text shows in Korean.
    /// </summary>
    public string Text(string korean) =>
        string.IsNullOrEmpty(korean) ? korean
        : Catalogue.For(_resolved, _catalogues).Lookup(korean) ?? korean;

    public string Format(string korean, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, Text(korean), values);

    /// <summary>The window catalogue and the shared catalogue, merged.</summary>
    sealed class Catalogue
    {
        readonly Dictionary<string, string> _windows;
        readonly Dictionary<string, string> _shared;

        public Catalogue(Dictionary<string, string> windows, Dictionary<string, string> shared)
        {
            _windows = windows;
            _shared = shared;
        }

        /// <summary>
        /// The window catalogue wins when both hold the same key.
        /// </summary>
        public string? Lookup(string korean) =>
            _windows.TryGetValue(korean, out var text) ? text
            : _shared.TryGetValue(korean, out text) ? text
            : null;

        public static Catalogue For(AppLanguage language, Dictionary<AppLanguage, Catalogue> cache)
        {
            if (cache.TryGetValue(language, out var cached)) return cached;
            // Korean and any other value load the ko resources.
            var code = language switch { AppLanguage.English => "en", AppLanguage.Japanese => "ja", _ => "ko" };
            var catalogue = new Catalogue(
                Read($"windows.{code}.json"),
                Read($"shared.{code}.json"));
            cache[language] = catalogue;
            return catalogue;
        }

        static Dictionary<string, string> Read(string name)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream(
                    $"ClipboardItda.App.Localization.{name}");
                // A missing resource gives an empty catalogue, so every lookup falls back to the
                // key.
                if (stream is null) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            }
            catch (Exception)
            {
                // An unreadable catalogue is an untranslated surface, not a crashed one.
                return new Dictionary<string, string>();
            }
        }
    }
}
