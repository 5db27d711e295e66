using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// Both flags default to false, so a setting whose keys are missing reads as not visible and not
/// enabled.
/// </summary>
public class CheckboxSetting {
    private bool _isVisible;
    private bool _isEnabled;

    [JsonPropertyName("is_visible")]
    public bool IsVisible {
        get {
            return _isVisible;
        }
        set {
            _isVisible = value;
        }
    }

    [JsonPropertyName("is_enabled")]
    public bool IsEnabled {
        get {
            return _isEnabled;
        }
        set {
            _isEnabled = value;
        }
    }
}
