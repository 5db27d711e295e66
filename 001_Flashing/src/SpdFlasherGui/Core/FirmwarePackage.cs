namespace SpdFlasherGui.Core
{
    public class FirmwarePackage
    {
        public string FwName { get; set; } = string.Empty;
        public string FwVersion { get; set; } = string.Empty;
    }
}
