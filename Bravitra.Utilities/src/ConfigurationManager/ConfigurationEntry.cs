/*
 * Defines a typed configuration value plus the descriptive metadata a settings UI or file needs.
 * IConfigurationEntry exposes it untyped, so entries of different T can share one collection. The
 * constructor maps T to a SupportedTypes tag and cleans any option list. For string entries with
 * options, the value is kept inside that list by snapping to the first option. SetOptionsInternal
 * repeats the same cleaning and snapping when options are replaced later.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravitra.Utilities.ConfigurationManager
{
    public interface IConfigurationEntry
    {
        string Key { get; }
        SupportedTypes Type { get; }
        string DisplayName { get; }
        string Description { get; }
        string Category { get; }
        float? MinValue { get; }
        float? MaxValue { get; }
        string Tag { get; set; }
        bool UpdateViaUI { get; set; }
        IReadOnlyList<string> Options { get; }
        object GetValue();
    }

    public class ConfigurationEntry<T> : IConfigurationEntry
    {
        public string Key { get; }
        public T Value { get; set; }
        public SupportedTypes Type { get; }

        public string DisplayName { get; }
        public string Description { get; }
        public string Category { get; }
        public float? MinValue { get; }
        public float? MaxValue { get; }

        public string Tag { get; set; } = "Common";
        public bool UpdateViaUI { get; set; } = false;

        // Backing options for string selections
        public IReadOnlyList<string> Options { get; private set; }

        public ConfigurationEntry(
            string key,
            T value,
            string displayName = "",
            string description = "",
            string category = "",
            float? min = null,
            float? max = null,
            IEnumerable<string> options = null,
            bool updateViaUI = false,
            string tag = "Common"
        )
        {
            Key = key; Value = value;
            // Any T other than bool, string, int, float or double maps to NA, and the manager's
            // loaders then restore no value for that key.
            Type = GetSupportedType(typeof(T));
            DisplayName = displayName;
            Description = description;
            Category = category;
            MinValue = min; MaxValue = max;
            Tag = tag; UpdateViaUI = updateViaUI;

            if (options != null)
            {
                // Blank strings are dropped, the rest are trimmed, and ordinal duplicates are
                // removed in first-seen order; for example [" a", "a", "", "B"] becomes ["a",
                // "B"].
                var clean = options.Where(s => !string.IsNullOrWhiteSpace(s))
                                   .Select(s => s.Trim())
                                   .Distinct(StringComparer.Ordinal)
                                   .ToList();
                // An all-blank list leaves Options null rather than empty, so the entry stays
                // free-form.
                if (clean.Count > 0) Options = clean;
            }

            // If T is string and options exist, coerce initial Value to be valid
            if (Type == SupportedTypes.String && Options != null && Options.Count > 0)
            {
                var current = Value?.ToString() ?? "";
                // Example: with options ["Low", "High"], an initial value of "Medium", or null
                // (read as ""), is replaced by "Low".
                if (!Options.Contains(current))
                    Value = (T)(object)Options[0];
            }
        }

        public object GetValue() => Value;

        internal void SetOptionsInternal(IEnumerable<string> options)
        {
            var clean = options
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // An empty cleaned list resets Options to null, turning the entry back into free-form
            // text, and the current value is kept unchanged.
            Options = clean.Count > 0 ? clean : null;

            // keep value valid for string entries
            if (Type == SupportedTypes.String && Options != null && Options.Count > 0)
            {
                var current = Value?.ToString() ?? "";
                if (!Options.Contains(current))
                    Value = (T)(object)Options[0];
            }
        }

        private SupportedTypes GetSupportedType(System.Type type)
        {
            if (type == typeof(bool)) return SupportedTypes.Bool;
            if (type == typeof(string)) return SupportedTypes.String;
            if (type == typeof(int)) return SupportedTypes.Int;
            if (type == typeof(float)) return SupportedTypes.Float;
            if (type == typeof(double)) return SupportedTypes.Double;
            return SupportedTypes.NA;
        }
    }
}
