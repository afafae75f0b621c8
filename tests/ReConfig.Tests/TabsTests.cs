using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ReConfig.Config;
using ReConfig.Overlay;
using ReConfig.UI;
using UnityEngine;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>
    /// The overlay's tabs other than Home, live editing and the panel layout, as the example host
    /// runs them (positions are screen pixels at 1920 x 1080 with the default 13 px font).
    /// </summary>
    public class TabsTests
    {
        /// <summary>A loaded mod, for live editing, with a setting marked advanced.</summary>
        [BepInPlugin("com.example.live", "Live Mod", "2.0.0")]
        public class LiveMod : BaseUnityPlugin
        {
            internal ConfigEntry<float> Volume;
            internal ConfigEntry<bool> Expert;
            private void Awake()
            {
                Volume = Config.Bind("Audio", "Volume", 0.5f, new ConfigDescription("How loud", new AcceptableValueRange<float>(0f, 1f)));
                Expert = Config.Bind("Audio", "Expert", false, new ConfigDescription("For experts", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            }
        }

        /// <summary>ConfigurationManager's tag, which the overlay finds by its name.</summary>
        public class ConfigurationManagerAttributes { public bool? IsAdvanced; }

        // Tabs on the title bar.
        private const string Mods = "click 83 8", SettingsTab = "click 142 8", Log = "click 199 8", About = "click 243 8";

        private static string Own(Game game) => File.ReadAllText(game.ConfigPath("com.reconfig.cfg"));

        // How many vertices of the last drawn frame have this colour, i.e. how much of it is on screen.
        private static int Drawn(Game game, uint colour)
        {
            DrawData data = game.Field<Gui>("_gui").DrawData;
            int n = 0;
            for (int i = 0; i < data.VtxCount; i++)
                if (data.Vtx[i].Col == colour) n++;
            return n;
        }

        private static Event Mouse(EventType type, float x, float y)
        {
            return new Event { type = type, button = 0, mousePosition = new Vector2(x, y) };
        }

        // What the commands printed (Application.OpenURL prints the address it is given).
        private static string Printed(Game game, params string[] commands)
        {
            TextWriter console = Console.Out;
            string path = Environment.GetEnvironmentVariable("PATH");
            var output = new StringWriter();
            try
            {
                // No desktop opener on the PATH, so opening always falls back to OpenURL.
                Environment.SetEnvironmentVariable("PATH", "");
                Console.SetOut(output);
                game.Run(commands);
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("PATH", path);
            }
            return output.ToString();
        }

        [Fact]
        public void LoadedModIsListedAsLoaded_AndASliderDragAppliesLiveAndSavesTheFileOnce()
        {
            using var game = new Game(Game.SomeModFile, Game.SomeMod);
            var live = new LiveMod();
            game.Start(live);
            ConfigSource source = game.Field<ConfigCatalog>("_catalog").Sources.Single(s => s.DisplayName == "Live Mod");
            Assert.True(source.IsLoaded);
            string path = game.ConfigPath("com.example.live.cfg");

            // Volume's slider (0 to 1) on the Home tab, dragged over several frames.
            game.Run("key End", "move 100 528");
            // Each value dragged through is new, so every save changes the file's text.
            string written = File.ReadAllText(path);
            int writes = 0;
            void Frame(Event e)
            {
                game.Loop.Frame(e);
                string now = File.ReadAllText(path);
                if (now != written) writes++;
                written = now;
            }
            Frame(Mouse(EventType.MouseDown, 100, 528));
            float first = live.Volume.Value;
            foreach (float x in new[] { 150f, 200f, 250f, 300f })
                Frame(Mouse(EventType.MouseDrag, x, 528));
            Assert.NotEqual(first, live.Volume.Value);
            Assert.Equal(0, writes);
            Frame(Mouse(EventType.MouseUp, 300, 528));
            Frame(null);
            Frame(null);

            Assert.Equal(1, writes);
            float value = live.Volume.Value;
            Assert.InRange(value, 0.6f, 0.75f);
            Assert.Contains("Volume = " + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n", written);
        }

        [Fact]
        public void ModsTab_FiltersTheFiles_OpensFileAndFolder_AndGoesToTheModsSettings()
        {
            using var game = new Game(Game.SomeModFile, Game.SomeMod, "other.json", "{}");
            game.Start(new LiveMod());
            string file = game.ConfigPath(Game.SomeModFile);
            // Home's 'Collapse all' first, so only going to the mod opens its settings again.
            game.Run("key End", "click 577 35", Mods);
            // The file that isn't a .cfg, under the four boxes; then the filter leaves one box, Some
            // Mod's (matched by its file name): open it, then its buttons (under its path, wrapped).
            string printed = Printed(game, "click 63 252", "click 200 35", "type somemod", "click 24 70", "click 327 199", "click 543 199");
            Assert.Contains("OpenURL: file:///" + game.ConfigPath("other.json"), printed);
            Assert.Contains("OpenURL: file:///" + file, printed);
            Assert.Contains("OpenURL: file:///" + Path.GetDirectoryName(file) + "\n", printed);
            // 'Edit settings': Home, with Some Mod's node open and its Enabled checkbox there.
            game.Run("click 112 199", "click 46 541");
            Assert.Equal(Game.SomeMod.Replace("Enabled = true", "Enabled = false"), File.ReadAllText(file));
            // The overlay's own file goes to the Settings tab: 'Show the start-up message' there.
            game.Run(Mods, "click 200 35", "type reconfig", "click 24 70", "click 112 199", "click 17 108");
            Assert.Contains("ShowSplash = false\n", Own(game));
        }

        [Fact]
        public void SettingsTab_KeyBarDescriptionsAdvancedAndBlocking_AreSavedInItsOwnFile()
        {
            using var game = new Game();
            var live = new LiveMod();
            game.Start(live);
            // Where the mod's advanced setting Expert would be on Home: hidden at first.
            game.Run("key End", "click 46 551");
            // The key box then F2; the three checkboxes; Block game input's '>' button.
            game.Run(SettingsTab, "click 224 84", "key F2", "click 17 108", "click 17 131", "click 17 154", "click 433 177");
            Assert.Contains("OpenURL: file:///" + game.ConfigPath(""), Printed(game, "click 336 36"));
            // Home shows Expert now, lower down for the descriptions under the settings.
            Assert.False(live.Expert.Value);
            game.Run("click 40 8", "click 46 568");
            Assert.True(live.Expert.Value);
            Assert.Contains("Expert = true\n", File.ReadAllText(game.ConfigPath("com.example.live.cfg")));
            game.Run("key F2");
            Assert.False(game.Field<OverlayHost>("_host").IsOpen);

            string own = Own(game);
            Assert.Contains("OverlayKey = F2\n", own);
            Assert.Contains("ShowSplash = false\n", own);
            Assert.Contains("ShowDescriptions = true\n", own);
            Assert.Contains("ShowAdvanced = true\n", own);
            Assert.Contains("BlockGameInput = CursorOnly\n", own);
        }

        [Fact]
        public void SettingsTab_StylingIsSavedAndApplied_AndResetStylingPutsItBack()
        {
            using var game = new Game().Start();
            // Global alpha's '<', Frame rounding's '>', the accent's hex box, Colour space's '>',
            // then 'Automatic font size' off and Font scale's '>'.
            game.Run("key End", SettingsTab, "click 410 273", "click 433 297", "click 132 319", "type 6496F0", "key Return",
                "click 433 346", "click 17 227", "click 433 251");
            string own = Own(game);
            Assert.Contains("Alpha = 0.99\n", own);
            Assert.Contains("FrameRounding = 1\n", own);
            Assert.Contains("AccentColor = 6496F0FF\n", own);
            Assert.Contains("ColorSpace = Gamma\n", own);
            Assert.Contains("FontScale = 1.25\n", own);
            Gui gui = game.Field<Gui>("_gui");
            Assert.Equal(16f, gui.FontSize);
            Assert.Equal((0.99f, 1f), (gui.Style.Alpha, gui.Style.FrameRounding));

            // 'Reset styling', lower down with the bigger font.
            game.Run("click 224 419");
            own = Own(game);
            foreach (string line in new[] { "Alpha = 1", "FrameRounding = 0", "AccentColor = D51717FF", "ColorSpace = Auto", "FontScale = 0" })
                Assert.Contains(line + "\n", own);
            Assert.Equal(13f, gui.FontSize);
        }

        [Fact]
        public void LogTab_ShowsEarlierAndNewLines_FiltersWrapsAndClears()
        {
            using var game = new Game();
            BepInEx.Logging.Logger.CreateLogSource("Earlier").LogWarning("an earlier line" + string.Concat(Enumerable.Repeat(" word", 60)));
            game.Start();
            BepInEx.Logging.Logger.CreateLogSource("Later").LogError("a new line");
            var lines = game.Field<LogBuffer>("_logBuffer").Snapshot();
            Assert.Contains(lines, l => l.Level == LogLevel.Warning && l.Source == "Earlier" && l.Text.StartsWith("an earlier line"));
            Assert.Contains(lines, l => l.Level == LogLevel.Error && l.Source == "Later" && l.Text == "a new line");

            // Warnings are drawn yellow and errors red.
            game.Run("key End", Log);
            int warning = Drawn(game, Style.ColorYellow);
            Assert.True(warning > 0 && Drawn(game, Style.ColorRed) > 0);
            // 'Word Wrap' shows all of the long line.
            game.Run("click 551 36");
            Assert.True(Drawn(game, Style.ColorYellow) > warning + 4 * 100);
            // The filter matches the source too.
            game.Run("click 100 35", "type later");
            Assert.Equal(0, Drawn(game, Style.ColorYellow));
            Assert.True(Drawn(game, Style.ColorRed) > 0);
            // 'Clear Log'
            game.Run("click 480 36");
            Assert.Empty(game.Field<LogBuffer>("_logBuffer").Snapshot());
            Assert.Equal(0, Drawn(game, Style.ColorRed));
        }

        [Fact]
        public void AboutTab_DrawsAndItsSectionsOpen()
        {
            using var game = new Game().Start();
            uint text = game.Field<Gui>("_gui").Style.Colors[(int)StyleCol.Text];
            game.Run("key End", About);
            int shown = Drawn(game, text);
            Assert.True(shown > 4 * 300);
            // The 'ProggyClean' section, closed at first.
            game.Run("click 100 241");
            Assert.True(Drawn(game, text) > shown + 4 * 50);
            Assert.DoesNotContain("ReConfig stopped", File.ReadAllText(game.LogPath));
        }

        [Fact]
        public void PanelUndocksMovesResizesAndDocksAgain_AndTheLayoutIsSaved()
        {
            using var game = new Game().Start();
            // The window menu's 'Undock': the panel floats at (192, 108), 672 x 810.
            game.Run("key End", "click 10 8", "click 132 121");
            Assert.Contains("PanelDocked = false\n", Own(game));
            // Its title bar dragged 200 px right and 100 down, then its corner up and right.
            game.Run("drag 700 116 900 216", "drag 1060 1014 1160 914");
            string own = Own(game);
            foreach (string line in new[] { "PanelX = 0.2042", "PanelY = 0.1926", "PanelWidth = 0.4", "PanelHeight = 0.6537" })
                Assert.Contains(line + "\n", own);
            // Dropped at the screen's left edge it docks; a double click on its title bar undocks it.
            game.Run("drag 1000 216 5 300");
            Assert.Contains("PanelDocked = true\n", Own(game));
            game.Run("click 600 8", "click 600 8");
            Assert.Contains("PanelDocked = false\n", Own(game));
        }

        [Fact]
        public void HomeSplitterSharesTheSpace_AndCtrlWheelScalesTheFont()
        {
            using var game = new Game(Game.SomeModFile, Game.SomeMod).Start();
            // The bar between the mod list and the settings (631 px high at first) dragged up 100 px.
            game.Run("key End", "drag 300 402 300 302");
            Assert.Contains("EditorHeight = 731\n", Own(game));
            game.Run("down LeftControl", "move 300 600", "wheel 2", "up LeftControl");
            Assert.Contains("FontScale = 1.5\n", Own(game));
            Assert.Equal(20f, game.Field<Gui>("_gui").FontSize);
        }

        [Fact]
        public void EveryColourTheUiReadsIsDrawn_AndTheAccentReachesThem()
        {
            using var game = new Game().Start();
            Style style = game.Field<Gui>("_gui").Style;
            // ChildBg is meant clear; TabDimmed and TabDimmedSelected are neither set nor read.
            var used = Enum.GetValues<StyleCol>().Where(c => c < StyleCol.Count
                && c != StyleCol.ChildBg && c != StyleCol.TabDimmed && c != StyleCol.TabDimmedSelected).ToList();
            var accented = used.Where(c => (style.Colors[(int)c] & 0xFFFFFF) == (Style.DefaultAccent & 0xFFFFFF)).ToList();
            Assert.Contains(StyleCol.Button, accented);

            // The accent's picker on the Settings tab: 'ReShade blue'.
            game.Run("key End", SettingsTab, "click 434 319", "click 683 417");
            Assert.Contains("AccentColor = 6496F0FF\n", Own(game));
            foreach (StyleCol c in used)
                Assert.True(style.Colors[(int)c] >> 24 > 0, c + " is transparent");
            foreach (StyleCol c in accented)
                Assert.Equal(Style.ReShadeBlue & 0xFFFFFF, style.Colors[(int)c] & 0xFFFFFF);
        }
    }
}
