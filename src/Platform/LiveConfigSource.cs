/*
 * Presents a live BepInEx ConfigFile as a settings source. Build makes one Setting per bound entry
 * and per orphaned value that reflection finds, grouped into sections in ordinal name order.
 * Values pass as TOML text through TomlTypeConverter. Writes go through BoxedValue or the orphan
 * dictionary. A transient edit turns SaveOnConfigSet off until Commit restores it and saves.
 * _needsSave, _savePaused and _dirty track the work still pending. A disk stamp and a snapshot of
 * the file let values edited outside the game be pulled in before writing. Reload commits first,
 * then rereads the file and rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ReConfig.Config;

namespace ReConfig.Platform
{
    internal sealed class LiveConfigSource : ConfigSource
    {
        private readonly ConfigFile _file;
        public ConfigFile File => _file;

        /// <summary>
        /// Keyed by the Setting object, so only settings from the latest Build resolve; a setting
        /// from an earlier Build gets "" from GetValue.
        /// </summary>
        private readonly Dictionary<Setting, ConfigEntryBase> _entries = new Dictionary<Setting, ConfigEntryBase>();
        /// <summary>
        /// Maps each orphan setting to the ConfigDefinition used as its key in the file's orphan
        /// dictionary.
        /// </summary>
        private readonly Dictionary<Setting, ConfigDefinition> _orphans = new Dictionary<Setting, ConfigDefinition>();
        /// <summary>
        /// Disk state at the last TakeSnapshot or PullExternalChanges; _snapshot maps
        /// KeyOf(section, key) to the raw value text.
        /// </summary>
        private FileStamp _stamp;
        private Dictionary<string, string> _snapshot = new Dictionary<string, string>();
        /// <summary>
        /// _saveBackup holds SaveOnConfigSet as it was before a transient edit forced it off;
        /// _needsSave means a change is not yet written to disk.
        /// </summary>
        private bool _savePaused, _saveBackup, _needsSave;
        /// <summary>
        /// Set by any applied change; Commit reports a save only when this is set.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Compared with _file.Count in CheckForExternalChanges to notice entries bound after the
        /// last Build.
        /// </summary>
        private int _entryCount;

        /// <summary>
        /// Null when the property doesn't exist, in which case Orphans returns null and no orphan
        /// settings are made.
        /// </summary>
        private static readonly PropertyInfo OrphanedEntriesProp =
            typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo FileSettingChangedField =
            typeof(ConfigFile).GetField("SettingChanged",
                BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Null version or guid become empty strings. Build must run first so the settings exist,
        /// then the snapshot records the disk state they are compared against.
        /// </summary>
        public LiveConfigSource(ConfigFile file, string name, string version, string guid, bool core = false)
        {
            _file = file;
            IsCore = core;
            DisplayName = name;
            Version = version ?? "";
            Guid = guid ?? "";
            FilePath = file.ConfigFilePath;
            IsLoaded = true;
            Build();
            TakeSnapshot();
        }

        /// <summary>
        /// Example: section "A", key "B" gives "A\x1B"; the control character keeps the section and
        /// the key apart in the combined string.
        /// </summary>
        private static string KeyOf(string section, string key) => section + "\x1" + key;

        /// <summary>
        /// Returns null when the property is missing or reading it throws; every caller treats null
        /// as having no orphans.
        /// </summary>
        private IDictionary<ConfigDefinition, string> Orphans()
        {
            try { return OrphanedEntriesProp?.GetValue(_file, null) as IDictionary<ConfigDefinition, string>; }
            catch { return null; }
        }

        /// <summary>
        /// The copy gives Build a fixed list whose Count is stored as _entryCount.
        /// </summary>
        private List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> Entries()
        {
            // Go through the file's own enumeration of its entries.
            return _file.ToList();
        }

        private void Build()
        {
            // Everything is rebuilt from scratch, so Setting objects from an earlier Build stop
            // resolving in _entries and _orphans.
            Sections.Clear();
            _entries.Clear();
            _orphans.Clear();

            // Checked once per Build because a file-level handler affects every entry.
            bool fileLevel = HasFileLevelListeners();
            var list = Entries();
            _entryCount = list.Count;
            // Ordinal sort gives a stable section order, whatever order the file enumerates in.
            var bySection = new SortedDictionary<string, SettingSection>(StringComparer.Ordinal);

            // Shared by entries and orphans, so an orphan joins the same section object as entries
            // with that section name.
            SettingSection Sec(string name)
            {
                if (!bySection.TryGetValue(name, out var s)) bySection[name] = s = new SettingSection { Name = name };
                return s;
            }

            foreach (var kv in list)
            {
                var entry = kv.Value;
                var s = new Setting { Source = this, Section = kv.Key.Section, Key = kv.Key.Key };
                try { ControlMapper.Apply(s, MetaOf(entry)); }
                catch (Exception e)
                {
                    // One broken entry shouldn't stop the rest from showing.
                    ControlMapper.Apply(s, new SettingMeta { TypeName = entry.SettingType.Name });
                    Warnings.Add(s + ": " + e.Message);
                }

                // Core files always need a restart. Otherwise a WhenRead hint becomes Immediate
                // when any non-entry handler is on the file or a handler is on this entry.
                // Example: an entry with no handlers, in a file whose only handlers belong to
                // entries, stays WhenRead.
                if (IsCore) s.Hint = ApplyHint.AfterRestart;
                else if (s.Hint == ApplyHint.WhenRead && (fileLevel || HasEntryListeners(entry)))
                    s.Hint = ApplyHint.Immediate;

                _entries[s] = entry;
                Sec(kv.Key.Section).Settings.Add(s);
            }

            // Values in the file that no entry is bound to yet.
            var orphans = Orphans();
            // When reflection gives no dictionary, orphaned values are skipped without a warning.
            if (orphans != null)
                foreach (var kv in orphans.ToList())
                {
                    var s = new Setting { Source = this, Section = kv.Key.Section, Key = kv.Key.Key, Orphan = true };
                    // No type is known for an orphan, so empty metadata gives the default control.
                    ControlMapper.Apply(s, new SettingMeta());
                    s.Hint = ApplyHint.WhenRead; // nothing can react to it yet
                    _orphans[s] = kv.Key;
                    Sec(kv.Key.Section).Settings.Add(s);
                }

            // Sections are added only after every setting is placed, then SortSettings runs once
            // over the full set.
            foreach (var sc in bySection.Values) Sections.Add(sc);
            SortSettings();
        }

        /// <summary>
        /// Defaults are rendered as TOML text, except strings, which are used as they are; if the
        /// conversion throws, HasDefault stays false and no default is offered.
        /// </summary>
        private static SettingMeta MetaOf(ConfigEntryBase entry)
        {
            var type = entry.SettingType;
            var m = new SettingMeta
            {
                TypeName = type.Name,
                Description = entry.Description?.Description ?? "",
                IsEnum = type.IsEnum,
                IsFlags = type.IsEnum && type.GetCustomAttributes(typeof(FlagsAttribute), true).Length > 0
            };
            try { m.DefaultText = type != typeof(string) ? TomlTypeConverter.ConvertToString(entry.DefaultValue, type)
                : entry.DefaultValue as string ?? ""; m.HasDefault = true; }
            catch { m.HasDefault = false; }

            var av = entry.Description?.AcceptableValues;
            if (av != null)
            {
                // Read the constraint's own data rather than guessing from its text, so
                // the control matches what the game will actually accept.
                var t = av.GetType();
                // Accepted only when both bounds are numeric, then widened to double. Example:
                // AcceptableValueRange<int>(0, 100) gives RangeMin 0 and RangeMax 100; a range
                // over a non-numeric type is ignored.
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
                {
                    object min = t.GetProperty("MinValue")?.GetValue(av, null);
                    object max = t.GetProperty("MaxValue")?.GetValue(av, null);
                    if (min != null && max != null && IsNumeric(min) && IsNumeric(max))
                    {
                        m.HasRange = true;
                        m.RangeMin = Convert.ToDouble(min);
                        m.RangeMax = Convert.ToDouble(max);
                    }
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
                {
                    // Each value is converted the same way as GetValue does, so the current
                    // value's text can match a list item.
                    var vals = t.GetProperty("AcceptableValues")?.GetValue(av, null) as System.Collections.IEnumerable;
                    if (vals != null)
                    {
                        var list = new List<string>();
                        foreach (var x in vals)
                            list.Add(type != typeof(string) ? TomlTypeConverter.ConvertToString(x, type)
                                : x as string ?? "");
                        m.ListValues = list.ToArray();
                    }
                }
                else
                {
                    // Any other constraint is read from its description text: leading '#' and
                    // spaces are trimmed, and the text goes through CfgDocument.ReadMeta on a
                    // throwaway CfgEntry, the same parser used for plain cfg metadata.
                    string text = av.ToDescriptionString() ?? "";
                    var proxy = new CfgEntry();
                    proxy.Metadata.Add(text.TrimStart('#', ' '));
                    var parsed = CfgDocument.ReadMeta(proxy);
                    m.HasRange = parsed.HasRange;
                    m.RangeMin = parsed.RangeMin;
                    m.RangeMax = parsed.RangeMax;
                    m.ListValues = parsed.ListValues;
                }
            }

            // An enum with no explicit list offers all of its names.
            if (m.ListValues == null && type.IsEnum) m.ListValues = Enum.GetNames(type);
            ReadConfigurationManagerAttributes(entry, m);
            return m;
        }

        /// <summary>
        /// Only the built-in numeric types count; a range over char or a custom type fails this and
        /// is ignored.
        /// </summary>
        private static bool IsNumeric(object o) =>
            o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint ||
            o is long || o is ulong || o is float || o is double || o is decimal;

        private static BindingFlags Any => BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

        // Tags are plain objects, so the attributes type is matched by its name.
        private static void ReadConfigurationManagerAttributes(ConfigEntryBase entry, SettingMeta m)
        {
            // Each member is copied only when it holds the expected type, so a null or missing one
            // leaves the default; if several such tags exist, later ones win.
            var tags = entry.Description?.Tags;
            if (tags == null) return;
            foreach (var tag in tags)
            {
                // Tries a field first, then a readable property, public or not; returns null if
                // neither exists.
                object Get(string name)
                {
                    var t = tag.GetType();
                    var f = t.GetField(name, Any);
                    if (f != null) return f.GetValue(tag);
                    var p = t.GetProperty(name, Any);
                    return (p != null && p.CanRead) ? p.GetValue(tag, null) : null;
                }
                // Matched by simple type name, so a class with this name from any assembly is
                // read.
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;

                if (Get("Browsable") is bool b) m.Browsable = b;
                if (Get("ReadOnly") is bool ro) m.ReadOnly = ro;
                if (Get("IsAdvanced") is bool adv) m.IsAdvanced = adv;
                if (Get("Order") is int ord) m.Order = ord;
                // An empty display name is ignored.
                if (Get("DispName") is string dn && dn.Length > 0) m.DispName = dn;
                if (Get("ShowRangeAsPercent") is bool pct) m.ShowRangeAsPercent = pct;
            }
        }

        // The event's backing field holds the subscribers; it is null when there are none.
        private static bool HasEntryListeners(ConfigEntryBase entry)
        {
            try
            {
                const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
                // Any reflection failure returns false, which leaves the hint at WhenRead.
                var d = entry.GetType().GetField("SettingChanged", any)?.GetValue(entry) as Delegate;
                return d != null && d.GetInvocationList().Length > 0;
            }
            catch { return false; }
        }

        // A handler whose target isn't an entry comes from a mod listening on the whole file.
        private bool HasFileLevelListeners()
        {
            try
            {
                // False when the field is missing or has no handlers.
                if (!(FileSettingChangedField?.GetValue(_file) is Delegate d)) return false;
                // One such handler is enough; a static handler has a null Target and so counts as
                // file-level.
                foreach (var inv in d.GetInvocationList())
                    if (!(inv.Target is ConfigEntryBase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Orphan values are read live from the file rather than from a cache, so a pulled disk
        /// change shows at once. An unknown setting gives "", and a conversion failure gives its
        /// message in parentheses instead of throwing.
        /// </summary>
        public override string GetValue(Setting s)
        {
            if (_orphans.TryGetValue(s, out var orphanDef))
            {
                var o = Orphans();
                return o != null && o.TryGetValue(orphanDef, out var v) ? v : "";
            }
            if (!_entries.TryGetValue(s, out var e)) return "";
            try
            {
                // BoxedValue works without knowing the entry's type at compile time.
                return e.SettingType != typeof(string)
                    ? TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType)
                    : e.BoxedValue as string ?? "";
            }
            catch (Exception ex) { return "(" + ex.Message + ")"; }
        }

        /// <summary>
        /// True while a transient edit holds saving off or a save is still owed.
        /// </summary>
        public override bool HasPendingChanges => _savePaused || _needsSave;

        /// <summary>
        /// Returns false with LastError set when the text fails Normalize or the value is rejected;
        /// otherwise the value is applied, and a non-transient change is saved at once through
        /// Commit.
        /// </summary>
        public override bool TrySetValue(Setting s, string value, bool transient)
        {
            s.LastError = null;
            string text = Normalize(s, value, out string msg);
            if (text == null) { s.LastError = msg; return false; }

            // Pick up changes made to the file elsewhere before writing over it.
            if (!_savePaused && !_needsSave) PullExternalChanges();

            SafeFile.BackupOnce(FilePath);

            // Only the first transient edit records the flag; later ones leave _saveBackup alone,
            // so Commit restores the real setting rather than the forced false.
            if (transient && !_savePaused)
            {
                // Hold off saving while a slider is being dragged instead of saving on
                // every change.
                _saveBackup = _file.SaveOnConfigSet;
                _file.SaveOnConfigSet = false;
                _savePaused = true;
            }

            try
            {
                if (_orphans.TryGetValue(s, out var def))
                {
                    var o = Orphans();
                    // Caught below and reported to the user as "not accepted".
                    if (o == null) throw new InvalidOperationException("this BepInEx version doesn't expose unused values");
                    // Writing the orphan dictionary doesn't save anything, so a save is always
                    // owed.
                    o[def] = text;
                    _needsSave = true;
                }
                else if (_entries.TryGetValue(s, out var e))
                {
                    // Set through BoxedValue so the entry's own change handling runs.
                    e.BoxedValue = e.SettingType == typeof(string)
                        ? text
                        : TomlTypeConverter.ConvertToValue(text, e.SettingType);
                    // When SaveOnConfigSet is on and not paused, BepInEx writes the file during
                    // the set, so no save is owed.
                    if (_savePaused || !_file.SaveOnConfigSet) _needsSave = true;
                }
                _dirty = true;
            }
            catch (Exception ex)
            {
                // A rejected value is reported on the setting and nothing is changed.
                s.LastError = "not accepted: " + (ex.InnerException ?? ex).Message;
                return false;
            }

            // A dropdown or toggle change is a deliberate act, so save it straight away
            // rather than leaving it pending with no visible reason.
            if (!transient) Commit();
            return true;
        }

        /// <summary>
        /// Ends a paused drag by restoring SaveOnConfigSet and marking a save owed. It saves only
        /// when needed, then snapshots the disk. If Save throws, _needsSave stays true, so
        /// HasPendingChanges remains set and the next Commit tries again.
        /// </summary>
        public override void Commit()
        {
            if (_savePaused)
            {
                _file.SaveOnConfigSet = _saveBackup;
                _savePaused = false;
                _needsSave = true;
            }
            // Nothing was changed or owed.
            if (!_needsSave && !_dirty) return;
            try
            {
                if (_needsSave) _file.Save();
                _needsSave = false;
                // Taken after our own write so the next stamp check doesn't see it as an outside
                // change.
                TakeSnapshot();
                if (_dirty)
                    Report((IsCore
                        ? "Saved " + FileName + ". BepInEx reads it when the game starts."
                        : "Saved " + FileName + " and applied to " + DisplayName + "."), false);
            }
            catch (Exception e) { Report("Couldn't save " + FileName + ": " + e.Message, true); }
            // Cleared on both paths, so a later Commit doesn't report the same change again.
            _dirty = false;
        }

        // Remember what is on disk so later edits made outside the game can be told apart.
        private void TakeSnapshot()
        {
            _stamp = SafeFile.Stamp(FilePath);
            _snapshot = ReadDisk();
        }

        /// <summary>
        /// Missing files and read or parse errors give an empty map; if a section and key pair
        /// repeats, the last value wins.
        /// </summary>
        private Dictionary<string, string> ReadDisk()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return d;
                // BepInEx files are read with the same parser as plain cfgs.
                var doc = CfgDocument.Parse(SafeFile.Read(FilePath));
                foreach (var e in doc.Entries) d[KeyOf(e.Section, e.Key)] = e.RawValue;
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Applies only keys whose disk text differs from the snapshot, so overlay edits are left
        /// alone. Example: snapshot "5", disk "7", current value "5" calls SetSerializedValue("7")
        /// and returns true.
        /// </summary>
        private bool PullExternalChanges()
        {
            var stamp = SafeFile.Stamp(FilePath);
            if (stamp.Equals(_stamp)) return false;

            var disk = ReadDisk();
            int changed = 0;
            bool oldFlag = _file.SaveOnConfigSet;
            _file.SaveOnConfigSet = false; // applying values read from disk must not rewrite the file we just read
            try
            {
                // Copied so the loop doesn't depend on the live collection.
                foreach (var s in AllSettings().ToList())
                {
                    string k = KeyOf(s.Section, s.Key);
                    if (!disk.TryGetValue(k, out var raw)) continue;
                    // A key missing from the snapshot leaves prev null, so a value newly on disk
                    // counts as changed.
                    _snapshot.TryGetValue(k, out var prev);
                    if (raw == prev) continue; // changed in the overlay, not outside it

                    if (_orphans.TryGetValue(s, out var def))
                    {
                        var o = Orphans();
                        if (o != null && (!o.TryGetValue(def, out var cur) || cur != raw)) { o[def] = raw; changed++; }
                    }
                    else if (_entries.TryGetValue(s, out var e))
                    {
                        string cur = TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType);
                        // SetSerializedValue parses the raw text the way the entry does when it
                        // loads.
                        if (cur != raw) { e.SetSerializedValue(raw); changed++; }
                    }
                }
            }
            finally { _file.SaveOnConfigSet = oldFlag; }

            // Updated even when nothing changed, so the same disk state isn't scanned again. If
            // the loop threw, these lines are skipped and the next check retries.
            _stamp = stamp;
            _snapshot = disk;
            if (changed > 0)
                Report("Loaded " + changed + " change(s) made to " + FileName + " outside the game.", false);
            return changed > 0;
        }

        /// <summary>
        /// Returns false without reading while changes are pending. Read errors become warnings,
        /// and the entry-count check still runs.
        /// </summary>
        public override bool CheckForExternalChanges()
        {
            if (_savePaused || _needsSave) return false;
            bool any = false;
            try { any = PullExternalChanges(); }
            catch (Exception e) { Warnings.Add("Couldn't read changes made outside the game: " + e.Message); }

            // A mod may have defined new entries since we read the file.
            if (_file.Count != _entryCount) { Build(); any = true; }
            return any;
        }

        /// <summary>
        /// Commit runs first so pending edits are saved before _file.Reload. Error is cleared on
        /// success. Build and TakeSnapshot run even when the read fails.
        /// </summary>
        public override void Reload()
        {
            Commit();
            Warnings.Clear();
            try { if (System.IO.File.Exists(FilePath)) _file.Reload(); Error = null; }
            catch (Exception e) { Error = "The file couldn't be read: " + e.Message; }
            Build();
            TakeSnapshot();
        }
    }
}
