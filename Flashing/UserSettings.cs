using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// The options and session that SettingsStore keeps between starts. The defaults match the view
/// model's own; a null LastUser or LastLanguage lets the readers fall back on "guest" and "he".
/// </summary>
public class UserSettings {
    /// <summary>
    /// The token is stored as plain text, like every other field here.
    /// </summary>
    private string _authToken;
    private string _lastUser;
    /// <summary>
    /// The config is kept as a JSON string inside this JSON, escaped rather than nested, so it must
    /// be parsed a second time on load.
    /// </summary>
    private string _lastConfigJson;
    /// <summary>
    /// When this is not blank, UpdateChecker uses it ahead of the file beside the program.
    /// </summary>
    private string _importerCode;
    private string _lastLanguage;
    /// <summary>
    /// These initializers also apply on deserializing: a settings file without the key keeps true,
    /// not false. Changing them changes how older files load.
    /// </summary>
    private bool _isAutoFlash = true;
    private bool _isBypassFdl;
    private bool _shouldReset = true;
    private bool _shouldKeepCharge = true;
    private bool _isForceRepartition;
    /// <summary>
    /// The stored path may no longer exist, so check it before use.
    /// </summary>
    private string _lastPacPath;

    [JsonPropertyName("auth_token")]
    public string AuthToken {
        get {
            return _authToken;
        }
        set {
            _authToken = value;
        }
    }

    [JsonPropertyName("last_user")]
    public string LastUser {
        get {
            return _lastUser;
        }
        set {
            _lastUser = value;
        }
    }

    [JsonPropertyName("last_config_json")]
    public string LastConfigJson {
        get {
            return _lastConfigJson;
        }
        set {
            _lastConfigJson = value;
        }
    }

    [JsonPropertyName("importer_code")]
    public string ImporterCode {
        get {
            return _importerCode;
        }
        set {
            _importerCode = value;
        }
    }

    [JsonPropertyName("last_language")]
    public string LastLanguage {
        get {
            return _lastLanguage;
        }
        set {
            _lastLanguage = value;
        }
    }

    [JsonPropertyName("is_auto_flash")]
    public bool IsAutoFlash {
        get {
            return _isAutoFlash;
        }
        set {
            _isAutoFlash = value;
        }
    }

    [JsonPropertyName("is_bypass_fdl")]
    public bool IsBypassFdl {
        get {
            return _isBypassFdl;
        }
        set {
            _isBypassFdl = value;
        }
    }

    [JsonPropertyName("should_reset")]
    public bool ShouldReset {
        get {
            return _shouldReset;
        }
        set {
            _shouldReset = value;
        }
    }

    [JsonPropertyName("should_keep_charge")]
    public bool ShouldKeepCharge {
        get {
            return _shouldKeepCharge;
        }
        set {
            _shouldKeepCharge = value;
        }
    }

    [JsonPropertyName("is_force_repartition")]
    public bool IsForceRepartition {
        get {
            return _isForceRepartition;
        }
        set {
            _isForceRepartition = value;
        }
    }

    [JsonPropertyName("last_pac_path")]
    public string LastPacPath {
        get {
            return _lastPacPath;
        }
        set {
            _lastPacPath = value;
        }
    }
}
