using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ReConfig.Config;
using ReConfig.UI;
using ReConfig.UI.Fonts;
using UnityEngine;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>
    /// The Home tab by mouse and keyboard, as the host runs it. With Gadgets and Some Mod in the
    /// folder the panel shows (1920 x 1080): the search box at y 36, its clear button at x 309,
    /// 'All settings' at x 408, 'Expand/Collapse all' at x 578; Gadgets' 'Reset all' at y 492,
    /// its section Gear at y 539 with Parts 559, Count 582, Name 605, Hotkey 628, section Look
    /// with Tint 668, Offset 691; Some Mod's Enabled 795, Speed 818, Mode 841; the bottom row at
    /// y 1062 (Reload at x 250, Descriptions at x 576). Controls start at x 37, '-' or '<' at
    /// x 428, '+', '>' or the swatch at 452, a setting's reset button at 524.
    /// </summary>
    public class HomeTabTests
    {
        private const string GadgetsFile = "com.example.gadgets.cfg";
        private const string Gadgets = "## Settings file was created by plugin Gadgets v2.0.0\n"
            + "## Plugin GUID: com.example.gadgets\n\n[Gear]\n\n"
            + "## Which parts are fitted\n# Setting type: Parts\n# Default value: None\n"
            + "# Acceptable values: None, Wheels, Wings, Hooks\n# Multiple values can be set at the same time"
            + " by separating them with , (e.g. Debug, Warning)\nParts = Wheels\n\n"
            + "## How many\n# Setting type: Int32\n# Default value: 3\nCount = 3\n\n"
            + "## Its name\n# Setting type: String\n# Default value: Bob\nName = Bob\n\n"
            + "## Fires it\n# Setting type: KeyboardShortcut\n# Default value: F5\nHotkey = F5\n\n[Look]\n\n"
            + "## Its paint\n# Setting type: Color\n# Default value: FF0000FF\nTint = FF0000FF\n\n"
            + "## Where it sits\n# Setting type: Vector3\n# Default value: {\"x\":1.0,\"y\":2.0,\"z\":3.0}\n"
            + "Offset = {\"x\":1.0,\"y\":2.0,\"z\":3.0}\n";

        private static Game Start(string gadgets = Gadgets, string someMod = Game.SomeMod)
        {
            var game = new Game(GadgetsFile, gadgets, Game.SomeModFile, someMod).Start();
            game.Run("key End");
            return game;
        }

        [Fact]
        public void ListsEveryModWithItsSettings_AndTheSearchKeepsAModsByNameOrASettingByDescription()
        {
            using var game = Start();
            string screen = Screen(game);
            Assert.Contains("Search 9 settings", screen);
            Assert.Contains("Gadgets (not loaded) v2.0.0", screen);
            Assert.Contains("Some Mod (not loaded) v1.2.3", screen);
            // each setting's control with its value, then its name
            foreach (string row in new[] { "Wheels Parts", "3 - + Count", "Bob Name", "F5 Hotkey", "FF0000FF Tint",
                "1 2 3 Offset", "Enabled", "1.00 < > Speed", "Normal < > Mode" })
                Assert.Contains(row, screen);

            game.Run("click 100 36", "type gadg");
            screen = Screen(game);
            Assert.Contains("Parts", screen);
            Assert.Contains("Offset", screen);
            Assert.DoesNotContain("Some Mod", screen);
            Assert.DoesNotContain("Enabled", screen);

            // cleared with the box's X, then a word of Enabled's description
            game.Run("click 309 36", "click 100 36", "type turns");
            screen = Screen(game);
            Assert.Contains("Enabled", screen);
            Assert.DoesNotContain("Speed", screen);
            Assert.DoesNotContain("Gadgets", screen);
        }

        [Fact]
        public void CollapseOrExpandAll_APickedModOpens_ChangedOnly_AndDescriptions_ChangeWhatHomeShows()
        {
            // settings enough that, with descriptions, the list scrolls
            using var game = Start(someMod: Game.SomeMod + Spare(12));
            game.Run("click 578 36");
            string screen = Screen(game);
            Assert.Contains("Some Mod not loaded", screen);
            Assert.DoesNotContain("Parts", screen);
            Assert.DoesNotContain("Enabled", screen);
            // Some Mod's row in the mod list opens its settings, even under 'Collapse all'
            game.Run("click 100 102");
            Assert.Contains("Enabled", Screen(game));
            Assert.DoesNotContain("Parts", Screen(game));
            game.Run("click 578 36");
            Assert.Contains("Parts", Screen(game));

            game.Run("click 408 36");
            screen = Screen(game);
            Assert.Contains("Parts", screen); // Wheels, where the default is None
            Assert.DoesNotContain("Count", screen);
            Assert.DoesNotContain("Some Mod", screen); // nothing changed in it

            game.Run("click 408 36");
            Assert.DoesNotContain("Turns the thing on", Screen(game));
            game.Run("click 576 1062");
            screen = Screen(game);
            Assert.Contains("Count", screen);
            Assert.Contains("Turns the thing on", screen);
            Assert.Contains("Which parts are fitted", screen);
            // a picked mod is scrolled to the top of the list: the last, then the first
            game.Run("click 100 102");
            Assert.DoesNotContain("BepInEx reads these", Screen(game));
            game.Run("click 100 68");
            Assert.Contains("BepInEx reads these", Screen(game));
            game.Quit();
            Assert.Contains("ShowDescriptions = true", File.ReadAllText(game.ConfigPath("com.reconfig.cfg")));
        }

        [Fact]
        public void ABadValueTypedIntoANumberBox_IsRefusedWithTheReason_AndTheFileStaysAsItWas()
        {
            using var game = Start();
            game.Run("click 200 582", "type 1.5", "key Return");
            Assert.Contains("Count: '1.5' isn't a whole number", Screen(game));
            Assert.Equal("3", Value(game, "Count"));
            game.Quit();
            Assert.Equal(Gadgets, File.ReadAllText(game.ConfigPath(GadgetsFile)));
        }

        /// <summary>Every kind of control but the checkbox (OverlayTests clicks that one).</summary>
        [Fact]
        public void EveryControlWritesItsEditIntoTheFile_LeavingTheRestAsItWas()
        {
            string someMod = Game.SomeMod + Spare(40);
            using var game = Start(someMod: someMod);
            game.Run(
                "click 200 559", "click 52 655", "click 600 1000",              // flags: Hooks ticked
                "click 200 582", "type 7", "key Return", "click 452 582",      // number: 7, then '+'
                "click 200 605", "down LeftControl", "key A", "up LeftControl", "type Alice", "key Return",
                "click 200 628", "down LeftControl", "key F9", "up LeftControl", // key: pressed to bind
                "click 200 668", "type 0000ff", "key Return",                  // colour: hex box
                "click 452 668", "drag 460 718 640 718", "click 600 1000",     // picker: G dragged up
                "click 240 691", "type 5", "key Return",                       // vector: y
                "down LeftControl", "click 200 818", "up LeftControl", "type 2.5",              // slider:
                "wheel -40", "key Return", "wheel 40",                                         // typed, scrolled away
                "click 200 841", "click 50 899");                              // combo: Hard
            Assert.Contains("Saved com.example.somemod.cfg.", Screen(game));
            game.Quit();

            Assert.Equal(Gadgets.Replace("Parts = Wheels", "Parts = Wheels, Hooks").Replace("Count = 3", "Count = 8")
                    .Replace("Name = Bob", "Name = Alice").Replace("Hotkey = F5", "Hotkey = F9 + LeftControl")
                    .Replace("Tint = FF0000FF", "Tint = 00FFFFFF")
                    .Replace("Offset = {\"x\":1.0,\"y\":2.0", "Offset = {\"x\":1.0,\"y\":5.0"),
                File.ReadAllText(game.ConfigPath(GadgetsFile)));
            Assert.Equal(someMod.Replace("Speed = 1", "Speed = 2.5").Replace("Mode = Normal", "Mode = Hard"),
                File.ReadAllText(game.ConfigPath(Game.SomeModFile)));
            // one backup, of the file as it was before the first edit
            string backups = Path.Combine(BepInEx.Paths.CachePath, "ReConfig", "backups");
            Assert.Equal(Gadgets, File.ReadAllText(Assert.Single(Directory.GetFiles(backups, GadgetsFile + ".*.bak"))));
        }

        [Fact]
        public void ResetsOneSetting_ThenASection_ThenAWholeMod()
        {
            using var game = Start(Gadgets.Replace("Count = 3", "Count = 5").Replace("Name = Bob", "Name = Tom")
                .Replace("Tint = FF0000FF", "Tint = 00FF00FF"), Game.SomeMod.Replace("Speed = 1", "Speed = 2"));
            string path = game.ConfigPath(GadgetsFile);

            game.Run("click 524 582");
            Assert.Contains("Count = 3", File.ReadAllText(path));
            Assert.Contains("Name = Tom", File.ReadAllText(path));

            // the section's menu, its button, then 'Yes'
            game.Run("rclick 255 539", "click 380 556", "click 520 590");
            Assert.Contains("Name = Bob", File.ReadAllText(path));
            Assert.Contains("Parts = None", File.ReadAllText(path));
            Assert.Contains("Tint = 00FF00FF", File.ReadAllText(path)); // in [Look]

            game.Run("click 228 492", "click 380 523");
            Assert.Equal(Gadgets.Replace("Parts = Wheels", "Parts = None"), File.ReadAllText(path));
            game.Run("click 228 492", "click 380 523");
            Assert.Contains("Everything was already at its default.", Screen(game));

            // Some Mod's file deleted outside before the overlay looks again: the reset says so
            File.Delete(game.ConfigPath(Game.SomeModFile));
            game.Run("click 524 818");
            Assert.Contains("Not saved: com.example.somemod.cfg no longer exists.", Screen(game));
        }

        [Fact]
        public void TheContextMenuCopiesAValueOrAName_AndResetsTheSetting()
        {
            using var game = Start(someMod: Game.SomeMod.Replace("Speed = 1", "Speed = 2.5"));
            // the menu opens at the mouse: Reset, Copy value, Copy name, one under another
            game.Run("rclick 200 818", "click 324 857");
            Assert.Equal("2.5", GUIUtility.systemCopyBuffer);
            game.Run("rclick 200 818", "click 324 880");
            Assert.Equal("General.Speed", GUIUtility.systemCopyBuffer);
            game.Run("rclick 200 818", "click 324 834");
            Assert.Equal(Game.SomeMod, File.ReadAllText(game.ConfigPath(Game.SomeModFile)));
        }

        [Fact]
        public void PicksUpAChangeMadeOutsideWhileOpen_AndReloadFindsNewFiles()
        {
            using var game = Start();
            game.Run("frames 70");
            File.WriteAllText(game.ConfigPath(Game.SomeModFile), Game.SomeMod.Replace("Speed = 1", "Speed = 2.5"));
            game.Run("frames 70");
            Assert.Equal("2.5", Value(game, "Speed"));
            Assert.Contains("2.50 < > Speed", Screen(game));

            File.WriteAllText(game.ConfigPath("com.example.newmod.cfg"), Game.SomeMod.Replace("Some Mod", "New Mod"));
            game.Run("frames 70");
            Assert.DoesNotContain("New Mod", Screen(game));
            game.Run("click 250 1062");
            string screen = Screen(game);
            Assert.Contains("New Mod (not loaded)", screen);
            Assert.Contains("Reloaded 5 config files from disk.", screen);
        }

        /// <summary>Settings enough that the list scrolls.</summary>
        private static string Spare(int count)
        {
            return string.Concat(Enumerable.Range(1, count).Select(i =>
                "\n## Spare\n# Setting type: Int32\n# Default value: 0\nSpare" + i + " = 0\n"));
        }

        /// <summary>A setting's value as the sources give it, found by its key.</summary>
        private static string Value(Game game, string key)
        {
            foreach (ConfigSource source in game.Field<ConfigCatalog>("_catalog").Sources)
                foreach (Setting s in source.AllSettings())
                    if (s.Key == key)
                        return s.Value;
            return null;
        }

        /// <summary>
        /// The text the last frame showed, line by line: each glyph quad in the draw data, within its
        /// clip, matched to the font's glyphs by its place in the atlas. The mouse is moved off the
        /// panel first, so no tooltip covers it.
        /// </summary>
        private static string Screen(Game game)
        {
            game.Run("move 1500 500");
            Gui gui = game.Field<Gui>("_gui");
            var cached = (Dictionary<int, Glyph>)typeof(Font)
                .GetField("_glyphs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gui.Font);
            var byAtlas = new Dictionary<(int, int), (char C, Glyph G)>();
            foreach (var kv in cached)
                if (kv.Value.Visible)
                    byAtlas.TryAdd((kv.Value.AtlasX, kv.Value.AtlasY), ((char)kv.Key, kv.Value));

            DrawData dd = gui.DrawData;
            var found = new SortedDictionary<(float Y, float X), (char C, float Advance)>();
            foreach (DrawCmd cmd in dd.Cmds)
                for (int t = cmd.IdxOffset; t < cmd.IdxOffset + cmd.IdxCount; t += 3)
                {
                    DrawVert a = dd.Vtx[dd.Idx[t]], b = dd.Vtx[dd.Idx[t + 1]], c = dd.Vtx[dd.Idx[t + 2]];
                    int u = (int)Math.Round(Math.Min(a.U, Math.Min(b.U, c.U)) * dd.Atlas.Width);
                    int v = (int)Math.Round(Math.Min(a.V, Math.Min(b.V, c.V)) * dd.Atlas.Height);
                    if (!byAtlas.TryGetValue((u, v), out var hit))
                        continue;
                    float x = Math.Min(a.X, Math.Min(b.X, c.X)), y = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                    var centre = new Vec2(x + (hit.G.X1 - hit.G.X0) / 2, y + (hit.G.Y1 - hit.G.Y0) / 2);
                    if (cmd.Clip.Contains(centre))
                        found[(y - hit.G.Y0, x - hit.G.X0)] = (hit.C, hit.G.AdvanceX);
                }

            var text = new StringBuilder();
            float line = float.NaN, end = 0;
            foreach (var kv in found)
            {
                if (kv.Key.Y != line)
                    text.Append('\n');
                else if (kv.Key.X > end + 0.5f)
                    text.Append(' ');
                text.Append(kv.Value.C);
                line = kv.Key.Y;
                end = kv.Key.X + kv.Value.Advance;
            }
            return text.ToString();
        }
    }
}
