using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// SessionState caches it as JSON and reads it back, so every key must round-trip.
/// </summary>
public class AppConfig {
    /// <summary>
    /// Every field starts null, and a key missing from the JSON leaves its field null. Readers must
    /// check Permissions, Firmwares and CheckboxSettings before they use them.
    /// </summary>
    private string _error;
    private Dictionary<string, bool> _permissions;
    private List<Firmware> _firmwares;
    private Dictionary<string, CheckboxSetting> _checkboxSettings;
    private UserInfo _user;
    private Branding _branding;

    [JsonPropertyName("error")]
    public string Error {
        get {
            return _error;
        }
        set {
            _error = value;
        }
    }

    [JsonPropertyName("permissions")]
    public Dictionary<string, bool> Permissions {
        get {
            return _permissions;
        }
        set {
            _permissions = value;
        }
    }

    [JsonPropertyName("firmwares")]
    public List<Firmware> Firmwares {
        get {
            return _firmwares;
        }
        set {
            _firmwares = value;
        }
    }

    /// <summary>
    /// The wire keys are snake_case and come from the attributes, so renaming a property does not
    /// change the JSON it reads or writes.
    /// </summary>
    [JsonPropertyName("checkbox_settings")]
    public Dictionary<string, CheckboxSetting> CheckboxSettings {
        get {
            return _checkboxSettings;
        }
        set {
            _checkboxSettings = value;
        }
    }

    [JsonPropertyName("user")]
    public UserInfo User {
        get {
            return _user;
        }
        set {
            _user = value;
        }
    }

    [JsonPropertyName("branding")]
    public Branding Branding {
        get {
            return _branding;
        }
        set {
            _branding = value;
        }
    }
}
