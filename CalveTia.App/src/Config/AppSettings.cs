using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalveTia.App.Config;

/// <summary>settings.json in the data folder: the language choice and the server the agent talks to.</summary>
[SupportedOSPlatform("windows")]
public sealed class AppSettings
{
    /// <summary>The languages the app ships; App.ApplyCulture and MatchOsCultureOrEnglish both read it.</summary>
    public static readonly string[] SupportedLanguages =
        ["tr", "en", "es", "de", "fr", "pt", "ru", "ar", "zh-Hans", "ja"];

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? PreferredLanguage { get; set; }

    /// <summary>The server's address; a run on another machine points it elsewhere in settings.json.</summary>
    public string ServerUrl { get; set; } = "https://vendor.example/";

    /// <summary>Ends with '/', so ApiClient's relative paths resolve under it.</summary>
    [JsonIgnore]
    public Uri ServerHttpBase => new(ServerUrl.EndsWith('/') ? ServerUrl : ServerUrl + "/");

    [JsonIgnore]
    public Uri ServerWsBase => new UriBuilder(ServerHttpBase)
    {
        Scheme = ServerHttpBase.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
    }.Uri;

    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        settings ??= new AppSettings();
        // Without a saved choice the OS language stays, so App's second ApplyCulture does not undo it.
        settings.PreferredLanguage ??= MatchOsCultureOrEnglish(CultureInfo.InstalledUICulture);
        return settings;
    }

    public void Save() => File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, JsonOptions));

    /// <summary>The supported language of the culture or its nearest parent (de-DE gives de, zh-CN gives zh-Hans), else "en".</summary>
    public static string MatchOsCultureOrEnglish(CultureInfo culture)
    {
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            var match = SupportedLanguages.FirstOrDefault(l => string.Equals(l, c.Name, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return "en";
    }
}
