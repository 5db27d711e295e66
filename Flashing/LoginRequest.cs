using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// Serializing this object writes the password in clear text into the JSON. A null ImporterCode
/// goes out as JSON null.
/// </summary>
public class LoginRequest {
    private string _email;
    private string _password;
    private string _importerCode;

    [JsonPropertyName("email")]
    public string Email {
        get {
            return _email;
        }
        set {
            _email = value;
        }
    }

    [JsonPropertyName("password")]
    public string Password {
        get {
            return _password;
        }
        set {
            _password = value;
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
}
