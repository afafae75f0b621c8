/*
 * Tests the two ways config values reach the overlay: a FileConfigSource reading the overlay's own
 * Settings file from disk, and a LiveConfigSource wrapping a ConfigFile that a mod has bound. The
 * constructor gives each test a fresh temp directory, and Dispose removes it. LoadedMod seeds a
 * file with a stale entry before binding, and EditOutside imitates another program rewriting that
 * file. The live tests walk one source through setting, saving, an outside change, reloading, a
 * read failure and the drag-then-commit cycle, checking both the bound ConfigEntry and the text on
 * disk after each step.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ReConfig.Config;
using ReConfig.Overlay;
using ReConfig.Platform;
using Xunit;

namespace ReConfig.Tests
{
    // The overlay's own settings in their BepInEx file, and a loaded mod's live ConfigFile edited
    // through LiveConfigSource.
    public sealed class LiveConfigTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "reconfig-live-" + System.Guid.NewGuid().ToString("N"));
        private readonly string _path;

        public LiveConfigTests()
        {
            Directory.CreateDirectory(_dir);
            _path = Path.Combine(_dir, "com.example.somemod.cfg");
        }

        public void Dispose()
        {
            // Deletion can fail while a handle is still open; the directory is then left behind
            // rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static Setting Find(ConfigSource source, string section, string key)
        {
            // Single throws on no match and on more than one, so every lookup also asserts that
            // the key appears exactly once.
            return source.AllSettings().Single(s => s.Section == section && s.Key == key);
        }

        // A mod's file with an unused value from an older version, then the mod binding its settings.
        private (ConfigFile File, ConfigEntry<float> Speed, LiveConfigSource Live) LoadedMod()
        {
            // Written before the ConfigFile exists, so Gone is read from disk but never bound,
            // which makes it an orphan entry.
            File.WriteAllText(_path, "[Old]\n\nGone = 42\n");
            // The false keeps BepInEx from saving on construction, so the file starts exactly as
            // written above.
            var file = new ConfigFile(_path, false, new BepInPlugin("com.example.somemod", "Some Mod", "1.2.3"));
            var speed = file.Bind("General", "Speed", 1f,
                new ConfigDescription("How fast", new AcceptableValueRange<float>(0.5f, 10f)));
            var live = new LiveConfigSource(file, "Some Mod", "1.2.3", "com.example.somemod");
            return (file, speed, live);
        }

        private void EditOutside(string from, string to)
        {
            string text = File.ReadAllText(_path);
            Assert.Contains(from, text);
            File.WriteAllText(_path, text.Replace(from, to));
            // Moving the write time a minute ahead keeps it distinct from the previous write even
            // when both fall in one timestamp tick.
            File.SetLastWriteTimeUtc(_path, DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void SettingsFileReadsBackWithTypesDefaultsRangesAndValues()
        {
            string path = Path.Combine(_dir, "com.reconfig.cfg");
            var settings = new Settings(new ConfigFile(path, false, new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version)));
            settings.FontScale = 1.5f;
            settings.InputBlocking = OverlayInputBlocking.CursorOnly;

            // Reads the file back from disk the way an unloaded mod's file would be read,
            // separately from the Settings instance that wrote it.
            var source = new FileConfigSource(path);
            Assert.Null(source.Error);
            Assert.Equal(Plugin.Name, source.DisplayName);
            Assert.Equal(Plugin.Version, source.Version);
            Assert.Equal(Plugin.Guid, source.Guid);
            Assert.Equal(16, source.SettingCount);
            Assert.DoesNotContain(source.AllSettings(), s => s.Orphan);

            var font = Find(source, "Overlay", "FontScale");
            Assert.Equal(("Single", ControlKind.Slider, 0.0, 4.0), (font.TypeName, font.Control, font.Min, font.Max));
            Assert.Equal(("0", "1.5"), (font.DefaultText, font.Value));

            var block = Find(source, "General", "BlockGameInput");
            Assert.Equal(ControlKind.Combo, block.Control);
            Assert.Equal(new[] { "Auto", "CursorOnly", "Off" }, block.Options);
            Assert.Equal(("Auto", "CursorOnly"), (block.DefaultText, block.Value));

            var key = Find(source, "General", "OverlayKey");
            Assert.Equal(("KeyboardShortcut", ControlKind.Key, "End"), (key.TypeName, key.Control, key.Value));

            // The next start binds the same file and gets the saved values back.
            var again = new Settings(new ConfigFile(path, false));
            Assert.Equal(1.5f, again.FontScale);
            Assert.Equal(OverlayInputBlocking.CursorOnly, again.InputBlocking);
            Assert.Equal("End", again.OverlayKey);
        }

        [Fact]
        public void LiveSourceShowsSetsSavesReloadsAndPullsOutsideChanges()
        {
            var (_, speed, live) = LoadedMod();
            var s = Find(live, "General", "Speed");
            Assert.Equal(("1", ControlKind.Slider, 0.5, 10.0), (s.Value, s.Control, s.Min, s.Max));

            // False marks a finished edit: the entry changes and the file is saved in the same
            // call.
            Assert.True(live.TrySetValue(s, "2.5", false));
            Assert.Equal(2.5f, speed.Value);
            Assert.Contains("Speed = 2.5", File.ReadAllText(_path));

            // The unused value is shown, edited and kept in the file.
            var gone = Find(live, "Old", "Gone");
            Assert.True(gone.Orphan);
            Assert.Equal("42", gone.Value);
            Assert.True(live.TrySetValue(gone, "43", false));
            Assert.Contains("Gone = 43", File.ReadAllText(_path));
            // Saving the orphan must not drop the bound Speed value already in the file.
            Assert.Contains("Speed = 2.5", File.ReadAllText(_path));

            EditOutside("Speed = 2.5", "Speed = 7");
            Assert.True(live.CheckForExternalChanges());
            Assert.Equal(7f, speed.Value);
            // The Setting fetched before the outside edit reports the new text as well, so Setting
            // objects already held stay current.
            Assert.Equal("7", s.Value);

            EditOutside("Speed = 7", "Speed = 3");
            live.Reload();
            Assert.Equal(3f, speed.Value);
            Assert.Equal("3", Find(live, "General", "Speed").Value);
            Assert.Equal("43", Find(live, "Old", "Gone").Value);

            // A reload of a file that can't be read shows why, until one succeeds.
            using (File.Open(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                live.Reload();
            Assert.StartsWith("The file couldn't be read: ", live.Error);
            live.Reload();
            Assert.Null(live.Error);
        }

        [Fact]
        public void SliderDragAppliesAtOnceAndSavesOnceAtCommit()
        {
            var (file, speed, live) = LoadedMod();
            var s = Find(live, "General", "Speed");

            // True marks a drag step: the entry takes the value at once, but the file is left
            // alone until Commit.
            Assert.True(live.TrySetValue(s, "2", true));
            Assert.True(live.TrySetValue(s, "3", true));
            Assert.Equal(3f, speed.Value);
            Assert.True(live.HasPendingChanges);
            Assert.Contains("Speed = 1", File.ReadAllText(_path));

            live.Commit();
            Assert.Contains("Speed = 3", File.ReadAllText(_path));
            Assert.False(live.HasPendingChanges);
            Assert.True(file.SaveOnConfigSet);

            // Nothing is owed any more, so a second Commit writes nothing.
            File.Delete(_path);
            live.Commit();
            Assert.False(File.Exists(_path));
        }
    }
}
