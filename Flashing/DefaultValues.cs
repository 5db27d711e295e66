/*
 * Holds two shared, writable static strings, each filled once from the string table when the class
 * initializes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Resources;
namespace Flashing
{
    public static class DefaultValues
    {
        public static string ImporterCode = StringTable.DecodedString91();
        public static string DefaultSubtitle = StringTable.DecodedString399();
    }
}
