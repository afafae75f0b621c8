/*
 * Checks the seams between the overlay and the game: which config sources the catalog builds for
 * loaded plug-ins, how the renderer converts vertex colours for each colour-space setting, and
 * that quitting during a slider drag still saves. FirstMod is an empty plug-in passed to Start, so
 * there is one third-party mod with a live config of its own. Private fields are read by name to
 * reach the catalog, settings, renderer and mesh.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ReConfig.Config;
using ReConfig.Overlay;
using ReConfig.Platform;
using UnityEngine;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>
    /// No settings are needed; the attribute alone supplies the name, version and GUID the catalog
    /// reports.
    /// </summary>
    [BepInPlugin("com.example.first", "First Mod", "1.0.0")]
    public class FirstMod : BaseUnityPlugin
    {
    }

    /// <summary>The parts between the overlay and the game: live sources, colours, quitting.</summary>
    public class PlatformTests
    {
        [Fact]
        public void LoadedPluginsAndBepInExAreLiveSources_OneForEachFile()
        {
            using var game = new Game().Start(new FirstMod());
            var catalog = game.Field<ConfigCatalog>("_catalog");

            var live = catalog.Sources.Where(s => s.IsLoaded).ToList();
            Assert.Equal(new[] { "BepInEx", "First Mod", "ReConfig" }, live.Select(s => s.DisplayName).OrderBy(n => n));
            Assert.True(live.Single(s => s.DisplayName == "ReConfig").IsSelf);
            Assert.True(live.Single(s => s.DisplayName == "BepInEx").IsCore);
            ConfigSource first = live.Single(s => s.DisplayName == "First Mod");
            Assert.Equal(("1.0.0", "com.example.first", false), (first.Version, first.Guid, first.IsSelf));
            Assert.All(live, s => Assert.IsType<LiveConfigSource>(s));
            // the loaded plug-ins' files aren't listed a second time as plain files
            Assert.Equal(3, catalog.Sources.Count);
        }

        [Fact]
        public void ColourSpace_GammaDrawsTheBytes_LinearConvertsThem_AutoFallsBackToGamma()
        {
            // Linear project space is set before Start, and the finally block puts gamma back so
            // other tests see the usual setting.
            QualitySettings.activeColorSpace = ColorSpace.Linear;
            try
            {
                using var game = new Game().Start();
                var settings = game.Field<Settings>("_settings");
                var renderer = game.Field<UnityRenderer>("_renderer");
                var mesh = (Mesh)typeof(UnityRenderer).GetField("_mesh", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(renderer);

                settings.ColorSpace = OverlayColorSpace.Gamma;
                game.Run("key End");
                // ToList snapshots the colours, since the renderer refills the same mesh on later
                // frames.
                var gamma = mesh.Colors.ToList();
                settings.ColorSpace = OverlayColorSpace.Linear;
                game.Run("frames 1");
                Assert.Equal(gamma.Count, mesh.Colors.Count);
                for (int i = 0; i < gamma.Count; i++)
                {
                    // Red and blue go through the sRGB decoding curve, while alpha is copied as
                    // is.
                    Assert.Equal(ToLinear(gamma[i].r), mesh.Colors[i].r);
                    Assert.Equal(ToLinear(gamma[i].b), mesh.Colors[i].b);
                    Assert.Equal(gamma[i].a, mesh.Colors[i].a);
                }
                Assert.StartsWith("Linear (chosen in the settings)", renderer.ColorSpaceStatus);

                // Nothing can be read back here, so the screen test is inconclusive: gamma.
                settings.ColorSpace = OverlayColorSpace.Auto;
                game.Run("frames 1");
                Assert.Equal(gamma, mesh.Colors);
                Assert.StartsWith("Gamma (automatic): colours are drawn unchanged. The screen test was inconclusive",
                    renderer.ColorSpaceStatus);
            }
            finally
            {
                QualitySettings.activeColorSpace = ColorSpace.Gamma;
            }
        }

        /// <summary>
        /// Applies the sRGB decoding curve to one byte and rounds back to a byte. For example, 255
        /// gives c = 1 and stays 255, while 10 gives c ≈ 0.039, which takes the linear branch:
        /// 0.039 / 12.92 × 255 ≈ 0.77, rounding to 1.
        /// </summary>
        private static byte ToLinear(byte v)
        {
            double c = v / 255.0;
            return (byte)Math.Round((c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4)) * 255.0);
        }

        [Fact]
        public void QuittingMidDrag_CommitsTheEdit()
        {
            using var game = new Game(Game.SomeModFile, Game.SomeMod).Start();
            game.Run("key End", "move 75 581");
            // Speed's slider grabbed and dragged, the button still held when the game quits
            game.Loop.Frame(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = new Vector2(75, 581) });
            for (int x = 100; x <= 300; x += 50)
                game.Loop.Frame(new UnityEngine.Event { type = EventType.MouseDrag, mousePosition = new Vector2(x, 581) });
            // Drag steps apply without saving, so the file is still exactly as seeded while the
            // button is down.
            Assert.Equal(Game.SomeMod, File.ReadAllText(game.ConfigPath(Game.SomeModFile)));
            game.Quit();
            // The release arrives only after Quit, as when a game shuts down with the button still
            // held.
            game.Loop.Frame(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = new Vector2(300, 581) });

            string saved = File.ReadAllText(game.ConfigPath(Game.SomeModFile));
            Assert.DoesNotContain("Speed = 1\n", saved);
            // Setting any saved Speed back to 1 must give the seeded text, so Speed is the only
            // line the commit changed.
            Assert.Equal(Game.SomeMod, System.Text.RegularExpressions.Regex.Replace(saved, @"Speed = [0-9.]+\n", "Speed = 1\n"));
        }
    }
}
