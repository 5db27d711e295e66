/*
 * Holds a JSON reply that System.Text.Json maps onto two properties: a Branding object under the
 * "branding" key and a string under the "error" key.
 */
using System.Text.Json.Serialization;

namespace Flashing;

public class BrandingResponse {
    private Branding _branding;
    private string _error;

    [JsonPropertyName("branding")]
    public Branding Branding {
        get {
            return _branding;
        }
        set {
            _branding = value;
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
}
