using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// Nothing here ties Token and Error together. A reply may carry either, both or neither, so
/// callers must check each one.
/// </summary>
public class LoginResponse {
    private string _token;
    private string _error;
    private UserInfo _user;

    [JsonPropertyName("token")]
    public string Token {
        get {
            return _token;
        }
        set {
            _token = value;
        }
    }

    [JsonPropertyName("error")]
    public string Error {
        get {
            return _error;
        }
        set {
            _error = value;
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
}
