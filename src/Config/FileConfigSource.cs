/*
 * Loads one cfg file into sections of Settings, each typed by ControlMapper, and writes edits
 * back. Values are read from the pending map first, then from the parsed document. An edit is
 * escaped and queued under a section-plus-key name. Commit flushes the queue by reparsing if the
 * file changed on disk, applying each value, backing up, writing atomically and recording a new
 * stamp. A failed Load leaves _doc null and no sections, and TrySetValue then refuses every edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ReConfig.Platform;

namespace ReConfig.Config
{
    /// <summary>
    /// A config file on disk. Settings are grouped by the section each entry sits in.
    /// </summary>
    public sealed class FileConfigSource : ConfigSource
    {
        private CfgDocument _doc;
        /// <summary>
        /// Stamp at the last read or write; Commit and CheckForExternalChanges compare against it
        /// to detect outside edits.
        /// </summary>
        private FileStamp _stamp;

        /// <summary>Changes not yet written: settings changed with transient=true.</summary>
        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        public FileConfigSource(string path)
        {
            FilePath = path;
            // Set before Load because ControlMapper reads IsLoaded to choose each setting's hint.
            IsLoaded = false;
            Load();
        }

        private static string KeyOf(string section, string key)
        {
            // The '\x01' separator lets Commit split the name back into section and key.
            return section + KeySeparator + key;
        }

        private void Load()
        {
            // Reset first so a failed load leaves no stale sections, warnings or document behind.
            Error = null;
            Warnings.Clear();
            Sections.Clear();
            _doc = null;

            try
            {
                _stamp = SafeFile.Stamp(FilePath);
                if (!_stamp.Exists)
                {
                    Error = "The file no longer exists.";
                    return;
                }
                _doc = CfgDocument.Parse(SafeFile.Read(FilePath));
            }
            catch (UnauthorizedAccessException)
            {
                Error = "Windows didn't allow the file to be read (permissions or a security program).";
                return;
            }
            catch (IOException ex)
            {
                Error = "The file couldn't be read: " + ex.Message;
                return;
            }
            catch (Exception ex)
            {
                Error = "The file couldn't be read: " + ex.Message;
                return;
            }

            // Falls back to the file name without extension, so "mymod.cfg" shows as "mymod".
            DisplayName = !string.IsNullOrEmpty(_doc.PluginName)
                ? _doc.PluginName
                : Path.GetFileNameWithoutExtension(FilePath);
            Version = _doc.PluginVersion ?? "";
            Guid = _doc.PluginGuid ?? "";

            Warnings.AddRange(_doc.Problems);

            // Sections appear in order of first sight; entries of a section split across the file
            // merge into one.
            var byName = new Dictionary<string, SettingSection>();
            foreach (CfgEntry e in _doc.Entries)
            {
                SettingSection sec;
                if (!byName.TryGetValue(e.Section, out sec))
                {
                    sec = new SettingSection { Name = e.Section };
                    byName[e.Section] = sec;
                    Sections.Add(sec);
                }

                var s = new Setting { Source = this, Section = e.Section, Key = e.Key };
                SettingMeta m = CfgDocument.ReadMeta(e);
                s.Orphan = (m.TypeName == null);
                // Source is set first because Apply reads Source.IsLoaded.
                ControlMapper.Apply(s, m);
                sec.Settings.Add(s);
            }

            SortSettings();
        }

        private const char KeySeparator = '\x01';

        public override string GetValue(Setting s)
        {
            string key = KeyOf(s.Section, s.Key);
            string raw;
            // A queued value wins over the file, so a transient edit reads back before it is
            // saved.
            if (!_pending.TryGetValue(key, out raw))
            {
                CfgEntry e = _doc != null ? _doc.Find(s.Section, s.Key) : null;
                raw = (e != null ? e.RawValue : null) ?? "";
            }

            // Only String values are stored escaped; TrySetValue escapes them the same way.
            return s.TypeName == "String" ? TomlText.Unescape(raw) : raw;
        }

        public override bool HasPendingChanges { get { return _pending.Count > 0; } }

        public override bool TrySetValue(Setting s, string value, bool transient)
        {
            s.LastError = null;
            if (_doc == null)
            {
                s.LastError = Error ?? "the file isn't available";
                return false;
            }

            string normalized, why;
            normalized = Normalize(s, value, out why);
            if (normalized == null)
            {
                s.LastError = why;
                return false;
            }

            string raw = s.TypeName == "String" ? TomlText.Escape(normalized) : normalized;
            // Later edits to the same setting replace earlier ones.
            _pending[KeyOf(s.Section, s.Key)] = raw;
            // A transient edit stays queued until something calls Commit.
            if (!transient)
                Commit();
            return true;
        }

        public override void Commit()
        {
            if (_pending.Count == 0)
                return;

            // The queue is emptied before writing, so after a success, a failure or a vanished
            // file nothing stays pending.
            var batch = new Dictionary<string, string>(_pending);
            _pending.Clear();

            try
            {
                FileStamp now = SafeFile.Stamp(FilePath);
                if (!now.Equals(_stamp))
                {
                    // The file changed on disk while the value was pending: start again from it rather
                    // than write back a stale copy.
                    if (!now.Exists)
                    {
                        Report("Not saved: " + FileName + " no longer exists.", true);
                        Load();
                        return;
                    }
                    _doc = CfgDocument.Parse(SafeFile.Read(FilePath));
                }

                int missing = 0;
                foreach (KeyValuePair<string, string> kv in batch)
                {
                    string[] sk = kv.Key.Split(KeySeparator);
                    // SetValue returns false when the entry is gone from the reparsed file; those
                    // are counted for the report.
                    if (!_doc.SetValue(sk[0], sk[1], kv.Value))
                        missing++;
                }

                SafeFile.BackupOnce(FilePath);
                SafeFile.WriteAtomic(FilePath, _doc.GetBytes());
                // Restamping after the write keeps this save from looking like an outside change.
                _stamp = SafeFile.Stamp(FilePath);

                Report(missing == 0
                        ? "Saved " + FileName + ". " + DisplayName + " isn't loaded: the change applies "
                          + "the next time it loads."
                        : "Saved " + FileName + ", but " + missing + " setting(s) were no longer in "
                          + "the file.",
                    missing > 0);
            }
            catch (Exception ex)
            {
                Report("Couldn't save " + FileName + ": " + ex.Message, true);
                Load();
            }
        }

        public override bool CheckForExternalChanges()
        {
            // A reload would discard queued edits, so none happens while any are pending.
            if (_pending.Count > 0)
                return false;

            FileStamp now = SafeFile.Stamp(FilePath);
            if (now.Equals(_stamp))
                return false;

            Load();
            return true;
        }

        public override void Reload()
        {
            // Unlike CheckForExternalChanges, this drops queued edits before reloading.
            _pending.Clear();
            Load();
        }

        // The document's text as last read or written.
        public string DebugText { get { return _doc != null ? _doc.GetText() : null; } }
    }
}
