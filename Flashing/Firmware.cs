using System.Text.Json.Serialization;

namespace Flashing;

/// <summary>
/// DeleteAfterFlash 1 makes the GUI delete its downloaded copy after a successful flash.
/// </summary>
public class Firmware {
    /// <summary>
    /// A missing id reads as 0, so 0 cannot tell a real firmware from an absent id.
    /// </summary>
    private int _id;
    private string _name;
    private string _version;
    private string _whatsNew;
    private string _imageUrl;
    private string _bootKey;
    private string _fileUrl;
    private int _deleteAfterFlash;

    [JsonPropertyName("id")]
    public int Id {
        get {
            return _id;
        }
        set {
            _id = value;
        }
    }

    [JsonPropertyName("name")]
    public string Name {
        get {
            return _name;
        }
        set {
            _name = value;
        }
    }

    [JsonPropertyName("version")]
    public string Version {
        get {
            return _version;
        }
        set {
            _version = value;
        }
    }

    [JsonPropertyName("whats_new")]
    public string WhatsNew {
        get {
            return _whatsNew;
        }
        set {
            _whatsNew = value;
        }
    }

    /// <summary>
    /// Like every string here, the URLs and BootKey are null when their key is missing.
    /// </summary>
    [JsonPropertyName("image_url")]
    public string ImageUrl {
        get {
            return _imageUrl;
        }
        set {
            _imageUrl = value;
        }
    }

    [JsonPropertyName("boot_key")]
    public string BootKey {
        get {
            return _bootKey;
        }
        set {
            _bootKey = value;
        }
    }

    [JsonPropertyName("file_url")]
    public string FileUrl {
        get {
            return _fileUrl;
        }
        set {
            _fileUrl = value;
        }
    }

    /// <summary>
    /// An int on the wire, not a bool: a JSON true or false here makes System.Text.Json throw while
    /// deserializing.
    /// </summary>
    [JsonPropertyName("delete_after_flash")]
    public int DeleteAfterFlash {
        get {
            return _deleteAfterFlash;
        }
        set {
            _deleteAfterFlash = value;
        }
    }
}
