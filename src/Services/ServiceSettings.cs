/*
 * Persists the admin list, package family and version as indented JSON in service.json under the
 * service install root, read by Load and written by Save.
 */
using System.IO;
using System.Text.Json;

namespace ObsaRex.Services;

/// <summary>Persistent service settings: admin list, the installed MSIX package family, the current version.</summary>
public sealed class ServiceSettings
{
    public List<string> Admins { get; set; } = new();
    public string PackageFamily { get; set; } = "";
    public string Version { get; set; } = "";

    public static string FilePath => Path.Combine(AppEnv.ServiceInstallRoot, "service.json");

    public static ServiceSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new ServiceSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppEnv.ServiceInstallRoot);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
