using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// The account as both the login reply and the account config carry it.
/// </summary>
public class UserInfo {
    private int _id;
    private string _email;
    /// <summary>
    /// Role is free text. Nothing here limits it to known values, so comparisons must handle null
    /// and unknown roles.
    /// </summary>
    private string _role;
    /// <summary>
    /// A missing can_flash reads as false, so an incomplete reply does not grant flashing through
    /// this default.
    /// </summary>
    private bool _canFlash;
    private string _fullName;
    private string _phone;
    private string _avatarUrl;
    /// <summary>
    /// Branding has an ImporterName under the same JSON key. The two are separate fields, and
    /// nothing here keeps them equal.
    /// </summary>
    private string _importerName;

    [JsonPropertyName("id")]
    public int Id {
        get {
            return _id;
        }
        set {
            _id = value;
        }
    }

    [JsonPropertyName("email")]
    public string Email {
        get {
            return _email;
        }
        set {
            _email = value;
        }
    }

    [JsonPropertyName("role")]
    public string Role {
        get {
            return _role;
        }
        set {
            _role = value;
        }
    }

    [JsonPropertyName("can_flash")]
    public bool CanFlash {
        get {
            return _canFlash;
        }
        set {
            _canFlash = value;
        }
    }

    [JsonPropertyName("full_name")]
    public string FullName {
        get {
            return _fullName;
        }
        set {
            _fullName = value;
        }
    }

    [JsonPropertyName("phone")]
    public string Phone {
        get {
            return _phone;
        }
        set {
            _phone = value;
        }
    }

    [JsonPropertyName("avatar_url")]
    public string AvatarUrl {
        get {
            return _avatarUrl;
        }
        set {
            _avatarUrl = value;
        }
    }

    [JsonPropertyName("importer_name")]
    public string ImporterName {
        get {
            return _importerName;
        }
        set {
            _importerName = value;
        }
    }
}
