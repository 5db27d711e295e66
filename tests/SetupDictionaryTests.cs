/*
 * Checks that each language's string dictionary defines every resource key the code refers to.
 * Keys are pulled from the sources with regular expressions. Each dictionary's x:Key attributes
 * are read as plain XML and compared with them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace SpdFlasher.Tests
{
    /// <summary>
    /// The string dictionaries hold every key the code looks up. WPF does not load here, so the
    /// .xaml files are read as XML and the keys are found by scanning the sources.
    /// </summary>
    public class SetupDictionaryTests
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static string[] MissingKeys(string dictionary, string[] keys)
        {
            // Only direct children of the dictionary root count. Any child without an x:Key adds a
            // null to the set, which no found key matches.
            var defined = XDocument.Load(dictionary).Root!.Elements().Select(e => (string?)e.Attribute(Xaml + "Key")).ToHashSet();
            return keys.Where(k => !defined.Contains(k)).ToArray();
        }

        [Theory]
        [InlineData("he")]
        [InlineData("en")]
        [InlineData("yi")]
        public void SetupDictionaryHoldsEveryFoundKey(string language)
        {
            var src = Path.Combine(TestPaths.RepoRoot(), "SpdFlasherSetup");
            // Only literal FindResource("...") calls in MainWindow.xaml.cs are found; keys built
            // at run time are not.
            var keys = Regex.Matches(File.ReadAllText(Path.Combine(src, "MainWindow.xaml.cs")), @"FindResource\(""([^""]+)""\)")
                .Select(m => m.Groups[1].Value).Distinct().ToArray();

            // Guards against a scan that finds nothing, which would make the missing-key check
            // pass trivially.
            Assert.NotEmpty(keys);
            Assert.Empty(MissingKeys(Path.Combine(src, "Resources", $"Strings.{language}.xaml"), keys));
        }

        [Theory]
        [InlineData("he")]
        [InlineData("en")]
        [InlineData("yi")]
        public void GuiDictionaryHoldsEveryStrKey(string language)
        {
            var gui = Path.Combine(TestPaths.RepoRoot(), "SpdFlasherGui");
            var resources = Path.Combine(gui, "Resources");
            // All .cs and .xaml files count except the dictionaries under Resources, which would
            // supply the keys themselves, and build output under obj or bin.
            var sources = Directory.EnumerateFiles(gui, "*.cs", SearchOption.AllDirectories)
                .Concat(Directory.EnumerateFiles(gui, "*.xaml", SearchOption.AllDirectories).Where(f => !f.StartsWith(resources)))
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));
            var keys = sources.SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bStr_\w+").Select(m => m.Value)).Distinct().ToArray();

            Assert.NotEmpty(keys);
            Assert.Empty(MissingKeys(Path.Combine(resources, $"Strings.{language}.xaml"), keys));
        }
    }
}
