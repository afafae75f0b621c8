/*
 * Drives the ReConfig config layer with a sample .cfg laid out as BepInEx writes it, turned into
 * bytes by Bytes with or without a UTF-8 BOM. The tests check five things in order of depth:
 * CfgDocument parses, round-trips and edits in place; ReadMeta turns comment lines into
 * SettingMeta; ConfigSource.Normalize accepts or refuses typed text; ConfigCatalog scans a folder;
 * and FileConfigSource writes one value to disk with a backup. Each test instance gets a fresh
 * temporary folder. Dispose deletes that folder and puts the two static hooks back to null, so a
 * test that set them cannot leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ReConfig.Config;
using Xunit;

namespace ReConfig.Tests
{
    /// <summary>
    /// The .cfg parser, the value checks, the catalog and editing a mod that isn't loaded. In one
    /// collection because SafeFile.BackupDirectory and ConfigSource.ValidateKeyboardShortcut are static.
    /// </summary>
    [Collection("Static config state")]
    public sealed class ConfigTests : IDisposable
    {
        /// <summary>
        /// Written with "\n" only, so tests can make a CRLF copy with Replace. "##" lines carry the
        /// description and "#" lines the type, default and constraints. Features adds the "Multiple
        /// values" line that marks flags. Name's value is padded with spaces to test trimming, and
        /// its default holds an escaped tab to test unescaping.
        /// </summary>
        private const string Sample =
            "## Settings file was created by plugin Some Mod v1.2.3\n" +
            "## Plugin GUID: com.example.somemod\n" +
            "\n" +
            "[General]\n" +
            "\n" +
            "## What it does\n" +
            "## on two lines\n" +
            "# Setting type: Single\n" +
            "# Default value: 1\n" +
            "# Acceptable value range: From 0.1 to 10\n" +
            "Speed = 1\n" +
            "\n" +
            "## Mode\n" +
            "# Setting type: Mode\n" +
            "# Default value: Normal\n" +
            "# Acceptable values: Easy, Normal, Hard\n" +
            "Mode = Normal\n" +
            "\n" +
            "## Flags\n" +
            "# Setting type: Features\n" +
            "# Default value: None\n" +
            "# Acceptable values: None, A, B, C\n" +
            "# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\n" +
            "Features = A, C\n" +
            "\n" +
            "[Other]\n" +
            "\n" +
            "# Setting type: String\n" +
            "# Default value: a\\tb\n" +
            "Name =   caf\u00e9  \n";

        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir;

        public ConfigTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "reconfig-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            SafeFile.BackupDirectory = null;
            ConfigSource.ValidateKeyboardShortcut = null;
            // A failed delete, such as a file still held open, is ignored so cleanup cannot fail
            // the test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private static byte[] Bytes(string text, bool bom)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(text);
            // EF BB BF is the UTF-8 byte order mark, placed in front of the body when bom is true.
            return bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(body).ToArray() : body;
        }

        [Fact]
        public void Parse_ReadsHeaderEntriesAndProblems_AndRoundTripsByteForByte()
        {
            // CRLF with a BOM, and a mix of line ends with a bad line and no final line end.
            string crlf = Sample.Replace("\n", "\r\n");
            // Line ends here are a lone CR, then CRLF, then LF, with no end after "Y=2". The third
            // line, "not a setting", has no '='.
            string mixed = "[A]\rX = 1\r\nnot a setting\nY=2";
            // Whatever the line ends, BOM or bad lines, parsing and writing back must give
            // identical bytes.
            foreach (byte[] input in new[] { Bytes(crlf, true), Bytes(Sample, false), Bytes(mixed, false) })
                Assert.Equal(input, CfgDocument.Parse(input).GetBytes());

            CfgDocument doc = CfgDocument.Parse(Bytes(crlf, true));
            Assert.Equal("Some Mod", doc.PluginName);
            Assert.Equal("1.2.3", doc.PluginVersion);
            Assert.Equal("com.example.somemod", doc.PluginGuid);
            // Entries come in file order across both sections.
            Assert.Equal(new[] { "Speed", "Mode", "Features", "Name" }, doc.Entries.Select(e => e.Key).ToArray());
            Assert.Equal("Other", doc.Entries[3].Section);
            // The surrounding spaces of "   café  " are trimmed from RawValue.
            Assert.Equal("caf\u00e9", doc.Entries[3].RawValue);
            Assert.Equal("A, C", doc.Find("General", "Features").RawValue);
            Assert.Null(doc.Find("Other", "Speed"));
            Assert.Empty(doc.Problems);
            // GetText gives the text without the BOM, while GetBytes keeps it.
            Assert.Equal(crlf, doc.GetText());

            CfgDocument bad = CfgDocument.Parse(Bytes(mixed, false));
            Assert.Single(bad.Problems);
            Assert.Contains("Line 3", bad.Problems[0]);
            Assert.Equal("2", bad.Find("A", "Y").RawValue);
        }

        [Fact]
        public void SetValue_ChangesThatValueOnly()
        {
            string crlf = Sample.Replace("\n", "\r\n");
            CfgDocument doc = CfgDocument.Parse(Bytes(crlf, true));
            Assert.True(doc.SetValue("General", "Speed", "2.5"));
            Assert.True(doc.SetValue("Other", "Name", "x\\ty"));
            // Both section and key must match. Speed exists only under General, so asking for it
            // under Other fails.
            Assert.False(doc.SetValue("General", "Missing", "1"));
            Assert.False(doc.SetValue("Other", "Speed", "1"));

            // Only the value text changes: the padding around Name, the CRLF endings and the BOM
            // stay. "x\\ty" is written as given, with no further escaping.
            string expected = crlf.Replace("Speed = 1\r\n", "Speed = 2.5\r\n")
                .Replace("Name =   caf\u00e9  \r\n", "Name =   x\\ty  \r\n");
            Assert.Equal(Bytes(expected, true), doc.GetBytes());
            Assert.Equal("2.5", doc.Find("General", "Speed").RawValue);
            Assert.Equal("2.5", CfgDocument.Parse(doc.GetBytes()).Find("General", "Speed").RawValue);
        }

        [Fact]
        public void ReadMeta_ReadsAFullEntry()
        {
            CfgDocument doc = CfgDocument.Parse(Bytes(Sample, false));
            SettingMeta speed = CfgDocument.ReadMeta(doc.Find("General", "Speed"));
            // The "## " prefixes are stripped, and the two description lines are joined with "\n".
            Assert.Equal("What it does\non two lines", speed.Description);
            Assert.Equal("Single", speed.TypeName);
            Assert.True(speed.HasDefault);
            Assert.Equal("1", speed.DefaultText);
            Assert.True(speed.HasRange);
            // The bounds are read from "From 0.1 to 10".
            Assert.Equal(0.1, speed.RangeMin);
            Assert.Equal(10, speed.RangeMax);
            // IsEnum needs an "Acceptable values" line, which Speed lacks.
            Assert.False(speed.IsEnum);

            SettingMeta mode = CfgDocument.ReadMeta(doc.Find("General", "Mode"));
            Assert.Equal(new[] { "Easy", "Normal", "Hard" }, mode.ListValues);
            Assert.True(mode.IsEnum);
            // IsFlags comes only from the "Multiple values can be set" line, which Mode lacks.
            Assert.False(mode.IsFlags);

            SettingMeta flags = CfgDocument.ReadMeta(doc.Find("General", "Features"));
            Assert.True(flags.IsFlags);
            Assert.True(flags.IsEnum);
            // None counts as one of the four listed values.
            Assert.Equal(4, flags.ListValues.Length);

            // Strings are escaped in the file; the default is given unescaped.
            Assert.Equal("a\tb", CfgDocument.ReadMeta(doc.Find("Other", "Name")).DefaultText);

            // A constraint's description without its '#', as LiveConfigSource hands it over.
            var proxy = new CfgEntry();
            proxy.Metadata.Add("Acceptable value range: From 0 to 100");
            SettingMeta m = CfgDocument.ReadMeta(proxy);
            Assert.True(m.HasRange);
            Assert.Equal(100, m.RangeMax);
        }

        /// <summary>
        /// Min and Max span every double, so range checks pass unless a test narrows them.
        /// </summary>
        private static Setting Make(ControlKind kind, string type = "String", params string[] options)
        {
            return new Setting { Control = kind, TypeName = type, Options = options, Min = double.MinValue, Max = double.MaxValue };
        }

        /// <summary>
        /// A refusal is a null result, with the reason given through why.
        /// </summary>
        private static void Refused(Setting s, string value, string reasonPart)
        {
            string why;
            Assert.Null(ConfigSource.Normalize(s, value, out why));
            Assert.Contains(reasonPart, why);
        }

        private static string Ok(Setting s, string value)
        {
            string why;
            string r = ConfigSource.Normalize(s, value, out why);
            Assert.True(r != null, "refused: " + why);
            return r;
        }

        [Fact]
        public void Normalize_CheckboxAndText()
        {
            Setting box = Make(ControlKind.Checkbox, "Boolean");
            // Case and surrounding spaces are dropped, and the value is written in lower case.
            Assert.Equal("true", Ok(box, " True "));
            Assert.Equal("false", Ok(box, "false"));
            Refused(box, "yes", "true or false");

            Setting text = Make(ControlKind.Text);
            // Text is kept verbatim, newline and spaces included, and null becomes "".
            Assert.Equal(" any\nthing ", Ok(text, " any\nthing "));
            Assert.Equal("", Ok(text, null));
        }

        [Fact]
        public void Normalize_Numbers()
        {
            Setting slider = Make(ControlKind.Slider, "Single");
            slider.HasRange = true;
            slider.Min = 0.1;
            slider.Max = 10;
            // The input is trimmed and its trailing zero dropped, so " 2.50 " becomes "2.5".
            Assert.Equal("2.5", Ok(slider, " 2.50 "));
            Refused(slider, "11", "between 0.1 and 10");
            // Only '.' is a decimal separator, so "2,5" is not a number.
            Refused(slider, "2,5", "isn't a number");

            Setting whole = Make(ControlKind.Number, "Byte");
            whole.IsInteger = true;
            whole.Min = 0;
            whole.Max = 255;
            Assert.Equal("200", Ok(whole, "200"));
            // A whole value written with ".0" is accepted for an integer type and stored as "3".
            Assert.Equal("3", Ok(whole, "3.0"));
            Refused(whole, "2.5", "whole number");
            Refused(whole, "256", "between 0 and 255");

            Setting big = Make(ControlKind.Number, "Int64");
            big.IsInteger = true;
            Assert.Equal("9223372036854775807", Ok(big, "9223372036854775807"));
            // Min and Max from Make cover this number, so the refusal must come from Int64's own
            // limits. One past long.MaxValue is out.
            Refused(big, "9223372036854775808", "between");
        }

        [Fact]
        public void Normalize_ComboAndFlags()
        {
            Setting combo = Make(ControlKind.Combo, "Mode", "Easy", "Normal", "Hard");
            // Matching ignores case and spaces, and the option's own spelling is returned.
            Assert.Equal("Hard", Ok(combo, " hard "));
            Refused(combo, "Medium", "Easy, Normal, Hard");

            Setting flags = Make(ControlKind.Flags, "Features", "None", "A", "B", "C");
            // Flags are put back in option order and joined with ", ", so "c,a" becomes "A, C".
            Assert.Equal("A, C", Ok(flags, "c,a"));
            // An empty flags value becomes "None".
            Assert.Equal("None", Ok(flags, ""));
            // The reason names the unknown flag in quotes.
            Refused(flags, "A, D", "'D'");
        }

        [Fact]
        public void Normalize_KeyColourAndVector()
        {
            Setting key = Make(ControlKind.Key, "KeyboardShortcut");
            // The hook decides whether a shortcut is valid. Here it refuses any text containing
            // "Bogus", and Dispose clears it.
            ConfigSource.ValidateKeyboardShortcut = t => t.Contains("Bogus") ? "'Bogus' isn't a key name" : null;
            // Keys are rejoined with " + ".
            Assert.Equal("End + LeftControl", Ok(key, "End+LeftControl"));
            Assert.Equal("", Ok(key, ""));
            Refused(key, "End + Bogus", "isn't a key name");

            Setting colour = Make(ControlKind.Color, "Color");
            // Six digits get an FF alpha, and the hex is written in upper case.
            Assert.Equal("FF8000FF", Ok(colour, "ff8000"));
            Assert.Equal("FF800080", Ok(colour, "#FF800080"));
            Refused(colour, "FF80", "RRGGBB");
            // Non-hex digits get the same RRGGBB message as a wrong length.
            Refused(colour, "GG8000", "RRGGBB");

            Setting vec = Make(ControlKind.Vector, "Vector3");
            vec.VectorComponents = 3;
            // Whole components gain ".0", so 1 and -3 become 1.0 and -3.0.
            Assert.Equal("{\"x\":1.0,\"y\":2.5,\"z\":-3.0}", Ok(vec, "{\"x\":1,\"y\":2.5,\"z\":-3}"));
            // The component count must equal VectorComponents, and the reason names that count.
            Refused(vec, "{\"x\":1,\"y\":2}", "3 numbers");
            double[] parts;
            Assert.True(ConfigSource.TryParseVector("{\"x\":1.0,\"y\":2.0,\"z\":3.0,\"w\":4.0}", 4, out parts));
            Assert.Equal(new double[] { 1, 2, 3, 4 }, parts);
        }

        /// <summary>A loaded mod's config, as Discovery would give it.</summary>
        private sealed class FakeLive : ConfigSource
        {
            public FakeLive(string path) { FilePath = path; IsLoaded = true; DisplayName = "Live"; }
            public override string GetValue(Setting s) { return ""; }
            public override bool TrySetValue(Setting s, string value, bool transient) { return false; }
            public override void Commit() { }
            public override bool CheckForExternalChanges() { return false; }
            public override void Reload() { }
            public override bool HasPendingChanges { get { return false; } }
        }

        [Fact]
        public void Catalog_ScansTheFolder_AndKeepsSourcesAcrossRescans()
        {
            File.WriteAllText(Path.Combine(_dir, "a.cfg"), Sample);
            File.WriteAllText(Path.Combine(_dir, "live.cfg"), Sample);
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllText(Path.Combine(_dir, "sub", "notes.json"), "{}");
            var live = new FakeLive(Path.Combine(_dir, "live.cfg"));

            // The callback supplies the loaded sources. Nothing is read until Rescan, so Sources
            // starts empty.
            var catalog = new ConfigCatalog(_dir, () => new List<ConfigSource> { live });
            Assert.Empty(catalog.Sources);
            catalog.Rescan();
            Assert.Null(catalog.ScanError);
            Assert.Equal(_dir, catalog.ConfigDirectory);
            // There are two sources, not three: live.cfg is matched to the FakeLive with that
            // FilePath, so no file source is added for it.
            Assert.Equal(2, catalog.Sources.Count);
            Assert.Contains(live, catalog.Sources);
            FileConfigSource file = catalog.Sources.OfType<FileConfigSource>().Single();
            Assert.Equal("a.cfg", file.FileName);
            // The display name comes from the header's plugin name.
            Assert.Equal("Some Mod", file.DisplayName);
            Assert.False(file.IsLoaded);
            Assert.Equal(4, file.SettingCount);
            // Files that aren't .cfg, here one in a subfolder, are listed apart with a path
            // relative to the config folder.
            OtherConfigFile other = Assert.Single(catalog.OtherFiles);
            Assert.Equal(Path.Combine("sub", "notes.json"), other.RelativePath);
            Assert.Equal(Path.Combine(_dir, "sub", "notes.json"), other.Path);

            File.WriteAllText(Path.Combine(_dir, "b.cfg"), "[S]\nK = v\n");
            catalog.Rescan();
            Assert.Equal(3, catalog.Sources.Count);
            // A rescan keeps the same object for a file it already knew, so references held
            // elsewhere stay valid.
            Assert.Same(file, catalog.Sources.OfType<FileConfigSource>().Single(s => s.FileName == "a.cfg"));

            // A missing folder is reported through ScanError rather than thrown, and leaves no
            // sources.
            var missing = new ConfigCatalog(Path.Combine(_dir, "nope"), () => new ConfigSource[0]);
            missing.Rescan();
            Assert.NotNull(missing.ScanError);
            Assert.Empty(missing.Sources);
        }

        [Fact]
        public void EditingANotLoadedMod_WritesThatValueOnce_WithOneBackup()
        {
            // Named like a plugin GUID.
            string path = Path.Combine(_dir, "com.example.somemod.cfg");
            string original = Sample.Replace("\n", "\r\n");
            File.WriteAllBytes(path, Bytes(original, true));
            SafeFile.BackupDirectory = Path.Combine(_dir, "backups");

            var source = new FileConfigSource(path);
            Assert.Null(source.Error);
            Setting speed = source.AllSettings().Single(s => s.Key == "Speed");
            Assert.Equal(ControlKind.Slider, speed.Control);
            // The mod isn't loaded, so an edit only takes effect after a restart. Speed's range
            // makes it a slider.
            Assert.Equal(ApplyHint.AfterRestart, speed.Hint);

            // With transient false the value is written to the file at once.
            Assert.True(source.TrySetValue(speed, "2.5", false));
            byte[] expected = Bytes(original.Replace("Speed = 1\r\n", "Speed = 2.5\r\n"), true);
            Assert.Equal(expected, File.ReadAllBytes(path));
            Assert.Equal("2.5", speed.Value);
            Assert.NotNull(source.LastMessage);
            Assert.False(source.LastMessageIsError);
            Assert.Contains(source.FileName, source.LastMessage);
            // Nothing is pending, because the write already happened.
            Assert.False(source.HasPendingChanges);

            Setting mode = source.AllSettings().Single(s => s.Key == "Mode");
            // "hard" is normalized to "Hard" before it is written.
            Assert.True(source.TrySetValue(mode, "hard", false));
            Assert.Equal("Hard", mode.Value);
            // Two writes leave a single backup, matched as "<FileName>.*.bak", which holds the
            // bytes from before the first edit.
            string backup = Assert.Single(Directory.GetFiles(SafeFile.BackupDirectory, source.FileName + ".*.bak"));
            Assert.Equal(Bytes(original, true), File.ReadAllBytes(backup));

            // A bad value is refused with its reason, and the file stays as it was.
            byte[] before = File.ReadAllBytes(path);
            // A refused value sets LastError on the setting and leaves both the file and Value
            // unchanged.
            Assert.False(source.TrySetValue(speed, "50", false));
            Assert.Contains("between 0.1 and 10", speed.LastError);
            Assert.False(source.TrySetValue(speed, "fast", false));
            Assert.Contains("isn't a number", speed.LastError);
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.Equal("2.5", speed.Value);
        }
    }
}
