using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// Each key is optional: one the JSON leaves out stays null, so every reader needs a fallback text
/// or image.
/// </summary>
public class Branding {
    private string _importerName;
    private string _customTitle;
    private string _appIconUrl;
    private string _appLogoUrl;

    [JsonPropertyName("importer_name")]
    public string ImporterName {
        get {
            return _importerName;
        }
        set {
            _importerName = value;
        }
    }

    [JsonPropertyName("custom_title")]
    public string CustomTitle {
        get {
            return _customTitle;
        }
        set {
            _customTitle = value;
        }
    }

    /// <summary>
    /// Both URLs are kept as plain text; nothing here checks that they are well formed.
    /// </summary>
    [JsonPropertyName("app_icon_url")]
    public string AppIconUrl {
        get {
            return _appIconUrl;
        }
        set {
            _appIconUrl = value;
        }
    }

    [JsonPropertyName("app_logo_url")]
    public string AppLogoUrl {
        get {
            return _appLogoUrl;
        }
        set {
            _appLogoUrl = value;
        }
    }
}
