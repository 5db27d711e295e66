using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Resources;
namespace Flashing
{
    public static class DefaultValues
    {
        public static string DefaultStringOne = StringTable.DecodedString91();
        public static string DefaultStringTwo = StringTable.DecodedString399();
    }
}
