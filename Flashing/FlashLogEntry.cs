using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// Every property is written on serializing, so unset strings go out as null and unset ints as 0
/// unless the serializer options say otherwise.
/// </summary>
public class FlashLogEntry {
    private string _action;
    private string _device;
    private string _status;
    private string _details;
    /// <summary>
    /// The IMEI is kept as text, so leading zeros survive; as a number they would be lost.
    /// </summary>
    private string _imei;
    private string _attemptId;
    private int _firmwareId;
    private string _firmwareName;
    private string _firmwareVersion;
    private string _stage;
    private int _durationSeconds;

    [JsonPropertyName("action")]
    public string Action {
        get {
            return _action;
        }
        set {
            _action = value;
        }
    }

    [JsonPropertyName("device")]
    public string Device {
        get {
            return _device;
        }
        set {
            _device = value;
        }
    }

    [JsonPropertyName("status")]
    public string Status {
        get {
            return _status;
        }
        set {
            _status = value;
        }
    }

    [JsonPropertyName("details")]
    public string Details {
        get {
            return _details;
        }
        set {
            _details = value;
        }
    }

    [JsonPropertyName("imei")]
    public string Imei {
        get {
            return _imei;
        }
        set {
            _imei = value;
        }
    }

    [JsonPropertyName("attempt_id")]
    public string AttemptId {
        get {
            return _attemptId;
        }
        set {
            _attemptId = value;
        }
    }

    /// <summary>
    /// An entry with no firmware set sends 0 here, the same as a missing id in Firmware.
    /// </summary>
    [JsonPropertyName("firmware_id")]
    public int FirmwareId {
        get {
            return _firmwareId;
        }
        set {
            _firmwareId = value;
        }
    }

    [JsonPropertyName("firmware_name")]
    public string FirmwareName {
        get {
            return _firmwareName;
        }
        set {
            _firmwareName = value;
        }
    }

    [JsonPropertyName("firmware_version")]
    public string FirmwareVersion {
        get {
            return _firmwareVersion;
        }
        set {
            _firmwareVersion = value;
        }
    }

    [JsonPropertyName("stage")]
    public string Stage {
        get {
            return _stage;
        }
        set {
            _stage = value;
        }
    }

    /// <summary>
    /// Whole seconds only. A caller holding 1 min 30.6 s must round or truncate it to an int,
    /// giving 91 or 90.
    /// </summary>
    [JsonPropertyName("duration_seconds")]
    public int DurationSeconds {
        get {
            return _durationSeconds;
        }
        set {
            _durationSeconds = value;
        }
    }
}
