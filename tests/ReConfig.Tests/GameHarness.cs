using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The engine's and the loader's state is static, as in a game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReConfig.Tests
{
    /// <summary>
    /// A game folder in the temp folder, with the overlay (and any other plug-ins) started in the
    /// Unity stand-in's GameLoop as the example host starts them: paths, log file, BepInEx.cfg,
    /// then each plug-in created as BepInEx does, Awake and Start, and frames at 1920 x 1080.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>A mod that isn't loaded, as BepInEx wrote its file.</summary>
        public const string SomeModFile = "com.example.somemod.cfg";
        public const string SomeMod = "## Settings file was created by plugin Some Mod v1.2.3\n"
            + "## Plugin GUID: com.example.somemod\n\n[General]\n\n"
            + "## Turns the thing on\n# Setting type: Boolean\n# Default value: true\nEnabled = true\n\n"
            + "## What it does\n# Setting type: Single\n# Default value: 1\n"
            + "# Acceptable value range: From 0.1 to 10\nSpeed = 1\n\n"
            + "## Mode\n# Setting type: Mode\n# Default value: Normal\n"
            + "# Acceptable values: Easy, Normal, Hard\nMode = Normal\n";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "reconfig-game-" + Guid.NewGuid().ToString("N"));
        public readonly GameLoop Loop = new GameLoop(1920, 1080);
        public readonly Plugin Plugin;
        private readonly ConsoleAndFileLogListener _logFile;
        private bool _quit;

        /// <param name="configFiles">pairs of file name and text, written to BepInEx/config first</param>
        public Game(params string[] configFiles)
        {
            Paths.SetGameRoot(Root);
            Directory.CreateDirectory(Paths.ConfigPath);
            for (int i = 0; i + 1 < configFiles.Length; i += 2)
                File.WriteAllText(Path.Combine(Paths.ConfigPath, configFiles[i]), configFiles[i + 1]);
            Chainloader.PluginInfos.Clear();
            _logFile = new ConsoleAndFileLogListener(LogPath);
            BepInEx.Logging.Logger.Listeners.Add(_logFile);
            ConfigFile.CoreConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), true);
            Plugin = new Plugin();
        }

        public string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        public string ConfigPath(string file) => Path.Combine(Paths.ConfigPath, file);

        /// <summary>Awake and Start for the overlay and the given plug-ins, then one frame.</summary>
        public Game Start(params MonoBehaviour[] others)
        {
            var all = new MonoBehaviour[others.Length + 1];
            all[0] = Plugin;
            others.CopyTo(all, 1);
            Loop.Start(all);
            Loop.Frame();
            return this;
        }

        /// <summary>Commands of the example host's input language, one after another.</summary>
        public void Run(params string[] commands)
        {
            foreach (string c in commands)
                if (!Loop.Run(c)) Quit();
        }

        public void Quit()
        {
            if (_quit) return;
            _quit = true;
            Loop.Quit();
        }

        /// <summary>A private field of the overlay's plug-in, where a test looks behind the screen.</summary>
        public T Field<T>(string name)
        {
            return (T)typeof(Plugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);
        }

        public void Dispose()
        {
            Quit();
            BepInEx.Logging.Logger.Listeners.Remove(_logFile);
            _logFile.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
