using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Services;

/// <summary>
/// The user's choices and this computer's identity, kept in one small JSON file. The identity is
/// kept because <see cref="ClientIdentity.Create"/> makes a new id on every call.
/// </summary>
public sealed record EngineSettings(
    AppLanguage Language,
    ThemePreference Theme,
    ClipboardTransport Transport,
    string? UpdateFeed,
    ClientIdentity Client)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The saved settings, or new ones (saved at once) when there are none yet.</summary>
    public static EngineSettings Load(string path)
    {
        if (File.Exists(path) && JsonSerializer.Deserialize<EngineSettings>(File.ReadAllText(path), Json) is { } saved)
            return saved;
        var made = new EngineSettings(AppLanguage.System, ThemePreference.System, ClipboardTransport.Lan, null, ClientIdentity.Create());
        made.Save(path);
        return made;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
