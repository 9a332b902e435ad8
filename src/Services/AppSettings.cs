using System.Text.Json;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// The user's choices that outlive a session: the project folder and the build options.
/// </summary>
public class AppSettings
{
    public string ProjectPath { get; set; } = string.Empty;
    public string BuildTargetPlatform { get; set; } = "N64";
    public string BuildVersion { get; set; } = "us";
    public string BuildCompiler { get; set; } = "ido";
    public string BuildGrucode { get; set; } = "f3d_old";
    public bool BuildNonMatching { get; set; }
    public bool BuildCompare { get; set; }
    public string BuildEnvironment { get; set; } = "WSL";
    /// <summary>
    /// Parallel make jobs; zero uses one job per processor.
    /// </summary>
    public int BuildJobs { get; set; }
    public bool BuildCorruptorRom { get; set; }
    public bool AutoRunEmulator { get; set; }
    public string EmulatorPath { get; set; } = string.Empty;
}

/// <summary>
/// Keeps AppSettings as JSON in the user's application-data folder.
/// </summary>
public class SettingsService
{
    private readonly string _path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sm64DecompLevelViewer", "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public AppSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
