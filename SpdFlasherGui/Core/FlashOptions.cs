namespace SpdFlasherGui.Core
{
    public class FlashOptions
    {
        /// <summary>
        /// Paths start empty, not null, and every flag starts false. UserSettings, by contrast,
        /// starts ShouldReset and ShouldKeepCharge at true.
        /// </summary>
        public string PacFile { get; set; } = string.Empty;
        public string TargetPort { get; set; } = string.Empty;
        public bool InMemory { get; set; }
        public int DebugLevel { get; set; }
        public bool BypassFdl1 { get; set; }
        public bool ShouldReset { get; set; }
        public bool ShouldKeepCharge { get; set; }
        public bool ForceRepartition { get; set; }
    }
}
