using System.Collections.Generic;

namespace ReConfig.Config
{
    /// <summary>One bracketed section of a config file and the settings listed under it.</summary>
    public sealed class SettingSection
    {
        public string Name;
        /// <summary>
        /// FileConfigSource.Load fills this in the order the entries appear in the file.
        /// </summary>
        public readonly List<Setting> Settings = new List<Setting>();
    }
}
