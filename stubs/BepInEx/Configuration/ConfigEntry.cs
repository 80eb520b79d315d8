// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting of a ConfigFile. Setting
// Value clamps it to its acceptable values, raises SettingChanged when it changed and saves the file.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
                                 ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value, boxed; setting it behaves as setting Value.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the .cfg writes it.</summary>
        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its .cfg text; text that is not a value of the type is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (!TryRead(value, out parsed)) return;
            BoxedValue = parsed;
        }

        // Sets the value read from the file without raising SettingChanged or saving.
        internal void Load(string value)
        {
            object parsed;
            if (TryRead(value, out parsed)) SetQuietly(parsed);
        }

        internal abstract void SetQuietly(object value);

        bool TryRead(string text, out object value)
        {
            try
            {
                value = ValueText.Read(text, SettingType);
                return true;
            }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.Core.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                                                      e.Message + "; Value: " + text);
                value = null;
                return false;
            }
        }

        protected T ClampValue<T>(T value)
        {
            var range = Description.AcceptableValues;
            return range != null ? (T)range.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        // The entry's lines in the .cfg: the description as "## " lines, its type, default and range as "# " lines.
        internal void Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueText.Write(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append(ValueText.EnumValuesLine(SettingType)).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed (set by code, or read anew from the file by Reload).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetQuietly(object value)
        {
            _typedValue = ClampValue((T)value);
        }
    }
}
