using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// A login's fields, and the new account's name and phone.
/// </summary>
public class RegisterRequest : LoginRequest {
    private string _fullName;
    private string _phone;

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
}
