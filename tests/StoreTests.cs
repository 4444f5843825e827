/*
 * Tests that settings, user presets and history written through one Store come back in a new Store
 * on the same file, that AddPreset refuses some sizes and sorts the rest, and that a malformed
 * file yields defaults. Each test works in its own temporary folder, which Dispose removes
 * afterwards.
 */
using System;
using System.IO;
using PhotoSizer.Core;
using Xunit;

namespace PhotoSizer.Tests
{
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test its own folder, since xUnit creates a new instance of the class
        /// for every test.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "photosizer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the last test creates the "sub" folder itself, so the first test can pass only if
        /// Store's writes create it.
        /// </summary>
        string SettingsFile => Path.Combine(_dir, "sub", "settings.json");

        public void Dispose()
        {
            // The recursive delete also removes "sub" and the file, and the check skips tests that
            // left nothing on disk.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SettingsPresetsAndHistorySurviveANewStore()
        {
            var store = new Store(SettingsFile);
            store.S.Theme = "dark";
            store.S.Locale = "ar";
            Assert.True(store.AddPreset(300));
            store.AddHistory(new HistoryEntry { Name = "a.jpg", Bytes = 10 });
            store.AddHistory(new HistoryEntry { Name = "b.jpg", Bytes = 20, Width = 8, At = new DateTime(2026, 1, 2) });

            // The second Store shares nothing with the first except the file, so each assertion
            // below proves that value was written to disk.
            var again = new Store(SettingsFile);
            Assert.Equal("dark", again.S.Theme);
            Assert.Equal("ar", again.S.Locale);
            Assert.Equal(new[] { 300 }, again.S.MyPresets);
            // b.jpg was added last but is expected first, so history reads back newest first.
            Assert.Equal(new[] { "b.jpg", "a.jpg" }, again.History.ConvertAll(h => h.Name));
            Assert.Equal(8, again.History[0].Width);
            Assert.Equal(new DateTime(2026, 1, 2), again.History[0].At);
        }

        [Fact]
        public void AddPresetRefusesBuiltInAndRepeatedSizesAndKeepsOrder()
        {
            var store = new Store(SettingsFile);
            Assert.False(store.AddPreset(100));
            Assert.True(store.AddPreset(700));
            Assert.False(store.AddPreset(700));
            Assert.True(store.AddPreset(30));
            // 30 was added after 700 yet is listed first, so presets are expected in ascending
            // order rather than insertion order.
            Assert.Equal(new[] { 30, 700 }, store.S.MyPresets);
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // The file is deliberately malformed, not missing.
            File.WriteAllText(SettingsFile, "{ not json");
            var store = new Store(SettingsFile);
            Assert.Equal("system", store.S.Theme);
            Assert.Equal("en", store.S.Locale);
            Assert.Empty(store.S.MyPresets);
            Assert.Empty(store.History);
        }
    }
}
