using System.Collections.Generic;

namespace SpdFlasherGui.Core
{
    /// <summary>
    /// What FirmwareReader takes from a PAC: the product name and version that the GUI shows, and
    /// the file table that PartitionFlasher sends from.
    /// </summary>
    public class FirmwarePackage
    {
        public string FwName { get; set; } = string.Empty;
        public string FwVersion { get; set; } = string.Empty;
        public List<FirmwareEntry> Entries { get; } = new();
    }

    /// <summary>
    /// One file of a PAC's file table.
    /// </summary>
    public class FirmwareEntry
    {
        /// <summary>
        /// "FDL" and "FDL2" are the download programs; any other ID names the partition that the
        /// data is written to.
        /// </summary>
        public string FileId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long DataSize { get; set; }

        /// <summary>
        /// Counted from the start of the package.
        /// </summary>
        public long DataOffset { get; set; }

        /// <summary>
        /// The first of the entry's addresses: where FDL1 and FDL2 are loaded and run.
        /// </summary>
        public uint Address { get; set; }
    }
}
