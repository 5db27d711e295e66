using System.Text.Json.Serialization;

namespace Flashing;

public class RegisterRequest {
    private string _email;
    private string _password;
    private string _importerCode;
    private string _fullName;
    private string _phone;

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
