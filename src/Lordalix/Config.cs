/*
 * Holds the sensor's command-line parameters. Each ConfigItem sits in the Items list of the shared
 * Config.Instance, parseArguments fills the items from -key=value arguments, and the indexer reads
 * a value back by name or key. A plain ConfigItem stores any text as it is, while
 * ConfigItemInteger parses the text and checks it against a range. Parsing stops at the first bad
 * argument and returns its message. Only after every argument passes does it look for required
 * items that still have no value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.Config
{
    public class ConfigItem(string name, string key, string description, bool required, bool hasValue)
    {
        public string Name { get; } = name;
        public string Key { get; } = key;
        public string Description { get; } = description;
        public bool Required { get; } = required;
        public bool HasValue { get; } = hasValue;
        /// <summary>
        /// Stays null until Set runs, and parseArguments reads a null Value as a missing required
        /// item.
        /// </summary>
        public object Value { get; protected set; }

        /// <summary>
        /// Returns null on success and an error message otherwise; parseArguments stops at the
        /// first message that is not null.
        /// </summary>
        public virtual string Set(string value)
        {
            Value = value;
            return null;
        }
    }

    /// <summary>
    /// Integer items are never required and start with their default value, so the required-item
    /// check at the end of parseArguments never reports them.
    /// </summary>
    public class ConfigItemInteger : ConfigItem
    {
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;

        public ConfigItemInteger(string name, string key, string description, int defaultValue)
            : base(name, key, description, false, true)
        {
            Value = defaultValue;
        }

        public override string Set(string value)
        {
            // A number beyond the int range, such as 99999999999, fails TryParse and gets the
            // not-a-number message, not the range message; with Minimum 1 and Maximum 65535,
            // "70000" parses and then fails the range check.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                return $"-{Key} is not a number: {value}";
            if (number < Minimum || number > Maximum)
                return $"-{Key} must be from {Minimum} to {Maximum}: {value}";
            Value = number;
            return null;
        }
    }

    public class Config
    {
        public static Config Instance { get; } = new Config();
        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        /// <summary>
        /// Matches either Name or Key, ignoring case, and gives the value of the first match; an
        /// unknown name gives null, so a value-type cast such as (int) on the result throws.
        /// </summary>
        public object this[string name] => Items.Find(i =>
            string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase))?.Value;

        public bool parseArguments(string[] args, out string returnMessage)
        {
            foreach (string arg in args)
            {
                // "--port=80" and "port=80" both give key "port" and value "80"; only the first
                // '=' splits, so "-password=a=b" keeps "a=b", and a bare "-flag" gives an empty
                // value.
                string[] pair = arg.TrimStart('-').Split('=', 2);
                string value = pair.Length > 1 ? pair[1] : "";
                ConfigItem item = Items.Find(i => string.Equals(i.Key, pair[0], StringComparison.OrdinalIgnoreCase));
                // An item with HasValue refuses an empty value, while one without it is Set with
                // the empty string, which is not null and so counts as given.
                if (item == null)
                    returnMessage = $"Unknown parameter {arg}";
                else if (item.HasValue && value.Length == 0)
                    returnMessage = $"Missing value for -{item.Key}";
                else
                    returnMessage = item.Set(value);
                if (returnMessage != null)
                    return false;
            }
            // Reports only the first required item that is still missing.
            ConfigItem missing = Items.Find(i => i.Required && i.Value == null);
            returnMessage = missing == null ? null : $"Missing parameter -{missing.Key}: {missing.Description}";
            return missing == null;
        }
    }
}
