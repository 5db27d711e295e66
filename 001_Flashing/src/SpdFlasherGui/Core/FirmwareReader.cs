using System;
using System.IO;

namespace SpdFlasherGui.Core
{
    public static class FirmwareReader
    {
        public static FirmwarePackage ReadHeader(BinaryReader reader) => throw new NotImplementedException();
    }
}
