// The example host: it plays BepInEx's part (paths, log, loading and creating the plug-ins) and the
// game's (the frames and the input, through the Unity stand-in's GameLoop), so the plug-in starts
// here. One argument, the game folder; then one input command a line on standard input (README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
Paths.SetGameRoot(game);
string plugins = Path.Combine(Paths.BepInExRootPath, "plugins");
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(plugins);
BepInEx.Logging.Logger.Listeners.Add(new ConsoleAndFileLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
ConfigFile.CoreConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), true);

// the game's own code and its input packages, as the game has them loaded
string managed = Path.Combine(game, "Managed");
if (Directory.Exists(managed))
    foreach (string dll in Directory.GetFiles(managed, "*.dll"))
        Assembly.LoadFrom(dll);

// the overlay, then every plug-in assembly in BepInEx/plugins, each created as BepInEx does
var assemblies = new List<Assembly> { typeof(ReConfig.Plugin).Assembly };
foreach (string dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories))
    assemblies.Add(Assembly.LoadFrom(dll));
BaseUnityPlugin[] loaded = assemblies.SelectMany(a => a.GetTypes())
    .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
    .Select(t => (BaseUnityPlugin)Activator.CreateInstance(t))
    .ToArray();

// each command goes into the log too, so the log shows what the plug-in did after which input
ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Host");
var loop = new GameLoop(1920, 1080);
loop.Start(loaded);
string line;
while ((line = Console.ReadLine()) != null)
{
    log.LogInfo(line);
    if (!loop.Run(line)) break;
}
loop.Quit();
