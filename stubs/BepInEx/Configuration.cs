// Stand-in for BepInEx's configuration types (not the real BepInEx): an in-memory config file whose
// entries clamp through their acceptable values and raise SettingChanged when their value changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// Entries live only in this dictionary and are never read from or written to disk, unlike
        /// BepInEx's ConfigFile, which keeps them in its .cfg file.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Host side: an entry by section and key (null if not bound).
        public ConfigEntryBase this[string section, string key] =>
            entries.TryGetValue(new ConfigDefinition(section, key), out var entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            entries[definition] = entry;
            return entry;
        }
    }

    internal sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    // The description text is not kept: nothing here reads it.
    public class ConfigDescription
    {
        internal AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// A null description is accepted here, whereas BepInEx throws ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private T MinValue { get; }
        private T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, whereas BepInEx throws unless min is strictly below max.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("max is below min");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDescription Description { get; }
        internal Type SettingType { get; }

        protected ConfigEntryBase(Type settingType, ConfigDescription description)
        {
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(typeof(T), description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T v) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }
}
