using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiteRa.Desktop;

/// <summary>
/// Where the server is, which key to use with it and the language of the program. The
/// settings are kept as client.json in the roaming application data folder.
/// </summary>
public sealed class ClientSettings
{
    private const string MachineKey = "SOFTWARE\\MiteRa Desktop";

    public string ServerUrl { get; set; } = "http://192.168.120.2:5091";

    public string ApiKey { get; set; } = "";

    // el | en. New accounts start in Greek.
    public string Language { get; set; } = "el";

    // Accepts what a person types ("server", "server:5091/", "https://server") and turns it
    // into a full address; without a port the server's own port 5091 is added.
    public static string NormalizeUrl(string value)
    {
        var url = value.Trim().TrimEnd('/');
        if (url.Length == 0)
            return url;
        if (!url.Contains("://"))
            url = "http://" + url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsDefaultPort
            && !url[(url.IndexOf("://") + 3)..].Contains(':'))
            url = $"{uri.Scheme}://{uri.Host}:5091{uri.PathAndQuery.TrimEnd('/')}";
        return url;
    }

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiteRa");

    private static string FilePath => Path.Combine(Folder, "client.json");

    public static ClientSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new();
            Log("loaded language=" + settings.Language);
            return settings;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            Log("no settings: " + e.Message);
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        Log("saved language=" + Language);
    }

    // A small start-up log next to the settings; it starts over once it grows past ~100 KB.
    // Logging must never stop the program, so every failure here is ignored.
    internal static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, "startup.log");
            if (File.Exists(path) && new FileInfo(path).Length > 100000)
                File.Delete(path);
            // ProductVersion may carry a "+..." suffix, and only the part before it is logged.
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{Application.ProductVersion.Split('+')[0]} {line}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
