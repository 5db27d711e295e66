/*
 * Carries the result of an update check as a JSON object whose snake_case keys System.Text.Json
 * maps onto these properties. Each property is a plain settable value with no checks, so any
 * agreement between them, such as a package URL only when an update exists, is left to whoever
 * fills it in.
 */
using System.Text.Json.Serialization;

namespace Flashing;

public class UpdateCheckResult {
    private bool _hasUpdate;
    private string _currentVersion;
    private string _latestVersion;
    private string _packageUrl;
    private string _releaseNotes;
    private bool _isMandatory;
    private string _error;

    /// <summary>
    /// A missing "has_update" key leaves this false, since that is the default for bool; the same
    /// holds for "is_mandatory".
    /// </summary>
    [JsonPropertyName("has_update")]
    public bool HasUpdate {
        get {
            return _hasUpdate;
        }
        set {
            _hasUpdate = value;
        }
    }

    [JsonPropertyName("current_version")]
    public string CurrentVersion {
        get {
            return _currentVersion;
        }
        set {
            _currentVersion = value;
        }
    }

    [JsonPropertyName("latest_version")]
    public string LatestVersion {
        get {
            return _latestVersion;
        }
        set {
            _latestVersion = value;
        }
    }

    [JsonPropertyName("package_url")]
    public string PackageUrl {
        get {
            return _packageUrl;
        }
        set {
            _packageUrl = value;
        }
    }

    [JsonPropertyName("release_notes")]
    public string ReleaseNotes {
        get {
            return _releaseNotes;
        }
        set {
            _releaseNotes = value;
        }
    }

    [JsonPropertyName("is_mandatory")]
    public bool IsMandatory {
        get {
            return _isMandatory;
        }
        set {
            _isMandatory = value;
        }
    }

    /// <summary>
    /// Stays null when the JSON has no "error" key, as do the other string properties.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error {
        get {
            return _error;
        }
        set {
            _error = value;
        }
    }
}
