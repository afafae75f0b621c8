using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ReConfig.UI;
using ReConfig.UI.Fonts;

namespace ReConfig.Platform
{
    /// <summary>
    /// Reads the overlay's fonts from the fonts folder beside the plugin's assembly: ProggyClean
    /// for the text and Fork Awesome for the icons.
    /// </summary>
    internal static class FontLoader
    {
        private const string TextFont = "ProggyClean.ttf";
        private const string IconFont = "forkawesome-webfont.ttf";

        /// <summary>
        /// The text font's source first (Font takes its metrics from sources[0]), then the icon
        /// font's for Icons.First..Icons.Last. A font that is missing or unreadable is logged and
        /// left out; without the text font the list is empty.
        /// </summary>
        public static List<FontSource> Load(ManualLogSource log)
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(FontLoader).Assembly.Location), "fonts");
            var sources = new List<FontSource>();
            TrueTypeFont text = Read(Path.Combine(dir, TextFont), log);
            TrueTypeFont icons = Read(Path.Combine(dir, IconFont), log);
            if (text == null) return sources;
            sources.Add(new FontSource {Face = text});
            if (icons != null)
                sources.Add(new FontSource {Face = icons, First = Icons.First, Last = Icons.Last});
            return sources;
        }

        private static TrueTypeFont Read(string path, ManualLogSource log)
        {
            try
            {
                return new TrueTypeFont(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                log.LogWarning("Font " + path + " couldn't be loaded and is left out: " + e.Message);
                return null;
            }
        }
    }
}
