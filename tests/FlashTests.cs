using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Flashing;
using SpdFlasherGui.Core;
using Xunit;

namespace SpdFlasher.Tests
{
    public class FlashTests : IDisposable
    {
        private const uint Fdl1Address = 0x5000;
        private const uint Fdl2Address = 0x9EFFFE00;
        // Every byte value, so 0x7E and 0x7D get escaped; sizes that end in a partial chunk.
        private static readonly byte[] Fdl1 = Bytes(3000, 1), Fdl2 = Bytes(5000, 2), SystemImage = Bytes(10000, 3), UserData = Bytes(300, 5);
        /// <summary>
        /// GetTempFileName creates an empty file that the constructor then fills. xUnit builds a
        /// new instance per test, so each test gets its own file, and Dispose deletes it.
        /// </summary>
        private readonly string _pac = Path.GetTempFileName();

        public FlashTests()
        {
            File.WriteAllBytes(_pac, BuildPac("DemoPhone", "V1.2.3",
                ("FDL", Fdl1Address, Fdl1), ("FDL2", Fdl2Address, Fdl2), ("system", 0, SystemImage), ("userdata", 0, UserData)));
        }

        public void Dispose() => File.Delete(_pac);

        [Fact]
        public void FlashWritesThePartitionsReadsTheImeiAndResets()
        {
            using var device = new DownloadModeDevice { Imei = "490154203237518" };
            var progress = new List<double>();
            var imeis = new List<string>();

            PartitionFlasher.FlashPacImage(Options(device, o => o.ShouldReset = true), _ => { }, progress.Add, imeis.Add);

            Assert.Equal(Fdl1, device.Loaded[Fdl1Address]);
            Assert.Equal(Fdl2, device.Loaded[Fdl2Address]);
            Assert.Equal(SystemImage, device.Partitions["system"]);
            Assert.Equal(UserData, device.Partitions["userdata"]);
            // Progress must end at exactly 100, not merely near it.
            Assert.Equal(100, progress.Last());
            Assert.Equal(new[] { "490154203237518" }, imeis);
            Assert.True(device.Reset);
        }

        [Fact]
        public void OptionsTakeTheirOwnPaths()
        {
            using var device = new DownloadModeDevice(fdl1Running: true);

            Flash(Options(device, o =>
            {
                o.BypassFdl1 = true;
                o.ShouldReset = false;
                o.ShouldKeepCharge = true;
                o.ForceRepartition = true;
            }));

            // With BypassFdl1 set and FDL1 already running, nothing may be loaded at the FDL1
            // address.
            Assert.False(device.Loaded.ContainsKey(Fdl1Address));
            Assert.True(device.PoweredOff);
            Assert.False(device.Reset);
            Assert.True(device.KeepCharge);
            // The new table lists only the non-FDL files, in package order, each sized to its data
            // length.
            Assert.Equal(new[] { ("system", 10000u), ("userdata", 300u) }, device.PartitionTable);
        }

        [Fact]
        public void RefusedPartitionWriteThrowsNamingThePartition()
        {
            using var device = new DownloadModeDevice { RefusePartition = "userdata" };

            var ex = Assert.ThrowsAny<Exception>(() => Flash(Options(device, null)));

            // The message must name the refused partition in single quotes.
            Assert.Contains("'userdata'", ex.Message);
        }

        [Fact]
        public void EncryptedPackageFlashesInMemory()
        {
            string encrypted = _pac + ".enc";
            PackageEncryption.EncryptFile(_pac, encrypted);
            try
            {
                using var device = new DownloadModeDevice();

                Flash(Options(device, o =>
                {
                    o.PacFile = encrypted;
                    o.InMemory = true;
                }));

                Assert.Equal(SystemImage, device.Partitions["system"]);
            }
            finally
            {
                // Runs even when an assertion fails, so the encrypted copy never outlives the
                // test.
                File.Delete(encrypted);
            }
        }

        [Fact]
        public void ReaderGivesTheNameAndVersion()
        {
            using var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(_pac)));

            var package = FirmwareReader.ReadHeader(reader);

            Assert.Equal("DemoPhone", package.FwName);
            Assert.Equal("V1.2.3", package.FwVersion);
        }

        [Fact]
        public void ReaderRejectsDataThatIsNotAPac()
        {
            // 4000 bytes is longer than the 2124-byte header, so the reader has enough data and
            // must reject it on content.
            using var reader = new BinaryReader(new MemoryStream(Bytes(4000, 7)));

            var ex = Assert.Throws<InvalidDataException>(() => FirmwareReader.ReadHeader(reader));

            Assert.Contains("not a valid PAC", ex.Message);
        }

        private FlashOptions Options(DownloadModeDevice device, Action<FlashOptions>? set)
        {
            var options = new FlashOptions { PacFile = _pac, TargetPort = device.PortName };
            set?.Invoke(options);
            return options;
        }

        private static void Flash(FlashOptions options) => PartitionFlasher.FlashPacImage(options, _ => { }, _ => { }, _ => { });

        /// <summary>
        /// The cast wraps mod 256: with step 2, index 200 gives 400, stored as 144.
        /// </summary>
        private static byte[] Bytes(int count, int step) => Enumerable.Range(0, count).Select(i => (byte)(i * step)).ToArray();

        /// <summary>
        /// A PAC: the 2124-byte header, one 2580-byte table entry per file, then the files' data.
        /// </summary>
        private static byte[] BuildPac(string name, string version, params (string Id, uint Address, byte[] Data)[] files)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            Text(w, "BP_R1.0.0", 24);
            w.Write(0u);
            Text(w, name, 256);
            Text(w, version, 256);
            w.Write((uint)files.Length);
            // This must equal the bytes actually written for the header: 48 + 4 + 512 + 512 + 4 +
            // 4 + 1032 + 4 + 4 = 2124.
            w.Write(2124u);
            w.Write(new byte[5 * 4 + 200 + 3 * 4 + 800]);
            w.Write(0xFFFAFFFAu);
            w.Write(0u);
            // The first file's data starts after the header and all entries. With four files that
            // is 2124 + 4 × 2580 = 12444; the next file starts at 12444 + 3000 = 15444.
            uint offset = 2124 + 2580 * (uint)files.Length;
            foreach (var (id, address, data) in files)
            {
                // Each entry takes 4 + 3 × 512 + 4 + 8 + 4 × 4 + 1012 = 2580 bytes, matching the
                // size written here.
                w.Write(2580u);
                Text(w, id, 256);
                Text(w, id + ".img", 256);
                Text(w, "", 256);
                w.Write((uint)data.Length);
                w.Write(new byte[8]);
                w.Write(offset);
                w.Write(0u);
                w.Write(1u);
                w.Write(address);
                w.Write(new byte[16 + 996]);
                offset += (uint)data.Length;
            }
            foreach (var file in files) w.Write(file.Data);
            return stream.ToArray();
        }

        private static void Text(BinaryWriter w, string text, int chars)
        {
            // UTF-16, padded with zeros to a fixed chars × 2 bytes: "DemoPhone" takes 18 bytes
            // plus 494 zeros, for 512. Text longer than chars gives a negative size and throws.
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            w.Write(bytes);
            w.Write(new byte[chars * 2 - bytes.Length]);
        }
    }
}
