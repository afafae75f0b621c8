/*
 * Drives the whole overlay through the Game harness, which starts the plug-in and feeds it
 * scripted keys, clicks and drags frame by frame. The first test checks what ends up in the config
 * files and the log after a short session. The second checks the toggle key's modifiers, and that
 * input events are consumed only while the overlay is open.
 */
using System.IO;
using ReConfig.Overlay;
using UnityEngine;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>The overlay as the example host runs it: loading, the key, and an edit by mouse.</summary>
    public class OverlayTests
    {
        [Fact]
        public void LoadsFindsTheFilesAndEditsAModByMouse_AsTheHostRunsIt()
        {
            using var game = new Game(Game.SomeModFile, Game.SomeMod).Start();
            // Enabled's checkbox on the Home tab, then the panel's right edge dragged wider
            game.Run("key End", "click 46 558", "key Escape", "key End", "drag 672 700 800 700");
            game.Quit();

            string mod = File.ReadAllText(game.ConfigPath(Game.SomeModFile));
            // Only the Enabled line differs from the seeded file; every other byte is written back
            // unchanged.
            Assert.Equal(Game.SomeMod.Replace("Enabled = true", "Enabled = false"), mod);
            string own = File.ReadAllText(game.ConfigPath("com.reconfig.cfg"));
            Assert.Contains("OverlayKey = End", own);
            Assert.Contains("PanelWidth = 0.417", own);
            string log = File.ReadAllText(game.LogPath);
            Assert.Contains("ReConfig 0.1.0 loaded (drawing with UI/Default). Press End to open the overlay.", log);
            Assert.Contains("Found 3 config files (3 readable) and 0 other files", log);
            Assert.Contains("Blocking game input while the overlay is open with:", log);
        }

        [Fact]
        public void TheKeyWithItsModifiersOrEscapeToggles_AndTheGameSeesNoInputWhileOpen()
        {
            using var game = new Game().Start();
            var host = game.Field<OverlayHost>("_host");
            game.Field<Settings>("_settings").OverlayKey = "F1 + LeftControl";

            game.Run("key F1");
            Assert.False(host.IsOpen);
            // F1 alone did nothing above because the key now needs LeftControl held.
            game.Run("down LeftControl", "key F1", "up LeftControl");
            Assert.True(host.IsOpen);
            foreach (EventType type in new[] { EventType.KeyDown, EventType.MouseDown, EventType.ScrollWheel })
            {
                var e = new Event { type = type, keyCode = KeyCode.Space, mousePosition = new Vector2(1500, 500) };
                game.Loop.Frame(e);
                // Used means the overlay consumed the event, so handlers that skip used events
                // never see it.
                Assert.Equal(EventType.Used, e.type);
            }
            // Releases the mouse button and the Space key pressed by the probes so nothing stays
            // held once the overlay closes.
            game.Loop.Frame(new Event { type = EventType.MouseUp, mousePosition = new Vector2(1500, 500) });
            game.Run("up Space", "key Escape");
            Assert.False(host.IsOpen);
            var after = new Event { type = EventType.KeyDown, keyCode = KeyCode.Space };
            game.Loop.Frame(after);
            // Once the overlay is closed, the same key press reaches the game untouched.
            Assert.Equal(EventType.KeyDown, after.type);
            game.Run("up Space");
        }
    }
}
