/*
 * Saves and restores the chosen UI language as an indented JSON file holding its language code,
 * kept in a given data directory. Loading treats a missing, unreadable or malformed file as
 * English. Saving creates the directory, overwrites the file and lets I/O errors reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DesktopDataLink.Host.Localization;

/// <summary>Persists language in ui-settings.json in the connector's data directory.</summary>
internal sealed class UiSettingsStore
{
    internal const string SettingsFileName = "ui-settings.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public UiSettingsStore(string dataDirectory) =>
        _dataDirectory = dataDirectory;

    public static UiSettingsStore Default { get; } =
        new(DesktopDataLink.Core.ConnectorPaths.DefaultDataDirectory());

    private readonly string _dataDirectory;

    private string SettingsPath => Path.Combine(_dataDirectory, SettingsFileName);

    public UiLanguage LoadLanguage()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return UiLanguage.English;

            var json = File.ReadAllText(SettingsPath);
            var dto = JsonSerializer.Deserialize<UiSettingsDto>(json);
            // A JSON null literal gives a null dto, and a missing Language property leaves it
            // null; both end up as English through FromCode.
            return UiLanguageExtensions.FromCode(dto?.Language);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return UiLanguage.English;
        }
    }

    public void SaveLanguage(UiLanguage language)
    {
        // CreateDirectory does nothing when the folder exists, so a first save on a fresh
        // directory still works.
        Directory.CreateDirectory(_dataDirectory);
        var dto = new UiSettingsDto(language.Code());
        var json = JsonSerializer.Serialize(dto, SerializerOptions);
        File.WriteAllText(SettingsPath, json);
    }

    private sealed record UiSettingsDto(string Language);
}
