/*
 * Tests L's lookup: filling named arguments, falling back from an unknown locale to English and
 * then to the key, the right-to-left flag, and that the ar and bn tables match English in keys and
 * placeholders. The last test scans every source file for T("key") calls and requires each key in
 * the English table.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using PhotoSizer.Core;
using Xunit;

namespace PhotoSizer.Tests
{
    // L keeps one current language for the process, so these tests never run beside each other.
    [CollectionDefinition("L", DisableParallelization = true)]
    public class LCollection { }

    [Collection("L")]
    public class StringsTests
    {
        /// <summary>
        /// CallerFilePath fills in this file's build-time path, so src is found beside the tests
        /// folder whatever the working directory; the source tree must be present.
        /// </summary>
        static string Src([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "..", "src");

        static Dictionary<string, string> Table(string locale) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Src(), "Strings", locale + ".json")));

        [Fact]
        public void ArgumentsAreFilledIn()
        {
            L.Set("en");
            Assert.Equal("3 of 7", L.T("progressCount", ("done", 3), ("total", 7)));
        }

        [Fact]
        public void MissingTextFallsBackToEnglishThenToTheKey()
        {
            // "xx" stands for a locale without a table.
            L.Set("xx");
            Assert.Equal("Apply", L.T("apply"));
            Assert.False(L.Rtl);
            Assert.Equal("noSuchKey", L.T("noSuchKey"));
        }

        [Fact]
        public void OnlyArabicIsRightToLeft()
        {
            L.Set("ar");
            Assert.True(L.Rtl);
            L.Set("bn");
            Assert.False(L.Rtl);
            // Switching back to English keeps later tests in the collection from starting in
            // Bengali.
            L.Set("en");
        }

        [Theory]
        [InlineData("ar")]
        [InlineData("bn")]
        public void TranslationsHaveEveryKeyWithItsPlaceholders(string locale)
        {
            Dictionary<string, string> en = Table("en"), other = Table(locale);
            // Sorting both key lists means order in the JSON is ignored, and the equality catches
            // both missing and extra keys.
            Assert.Equal(en.Keys.OrderBy(k => k), other.Keys.OrderBy(k => k));
            foreach (var (key, text) in en)
                Assert.True(Placeholders(text).SequenceEqual(Placeholders(other[key])), locale + ": " + key);

            // The table is embedded, so the window shows it.
            L.Set(locale);
            Assert.Equal(other["apply"], L.T("apply"));
            L.Set("en");
        }

        static IEnumerable<string> Placeholders(string text) =>
            Regex.Matches(text, @"\{\w+\}").Select(m => m.Value).OrderBy(v => v);

        [Fact]
        public void EveryKeyTheCodeCallsIsInEnglish()
        {
            Dictionary<string, string> en = Table("en");
            var missing = Directory.GetFiles(Src(), "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?<![\w.]|W\.)(?:L\.)?T\(""(\w+)""").Select(m => m.Groups[1].Value))
                .Where(k => !en.ContainsKey(k)).Distinct().ToList();
            Assert.Empty(missing);
        }
    }
}
