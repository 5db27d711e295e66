using System.IO;
using System.Text;

namespace SpdFlasherGui.Core
{
    /// <summary>
    /// Reads a Spreadtrum PAC: UTF-16LE text fields and little-endian numbers.
    /// </summary>
    public static class FirmwareReader
    {
        private const int HeaderSize = 2124;
        private const int EntrySize = 2580;
        private const uint Magic = 0xFFFAFFFA;

        /// <summary>
        /// Reads the header and the file table of the PAC that starts at the reader's position. The
        /// stream must be seekable: a file, or a package decrypted into memory.
        /// </summary>
        public static FirmwarePackage ReadHeader(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            long start = stream.Position;
            long length = stream.Length - start;
            if (length < HeaderSize) throw NotPac("it is shorter than a PAC header");

            // Header: version[24], size, product name[256], product version[256], file count,
            // file-table offset, mode, flash type, NAND strategy, NV backup, NAND page type,
            // alias[100], OMA DM product flag, is OMA DM, is preload, reserved[200 uint32], magic,
            // CRC1 and CRC2 (uint16 each).
            Skip(reader, 48 + 4);
            var package = new FirmwarePackage
            {
                FwName = ReadText(reader, 256),
                FwVersion = ReadText(reader, 256)
            };
            uint fileCount = reader.ReadUInt32();
            uint tableOffset = reader.ReadUInt32();
            Skip(reader, 5 * 4 + 200 + 3 * 4 + 800);
            if (reader.ReadUInt32() != Magic) throw NotPac("its magic number is wrong");
            // The CRCs are not checked: the magic and the bounds below already reject data that is
            // not a PAC, and a damaged image is caught by the device's own checks.
            if (tableOffset < HeaderSize || tableOffset + (long)fileCount * EntrySize > length)
                throw NotPac("its file table lies outside the file");

            for (long i = 0; i < fileCount; i++)
            {
                stream.Position = start + tableOffset + i * EntrySize;
                // Entry: entry size, file ID[256], file name[256], file version[256], data size,
                // file flag, check flag, data offset, omit flag, address count, addresses[5],
                // reserved[996 bytes].
                Skip(reader, 4);
                var entry = new FirmwareEntry
                {
                    FileId = ReadText(reader, 256),
                    FileName = ReadText(reader, 256)
                };
                Skip(reader, 512);
                entry.DataSize = reader.ReadUInt32();
                Skip(reader, 8);
                entry.DataOffset = reader.ReadUInt32();
                Skip(reader, 8);
                entry.Address = reader.ReadUInt32();
                if (entry.DataOffset + entry.DataSize > length)
                    throw NotPac($"the data of {entry.FileId} lies outside the file");
                package.Entries.Add(entry);
            }
            return package;
        }

        /// <summary>
        /// A fixed field of UTF-16 characters, cut at its first NUL.
        /// </summary>
        private static string ReadText(BinaryReader reader, int chars)
        {
            string text = Encoding.Unicode.GetString(reader.ReadBytes(chars * 2));
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        // BinaryReader reads no further ahead than the value it returns, so moving the stream
        // under it is safe.
        private static void Skip(BinaryReader reader, int bytes) => reader.BaseStream.Seek(bytes, SeekOrigin.Current);

        private static InvalidDataException NotPac(string reason) =>
            new InvalidDataException($"The file is not a valid PAC firmware package: {reason}.");
    }
}
