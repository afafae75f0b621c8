using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ReConfig.Platform
{
    /// <summary>
    /// The config files that loaded plug-ins hold open, and BepInEx's own, as live sources.
    /// </summary>
    internal static class Discovery
    {
        /// <summary>
        /// One source for each file, so two plug-ins sharing a ConfigFile show it once. A plug-in
        /// whose file can't be read is logged and left out, and the rest still come.
        /// </summary>
        public static List<LiveConfigSource> LiveSources(string selfGuid, ManualLogSource log)
        {
            var sources = new List<LiveConfigSource>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Chainloader.PluginInfos)
            {
                try
                {
                    ConfigFile file = kv.Value.Instance?.Config;
                    if (file == null || !seen.Add(file.ConfigFilePath)) continue;
                    var meta = kv.Value.Metadata;
                    sources.Add(new LiveConfigSource(file, meta.Name, meta.Version?.ToString(), meta.GUID)
                    {
                        IsSelf = meta.GUID == selfGuid
                    });
                }
                catch (Exception e)
                {
                    log.LogWarning("Couldn't read the settings of " + kv.Key + ": " + e.Message);
                }
            }
            try
            {
                ConfigFile core = ConfigFile.CoreConfig;
                if (core != null && seen.Add(core.ConfigFilePath))
                    sources.Add(new LiveConfigSource(core, "BepInEx",
                        typeof(Chainloader).Assembly.GetName().Version?.ToString(), null, core: true));
            }
            catch (Exception e)
            {
                log.LogWarning("Couldn't read BepInEx's own settings: " + e.Message);
            }
            return sources;
        }
    }
}
