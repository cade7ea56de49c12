/*
 * Keeps the window size, language, fonts, theme, UI shift and remembered folders, and stores them
 * as indented JSON. Load reads the file if it exists and ignores any read or parse failure. It
 * then repairs the loaded values, so callers always get a usable object. Save writes to a
 * temporary file and then moves it over the real one, and it swallows every error. The file sits
 * next to the executable unless Paths.Released is true, in which case it goes under Paths.Config.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVan.Core;

public sealed class Settings
{
    /// <summary>
    /// Load falls back to this log size whenever the stored size is outside 9–14.
    /// </summary>
    public const double UsualLogSize = 10.5;
    
    /// <summary>
    /// Case-insensitive matching lets keys written in any letter case bind to the properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    
    public double Width { get; set; }
    public double Height { get; set; }
    
    // "" — язык системы. "ru"/"en" — язык, выбранный пользователем.
    public string Lang { get; set; } = "";

    /// <summary>
    /// Computed rather than stored: any Lang other than "ru" or "en" follows the UI culture, so an
    /// empty Lang on a German system gives "en".
    /// </summary>
    [JsonIgnore]
    public string LanguageInUse
        => Lang switch { "ru" => "ru", "en" => "en",
            _ => !string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) ? "en" : "ru" };
    
    // шрифты
    public string UiFont { get; set; } = "";
    public string LogFont { get; set; } = "";
    public double LogSize { get; set; } = UsualLogSize;
    
    public double UiShift { get; set; }
    public string Look { get; set; } = "codedark";
    
    // Запомненные папки. "" — ещё не было выбора.
    public string TargetFolder { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    
    public static string FilePath => !Paths.Released
        ? Path.Combine(AppContext.BaseDirectory, "window_settings.json")
        : Path.Combine(Paths.Config, "window_settings.json");

    public static Settings Load()
    {
        Settings result = null;
        try
        {
            if (File.Exists(FilePath))
                result = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
        }
        catch
        {
            // Битый файл не мешает запуску.
        }

        result ??= new Settings();
        // Any theme name outside the four known ones is replaced by the default.
        if (result.Look is not "vault" and not "dark" and not "codedark" and not "light")
            result.Look = "codedark";
        
        // An explicit JSON null can set these strings to null, and the rest of the code expects ""
        // for "not chosen".
        result.Lang ??= ""; 
        result.UiFont ??= "";
        result.LogFont ??= "";
        result.TargetFolder ??= "";
        result.SourceFolder ??= "";
        // Snaps to the nearest half step within -1..2; for example 0.7 becomes round(1.4)=1, then
        // 1/2 = 0.5.
        result.UiShift = Math.Clamp(Math.Round(result.UiShift * 2) / 2, -1d, 2d);
        // The negated pattern also resets NaN, which fails both comparisons.
        if (!(result.LogSize is >= 9 and <= 14)) result.LogSize = UsualLogSize;

        return result;
    }
    
    /// <summary>
    /// Writing a temporary file and then moving it means a failed write leaves the previous file
    /// intact; on failure only the leftover temporary file is removed.
    /// </summary>
    public void Save()
    {
        var tmp = FilePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch
            {
            }
        }
    }
}
