/*
 * Holds a keyed set of configuration entries in registration order and persists them to an XML or
 * JSON file described by SaveFileInfo. Entries are registered first. LoadFromFile then overwrites
 * the values, tags and UI flags of registered keys from the file and sets unregistered keys aside
 * as passthrough records. Saving writes those records back only when KeepEntriesOnlyFromList is
 * false. Loading goes through UpdateEntry and SetOptions with saving suppressed, while ordinary
 * updates save at once when AutoSave is on. SerializableEntry is the flat record that both file
 * formats read and write.
 */
using System.Xml.Serialization;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Bravitra.Utilities.ConfigurationManager
{
    public enum SupportedFileTypes
    {
        /// <summary>
        /// NA marks an unset format, and IsSaveFileSet treats it as no file at all.
        /// </summary>
        NA = 0,
        XML = 1,
        JSON = 2
    }
    /// <summary>
    /// The manager keeps a reference to this object, so later changes to it take effect on the next
    /// save or load.
    /// </summary>
    public class SaveFileInfo
    {
        public string _currentFilepath = "";
        public SupportedFileTypes _currentFileType = SupportedFileTypes.XML;
        /// <summary>
        /// When true, UpdateEntry and SetOptions rewrite the whole file after each change.
        /// </summary>
        public bool SaveWhenEntryIsUpdated = false;
        /// <summary>
        /// When false, records read from the file for unregistered keys are written back on save.
        /// </summary>
        public bool KeepEntriesOnlyFromList = true;
    };
    public class ConfigurationManager
    {

        // const parts...
        public const string VERSION = "0.3.1";

        // dictionary for holding entries
        private readonly Dictionary<string, object> _entries = new();
        /// <summary>
        /// _keys keeps registration order for GetEntries, while _entries gives lookup by key;
        /// AddEntry and RemoveEntry keep the two in step.
        /// </summary>
        private readonly List<string> _keys = new();

        // save file information
        private SaveFileInfo _fileInfo = new SaveFileInfo();

        // save our entries that are not in the settings list
        private readonly Dictionary<string, SerializableEntry> _passthrough = new(StringComparer.Ordinal);

        // Last error for UI consumption
        public string? LastError { get; private set; }

        /// <summary>
        /// True only while LoadFromFile runs, so that SetOptions does not save in the middle of a
        /// load.
        /// </summary>
        private bool _isLoading = false;

        public ConfigurationManager() { }

        /// <summary>
        /// Only entries flagged UpdateViaUI are returned. Tags match case-insensitively, and
        /// passing no tags (or null) allows every tag; for example GetEntriesForUI("common")
        /// returns the UI entries whose Tag is "Common".
        /// </summary>
        public List<IConfigurationEntry> GetEntriesForUI(params string[] tags)
        {
            var allow = new HashSet<string>(tags ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return GetEntries()
                .Where(e => e.UpdateViaUI && (allow.Count == 0 || allow.Contains(e.Tag)))
                .ToList();
        }

        public List<IConfigurationEntry> GetEntriesByTag(params string[] tags)
        {
            var allow = new HashSet<string>(tags ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return GetEntries()
                .Where(e => allow.Count == 0 || allow.Contains(e.Tag)).ToList();
        }

        /// <summary>
        /// The type must match exactly: an entry registered as ConfigurationEntry&lt;int&gt; is not
        /// found by TryGetValue&lt;float&gt;, which returns false with value set to default.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            value = default!;
            if (_entries.TryGetValue(key, out var raw) && raw is ConfigurationEntry<T> typed)
            {
                value = typed.Value;
                return true;
            }
            return false;
        }

        #region FIleHandling
        /// <summary>
        /// Replaces the settings object wholesale and checks nothing; validity is tested only when
        /// saving or loading.
        /// </summary>
        public bool SetFilePath(SaveFileInfo _fileInfo)
        {
            this._fileInfo = _fileInfo;
            return true;
        }

        /// <summary>
        /// A file counts as set only when the path is non-empty and the format is not NA.
        /// </summary>
        public bool IsSaveFileSet()
        {
            return _fileInfo._currentFilepath != null &&
                _fileInfo._currentFilepath.Length > 0 &&
                _fileInfo._currentFileType != SupportedFileTypes.NA;
        }
        public bool AutoSave()
        {
            return IsSaveFileSet() && _fileInfo.SaveWhenEntryIsUpdated;
        }
        public void SaveToFile()
        {
            if (!IsSaveFileSet())
                throw new Exception("Correct save file not set " +
                    _fileInfo._currentFilepath);

            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name. Both leave dir empty, so no directory is created and a bare name is resolved
            // against the working directory.
            string? dir = Path.GetDirectoryName(_fileInfo._currentFilepath);
            if (dir == null) dir = "";
            // lets prevent calling empty paths
            if (dir.Length > 0 && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            try
            {
                switch (_fileInfo._currentFileType)
                {
                    case SupportedFileTypes.XML:
                        SaveToXml(_fileInfo._currentFilepath);
                        break;
                    case SupportedFileTypes.JSON:
                        SaveToJson(_fileInfo._currentFilepath);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any write error is rethrown with the path in the message, and the original error
                // is kept as the inner exception.
                throw new Exception("Could not save to " + _fileInfo._currentFilepath, e);
            }
        }

        /// <summary>
        /// Merges with what is on disk. If the file exists, its values are loaded over the
        /// registered entries first and then everything is written back, so newly registered
        /// entries are added with their defaults and stored values survive. Errors are not thrown
        /// here; they are reported through the false return and LastError.
        /// </summary>
        public bool UpdateFile()
        {
            LastError = null;
            if (!IsSaveFileSet())
            {
                LastError = "Save file is not set.";
                return false;
            }
            try
            {
                // If the file exists, first load in-memory entries for defaults, then save back up
                if (File.Exists(_fileInfo._currentFilepath))
                {
                    // Load to refresh entries from disk (including passthrough from a different build)
                    LoadFromFile();
                }
                SaveToFile();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Call this after the entries are registered: keys that are not yet registered at load
        /// time go to passthrough instead of taking their stored values.
        /// </summary>
        public void LoadFromFile()
        {
            if (!IsSaveFileSet())
                throw new Exception("Correct save file not set " +
                    _fileInfo._currentFilepath);
            try
            {
                _isLoading = true;
                switch (_fileInfo._currentFileType)
                {
                    case SupportedFileTypes.XML:
                        LoadFromXml(_fileInfo._currentFilepath);
                        break;
                    case SupportedFileTypes.JSON:
                        LoadFromJson(_fileInfo._currentFilepath);
                        break;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Could not load from " + _fileInfo._currentFilepath, e);
            }
            finally
            {
                _isLoading = false;
            }
        }
        #endregion

        #region Entry handling
        public void AddEntry(List<IConfigurationEntry> entries)
        {
            foreach (var entry in entries)
                AddEntry(entry);
        }

        public void AddEntry(IConfigurationEntry entry)
        {
            // Null entries and blank keys are ignored silently. Re-adding an existing key replaces
            // the entry but keeps its original position in the iteration order.
            if (entry == null || string.IsNullOrWhiteSpace(entry.Key)) return;
            _entries[entry.Key] = entry;
            if (!_keys.Contains(entry.Key))
                _keys.Add(entry.Key);
        }

        /// <summary>
        /// This overload cannot set the tag or UpdateViaUI. Entries it creates get Tag "Common" and
        /// stay out of GetEntriesForUI until a load or a direct property change sets the flag.
        /// </summary>
        public void AddEntry<T>(
            string key,
            T value,
            string displayName = "",
            string description = "",
            string category = "",
            float? min = null,
            float? max = null,
            IEnumerable<string>? options = null
        )
        {
            var entry = new ConfigurationEntry<T>(key, value, displayName, description, category, min, max, options);
            AddEntry(entry);
        }
        public bool RemoveEntry(string key)
        {
            // Only registered entries are removed; a passthrough record with the same key stays
            // and can still be saved.
            bool removed = _entries.Remove(key);
            if (removed)
                _keys.Remove(key);
            return removed;
        }
        /// <summary>
        /// T must match the registered type exactly; otherwise nothing changes, no conversion is
        /// tried, and false is returned. For string entries with options, a value outside the list
        /// becomes the first option, so "Ultra" against ["Low", "High"] stores "Low". The loaders
        /// pass skipSave so they do not write the file they are reading.
        /// </summary>
        public bool UpdateEntry<T>(string key, T newValue, bool skipSave = false)
        {
            if (_entries.TryGetValue(key, out var raw) && raw is ConfigurationEntry<T> entry)
            {
                // If this is a string entry WITH options, enforce selection
                if (entry is ConfigurationEntry<string> strEntry &&
                    strEntry.Options is { Count: > 0 })
                {
                    var val = newValue?.ToString() ?? "";
                    if (!strEntry.Options.Contains(val))
                        newValue = (T)(object)strEntry.Options[0];
                }

                entry.Value = newValue;
                if (AutoSave() && !skipSave)
                    SaveToFile();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws instead of returning a default when the key is missing or the type differs.
        /// </summary>
        public T GetValue<T>(string key)
        {
            if (_entries.TryGetValue(key, out var raw) && raw is ConfigurationEntry<T> entry)
                return entry.Value;
            throw new InvalidOperationException($"Configuration entry for key '{key}' not found or of incorrect type.");
        }
        /// <summary>
        /// Walks _keys with the shared _currentIndex cursor, so entries come back in registration
        /// order.
        /// </summary>
        public List<IConfigurationEntry> GetEntries()
        {
            var result = new List<IConfigurationEntry>();
            ResetIteration();
            IConfigurationEntry entry;
            while ((entry = GetNextEntry()) != null)
                result.Add(entry);
            return result;
        }

        // Set/replace options for an existing entry key. Returns false if key not found.
        // If replacing options makes current value invalid, value snaps to options[0].
        // if options null or empty, clears options (free-form string entry).
        public bool SetOptions(string key, IEnumerable<string>? options)
        {
            // Only string entries accept options; a key holding any other type returns false.
            if (_entries.TryGetValue(key, out var raw) && raw is ConfigurationEntry<string> entry)
            {
                var list = options?.ToList() ?? new List<string>();
                // dedupe/trim in SetOptionsInternal; pick the first as default if current invalid
                var prev = entry.Value ?? string.Empty;
                entry.SetOptionsInternal(list);
                if (list.Count > 0 && !list.Contains(prev))
                    entry.Value = list[0];
                // Skipped while loading, so restoring options from a file does not rewrite that
                // file mid-read.
                if (AutoSave() && !_isLoading)
                    SaveToFile();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null once the cursor passes the last key, which ends the loop in GetEntries.
        /// </summary>
        private IConfigurationEntry GetNextEntry()
        {
            if (_currentIndex < _keys.Count)
            {
                string key = _keys[_currentIndex++];
                return _entries[key] as IConfigurationEntry;
            }
            return null;
        }

        private void ResetIteration() => _currentIndex = 0;

        /// <summary>
        /// Shared iteration cursor, reset at the start of every GetEntries call.
        /// </summary>
        private int _currentIndex = 0;
        #endregion

        #region Helper methods
        // ---- JSON ----
        private void SaveToJson(string path)
        {
            // Registered entries are flattened into records keyed by ordinal comparison.
            // Passthrough records are then merged in only for keys not already present, so a
            // registered entry takes precedence.
            var serializable = _entries.Values
                .OfType<IConfigurationEntry>()
                .ToDictionary(e => e.Key, e => new SerializableEntry
                {
                    Key = e.Key,
                    DisplayName = e.DisplayName,
                    Description = e.Description,
                    Category = e.Category,
                    Type = e.Type,
                    Min = e.MinValue,
                    Max = e.MaxValue,
                    Options = e.Options?.ToList(),
                    Tag = e.Tag,
                    UpdateViaUI = e.UpdateViaUI,
                    Value = e.GetValue()
                }, StringComparer.Ordinal);
            if (!_fileInfo.KeepEntriesOnlyFromList)
            {
                // add passthrough entries 
                foreach (var pe in _passthrough)
                if (!serializable.ContainsKey(pe.Key))
                {
                        serializable[pe.Key] = pe.Value;
                    }
            }
            // The file holds a JSON array of records, not an object keyed by name.
            var json = JsonSerializer.Serialize(serializable.Values.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        // ---- XML ----
        private void SaveToXml(string path)
        {
            var serializable = new Dictionary<string, SerializableEntry>(StringComparer.Ordinal);
            foreach (var e in _entries.Values.OfType<IConfigurationEntry>())
            {
                serializable[e.Key] = new SerializableEntry
                {
                    Key = e.Key,
                    DisplayName = e.DisplayName,
                    Description = e.Description,
                    Category = e.Category,
                    Type = e.Type,
                    Min = e.MinValue,
                    Max = e.MaxValue,
                    Options = e.Options?.ToList(),
                    Tag = e.Tag,
                    UpdateViaUI = e.UpdateViaUI,
                    Value = e.GetValue()
                };
            }
            if (!_fileInfo.KeepEntriesOnlyFromList)
            {
                foreach (var pe in _passthrough)
                    if (!serializable.ContainsKey(pe.Key))
                        serializable[pe.Key] = pe.Value;
            }

            var entries = serializable.Values.ToList();

            // The value of each record is written through XmlValue as invariant-culture text,
            // because the object-typed Value itself is ignored by XmlSerializer.
            var serializer = new XmlSerializer(typeof(List<SerializableEntry>));
            using var writer = new StreamWriter(path);
            serializer.Serialize(writer, entries);
        }

        private void LoadFromJson(string path)
        {
            var json = File.ReadAllText(path);
            var list = JsonSerializer.Deserialize<List<SerializableEntry>>(json);
            if (list == null) return;
            // Passthrough is rebuilt from this file on each load, so records from an earlier load
            // that are absent now are dropped.
            _passthrough.Clear();
            foreach (var entry in list)
            {
                if (!_entries.ContainsKey(entry.Key))
                {
                    // Unknown to this build: preserve but do not instantiate
                    _passthrough[entry.Key] = entry; continue;
                }
                if (_entries[entry.Key] is IConfigurationEntry e)
                {
                    // A blank stored tag keeps the registered one, while UpdateViaUI is always
                    // taken from the file.
                    e.Tag = string.IsNullOrWhiteSpace(entry.Tag) ? e.Tag : entry.Tag;
                    e.UpdateViaUI = entry.UpdateViaUI;
                }
                // value
                switch (entry.Type)
                {
                    // The stored Type picks the conversion. If it differs from the registered
                    // entry's type, UpdateEntry finds no match and the registered value stays; NA
                    // and StringList records restore no value.
                    case SupportedTypes.Bool: UpdateEntry(entry.Key, Convert.ToBoolean(entry.Value), skipSave: true); break;
                    case SupportedTypes.Int: UpdateEntry(entry.Key, Convert.ToInt32(entry.Value), skipSave: true); break;
                    case SupportedTypes.Float: UpdateEntry(entry.Key, Convert.ToSingle(entry.Value), skipSave: true); break;
                    case SupportedTypes.Double: UpdateEntry(entry.Key, Convert.ToDouble(entry.Value), skipSave: true); break;
                    case SupportedTypes.String: UpdateEntry(entry.Key, Convert.ToString(entry.Value) ?? "", skipSave: true); break;
                }
                // options (only applies to string entries)
                if (entry.Options is { Count: > 0 })
                    SetOptions(entry.Key, entry.Options);
            }
        }

        private void LoadFromXml(string path)
        {
            var serializer = new XmlSerializer(typeof(List<SerializableEntry>));
            using var reader = new StreamReader(path);
            // An empty or malformed file makes Deserialize throw, and LoadFromFile rethrows that
            // error with the path added.
            var list = (List<SerializableEntry>)serializer.Deserialize(reader);
            _passthrough.Clear();
            foreach (var entry in list)
            {
                if (!_entries.ContainsKey(entry.Key))
                    {
                        // Unknown to this build: preserve but do not instantiate
                        _passthrough[entry.Key] = entry; continue;
                    }
                if (_entries[entry.Key] is IConfigurationEntry e)
                {
                    e.Tag = string.IsNullOrWhiteSpace(entry.Tag) ? e.Tag : entry.Tag;
                    e.UpdateViaUI = entry.UpdateViaUI;
                }
                switch (entry.Type)
                {
                    // Value already holds a bool when XmlValue parsed one; if parsing failed it is
                    // null and reads as false here.
                    case SupportedTypes.Bool: UpdateEntry(entry.Key, Convert.ToBoolean(entry.Value?.ToString()?.Trim() ?? "false"), skipSave: true); break;
                    // A number that failed to parse leaves Value null, and Convert turns null into
                    // 0 for int, float and double.
                    case SupportedTypes.Int: UpdateEntry(entry.Key, Convert.ToInt32(entry.Value), skipSave: true); break;
                    case SupportedTypes.Float: UpdateEntry(entry.Key, Convert.ToSingle(entry.Value), skipSave: true); break;
                    case SupportedTypes.Double: UpdateEntry(entry.Key, Convert.ToDouble(entry.Value), skipSave: true); break;
                    case SupportedTypes.String: UpdateEntry(entry.Key, Convert.ToString(entry.Value) ?? "", skipSave: true); break;
                }
                // Runs after the value is set, so the restored value is checked again against the
                // stored option list and snaps to its first item if absent.
                if (entry.Options is { Count: > 0 })
                    SetOptions(entry.Key, entry.Options);
            }
        }
        #endregion
    }

    /// <summary>
    /// Registers the listed types with XmlSerializer; the value itself still travels as text
    /// through XmlValue.
    /// </summary>
    [XmlInclude(typeof(bool))]
    [XmlInclude(typeof(int))]
    [XmlInclude(typeof(string))]
    public class SerializableEntry
    {
        public string Key { get; set; } = "";
        public SupportedTypes Type { get; set; }

        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public float? Min { get; set; }
        public float? Max { get; set; }

        public string Tag { get; set; } = "Common";
        public bool UpdateViaUI { get; set; } = false;

        [XmlArray("Options"), XmlArrayItem("Option")]
        public List<string>? Options { get; set; } // used for options

        // store as string in XML
        [XmlIgnore]
        public object? Value { get; set; }

        /// <summary>
        /// On write this is Value in the invariant culture, so a file reads the same under any
        /// locale. On read it is parsed according to Type, which is declared earlier and so read
        /// first: numbers in the invariant culture, else in the current one that older files were
        /// written in. Text that fails to parse leaves Value null.
        /// </summary>
        [XmlElement("Value")]
        public string XmlValue
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
            set
            {
                switch (Type)
                {
                    case SupportedTypes.Bool: if (bool.TryParse(value, out var b)) Value = b; break;
                    case SupportedTypes.Int: if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) || int.TryParse(value, out i)) Value = i; break;
                    // Example: "1.5" parses as 1.5 through the invariant attempt under any
                    // culture. "1,5" fails that attempt, since NumberStyles.Float allows no group
                    // separator, and is then retried in the current culture, giving 1.5 where the
                    // comma is the decimal mark.
                    case SupportedTypes.Float: if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) || float.TryParse(value, out f)) Value = f; break;
                    case SupportedTypes.Double: if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || double.TryParse(value, out d)) Value = d; break;
                    case SupportedTypes.String: Value = value; break;
                    default: Value = value; break;
                }
            }
        }
    }
}
