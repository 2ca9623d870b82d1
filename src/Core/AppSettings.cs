using System.IO;
using System.Text.Json;

namespace DistantDesktop.Core;

/// <summary>Per-user preferences, kept in %AppData% so an update never resets them.</summary>
public sealed class AppSettings
{
    // The relay's default address, host and port.
    public const string DefaultRelayAddress = "dd.server.syrevo.com:7777";

    public string RelayAddress { get; set; } = DefaultRelayAddress;
    public bool AllowRemoteInput { get; set; } = true;
    public bool RequestControl { get; set; } = true;
    public int Quality { get; set; } = 70;
    public int ScalePercent { get; set; } = 80;
    public int Fps { get; set; } = 15;

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DistantDesktop");
            return Path.Combine(dir, "settings.json");
        }
    }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Settings that fail to save just fall back to defaults next time.
        }
    }
}
