using System;
using System.Collections.Generic;
using System.IO;

namespace ReConfig.Config
{
    /// <summary>
    /// A cheap fingerprint of a file, used to spot outside changes. Exists false means the file
    /// doesn't exist: an empty, existing file is a different thing and must read as "changed".
    /// </summary>
    public struct FileStamp : IEquatable<FileStamp>
    {
        /// <summary>
        /// default(FileStamp) has Exists false and stands for a missing file.
        /// </summary>
        public bool Exists;
        public long Length;
        public long WriteTicks;

        public bool Equals(FileStamp o)
        {
            return Exists == o.Exists && Length == o.Length && WriteTicks == o.WriteTicks;
        }
        public override bool Equals(object obj) { return obj is FileStamp && Equals((FileStamp)obj); }
        /// <summary>
        /// Exists is left out of the hash. Equal stamps still hash alike, which is all the contract
        /// needs.
        /// </summary>
        public override int GetHashCode() { return (int)(Length ^ WriteTicks); }
    }

    /// <summary>
    /// Reading, writing and backing up a file that the game might be using at any moment.
    /// </summary>
    public static class SafeFile
    {
        /// <summary>Where the first backup of each file goes. Null or empty skips backups.</summary>
        public static string BackupDirectory;

        /// <summary>
        /// Backups beyond this count, for each file name, are deleted oldest first.
        /// </summary>
        public const int BackupsKept = 5;
        /// <summary>
        /// This is per path and case-insensitive, and it lasts for the life of the process.
        /// </summary>
        private static readonly HashSet<string> BackedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The default is a no-op, so callers need not set it.
        /// </summary>
        public static Action<string> LogWarning = delegate { };

        /// <summary>
        /// Any error reads as a missing file, the same as a deleted one.
        /// </summary>
        public static FileStamp Stamp(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists)
                    return default(FileStamp);
                return new FileStamp { Exists = true, Length = fi.Length, WriteTicks = fi.LastWriteTimeUtc.Ticks };
            }
            catch
            {
                return default(FileStamp);
            }
        }

        /// <summary>Reads a file without taking an exclusive lock, so the game isn't locked out while we look.</summary>
        public static byte[] Read(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The size is capped before a buffer of fs.Length bytes is allocated.
                if (fs.Length > 16 * 1024 * 1024)
                    throw new IOException("the file is larger than 16 MB");
                var buffer = new byte[fs.Length];
                int total = 0;
                while (total < buffer.Length)
                {
                    int n = fs.Read(buffer, total, buffer.Length - total);
                    // The file can shrink while it is read. The buffer is then trimmed to the
                    // bytes actually read.
                    if (n <= 0)
                        break;
                    total += n;
                }
                if (total < buffer.Length)
                    Array.Resize(ref buffer, total);
                return buffer;
            }
        }

        /// <summary>Copies the file aside the first time it is about to be touched this session.</summary>
        public static void BackupOnce(string path)
        {
            if (string.IsNullOrEmpty(BackupDirectory) || BackedUp.Contains(path))
                return;

            // Recorded even when there is nothing to copy yet, so it isn't tried again.
            BackedUp.Add(path);

            try
            {
                if (!File.Exists(path))
                    return;

                Directory.CreateDirectory(BackupDirectory);
                string name = Path.GetFileName(path);
                // Names look like "name.yyyyMMdd-HHmmss.bak". A second copy in the same second
                // overwrites the first.
                string dest = Path.Combine(BackupDirectory, name + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak");
                File.Copy(path, dest, true);

                var existing = new List<string>(Directory.GetFiles(BackupDirectory, name + ".*.bak"));
                existing.Sort(StringComparer.Ordinal); // timestamps sort as text
                // With 7 copies and 5 kept, the first 2 in sorted order are deleted.
                for (int i = 0; i < existing.Count - BackupsKept; i++)
                {
                    try { File.Delete(existing[i]); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogWarning("Couldn't back up " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes through a sibling file and a replace, so the game doesn't read a half-written file.
        /// </summary>
        public static void WriteAtomic(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits next to the target, so Replace and Move stay within one volume.
            string tmp = path + ".reconfig-tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                if (File.Exists(path))
                {
                    try
                    {
                        // The null backup name means Replace makes no copy of its own. BackupOnce
                        // has already made one.
                        File.Replace(tmp, path, null);
                    }
                    catch (Exception)
                    {
                        // Some locks refuse the replace but allow an in-place overwrite.
                        File.Copy(tmp, path, true);
                    }
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            finally
            {
                // The temp file is removed whatever happened. After a successful Replace or Move
                // it is already gone.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
