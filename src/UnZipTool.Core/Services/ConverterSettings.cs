/*
 * Keeps the LibreOffice executable path in a JSON file under local application data. Load and Save
 * each update the static property and LibreOfficeConverterEngine.ConfiguredPath together.
 */
using System.IO;
using System.Text.Json;

namespace UnZipTool.Core.Services;

public static class ConverterSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "UnZipTool",
        "converter.json");

    public static string? SofficePath { get; private set; }

    /// <summary>
    /// Several cases leave the path null: a missing file, unreadable or malformed JSON, a blank
    /// path, or a path to a file that does not exist. The result is both returned and pushed to the
    /// engine.
    /// </summary>
    public static string? Load(string? filePath = null)
    {
        var path = filePath ?? DefaultFilePath;
        try
        {
            if (!File.Exists(path))
            {
                SofficePath = null;
                LibreOfficeConverterEngine.ConfiguredPath = null;
                return null;
            }

            var model = JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(path), JsonOptions);
            SofficePath = !string.IsNullOrWhiteSpace(model?.SofficePath) && File.Exists(model!.SofficePath)
                ? model.SofficePath
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            SofficePath = null;
        }

        LibreOfficeConverterEngine.ConfiguredPath = SofficePath;
        return SofficePath;
    }

    /// <summary>
    /// The new value takes effect in memory before writing, so a failed write (its I/O or access
    /// error is swallowed) still changes the current session but not the file. Blank input is
    /// stored as null, and the path is not checked for existence.
    /// </summary>
    public static void Save(string? sofficePath, string? filePath = null)
    {
        SofficePath = string.IsNullOrWhiteSpace(sofficePath) ? null : sofficePath;
        LibreOfficeConverterEngine.ConfiguredPath = SofficePath;

        var path = filePath ?? DefaultFilePath;
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var model = new SettingsModel { SofficePath = SofficePath };
            File.WriteAllText(path, JsonSerializer.Serialize(model, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class SettingsModel
    {
        public string? SofficePath { get; set; }
    }
}
