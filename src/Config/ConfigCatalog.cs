using System;
using System.Collections.Generic;
using System.IO;

namespace ReConfig.Config
{
    /// <summary>A file in the config folder that isn't a .cfg file: listed, to be opened elsewhere.</summary>
    public sealed class OtherConfigFile
    {
        /// <summary>The full path.</summary>
        public string Path { get; private set; }
        /// <summary>The path below the config folder, such as "SomeMod/settings.json".</summary>
        public string RelativePath { get; private set; }

        public OtherConfigFile(string path, string relativePath)
        {
            Path = path;
            RelativePath = relativePath;
        }

        public override string ToString() { return RelativePath; }
    }

    /// <summary>
    /// Every config the overlay offers: the loaded mods' live configs, a FileConfigSource for each
    /// other .cfg file in the config folder and its subfolders, and the folder's other files.
    /// </summary>
    public sealed class ConfigCatalog
    {
        private readonly Func<IEnumerable<ConfigSource>> _liveSources;
        private readonly List<ConfigSource> _sources = new List<ConfigSource>();
        private readonly List<OtherConfigFile> _otherFiles = new List<OtherConfigFile>();

        /// <summary>
        /// The file sources of the last scan by full path. A file still there at the next scan keeps
        /// its source, and with it any pending edits and the overlay's selection.
        /// </summary>
        private readonly Dictionary<string, FileConfigSource> _files =
            new Dictionary<string, FileConfigSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// liveSources is called at every Rescan, not here, and gives the loaded mods' configs.
        /// </summary>
        public ConfigCatalog(string configDirectory, Func<IEnumerable<ConfigSource>> liveSources)
        {
            ConfigDirectory = configDirectory ?? "";
            _liveSources = liveSources;
        }

        /// <summary>The folder that is scanned (BepInEx/config).</summary>
        public string ConfigDirectory { get; private set; }

        /// <summary>Every config, sorted by name. Empty until the first Rescan.</summary>
        public IReadOnlyList<ConfigSource> Sources { get { return _sources; } }

        /// <summary>The files in the folder that aren't .cfg files, sorted by relative path.</summary>
        public IReadOnlyList<OtherConfigFile> OtherFiles { get { return _otherFiles; } }

        /// <summary>Why the folder, or part of it, couldn't be read at the last Rescan; null when it could.</summary>
        public string ScanError { get; private set; }

        /// <summary>
        /// Looks at the folder again. File sources already known are kept as they are (call their
        /// Reload to read them again); new files get a source, and files gone lose theirs.
        /// </summary>
        public void Rescan()
        {
            var errors = new List<string>();

            var live = new List<ConfigSource>();
            if (_liveSources != null)
            {
                try
                {
                    IEnumerable<ConfigSource> given = _liveSources();
                    if (given != null)
                    {
                        foreach (ConfigSource s in given)
                        {
                            if (s != null)
                                live.Add(s);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("The loaded mods' settings couldn't be listed: " + ex.Message);
                }
            }

            // A file that a loaded mod owns is edited through that mod, not as text.
            var livePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ConfigSource s in live)
            {
                string full = FullPath(s.FilePath);
                if (full != null)
                    livePaths.Add(full);
            }

            var cfgFiles = new List<string>();
            var others = new List<string>();
            string root = FullPath(ConfigDirectory);
            if (root == null || !Directory.Exists(root))
                errors.Add("The config folder " + ConfigDirectory + " doesn't exist.");
            else
                Walk(root, cfgFiles, others, errors);

            var files = new Dictionary<string, FileConfigSource>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in cfgFiles)
            {
                if (livePaths.Contains(path) || files.ContainsKey(path))
                    continue;
                FileConfigSource source;
                if (!_files.TryGetValue(path, out source))
                    source = new FileConfigSource(path);
                files[path] = source;
            }

            // Edits still waiting in a source that goes away are written, not lost.
            foreach (KeyValuePair<string, FileConfigSource> kv in _files)
            {
                if (!files.ContainsKey(kv.Key) && kv.Value.HasPendingChanges)
                {
                    try { kv.Value.Commit(); }
                    catch (Exception) { }
                }
            }

            _files.Clear();
            foreach (KeyValuePair<string, FileConfigSource> kv in files)
                _files[kv.Key] = kv.Value;

            _sources.Clear();
            _sources.AddRange(live);
            foreach (FileConfigSource s in files.Values)
                _sources.Add(s);
            SortSources(_sources);

            _otherFiles.Clear();
            foreach (string path in others)
                _otherFiles.Add(new OtherConfigFile(path, Relative(root, path)));
            _otherFiles.Sort(delegate(OtherConfigFile a, OtherConfigFile b)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath);
            });

            ScanError = errors.Count > 0 ? string.Join(" ", errors.ToArray()) : null;
        }

        /// <summary>Writes every source's pending edits. One that fails says so in its message.</summary>
        public void CommitAll()
        {
            foreach (ConfigSource s in _sources)
            {
                try
                {
                    if (s.HasPendingChanges)
                        s.Commit();
                }
                catch (Exception ex)
                {
                    s.Report("Couldn't save " + s.FileName + ": " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Collects the folder's files, subfolders included. A subfolder that can't be read is
        /// noted and skipped.
        /// </summary>
        private static void Walk(string dir, List<string> cfgFiles, List<string> others, List<string> errors)
        {
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex)
            {
                errors.Add("The folder " + dir + " couldn't be read: " + ex.Message);
                return;
            }

            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
            {
                // Left over from an interrupted save (SafeFile.WriteAtomic).
                if (f.EndsWith(".reconfig-tmp", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(Path.GetExtension(f), ".cfg", StringComparison.OrdinalIgnoreCase))
                    cfgFiles.Add(f);
                else
                    others.Add(f);
            }

            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (string d in dirs)
                Walk(d, cfgFiles, others, errors);
        }

        /// <summary>BepInEx's own file first, then by name, then by file name.</summary>
        private static void SortSources(List<ConfigSource> list)
        {
            var index = new Dictionary<ConfigSource, int>();
            for (int i = 0; i < list.Count; i++)
                index[list[i]] = i;
            list.Sort(delegate(ConfigSource a, ConfigSource b)
            {
                int c = b.IsCore.CompareTo(a.IsCore);
                if (c == 0)
                    c = StringComparer.OrdinalIgnoreCase.Compare(a.DisplayName, b.DisplayName);
                if (c == 0)
                    c = StringComparer.OrdinalIgnoreCase.Compare(a.FileName, b.FileName);
                return c != 0 ? c : index[a].CompareTo(index[b]);
            });
        }

        private static string FullPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            try { return Path.GetFullPath(path); }
            catch (Exception) { return null; }
        }

        /// <summary>The part of path below root (the files come from walking root, so it is there).</summary>
        private static string Relative(string root, string path)
        {
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return path.Substring(prefix.Length);
            return Path.GetFileName(path);
        }
    }
}
