/*
 * Holds the program's settings in a list, fills them from command-line arguments of the form
 * -identifier=value, and reports the first problem as a message. parseArguments matches the text
 * between the dash and '=' against each item's name or identifier, ignoring case. The matching
 * item checks and stores the rest, and parsing stops at the first error. After all arguments are
 * read, it reports the first mandatory item still without a value. ConfigItemInteger starts from a
 * default and rejects out-of-range numbers, so the indexer gives an int for such items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalix.Config;

// The program's settings, given as arguments -identifier=value.
public class Config
{
    public static Config Instance { get; } = new Config();

    public List<ConfigItem> Items { get; } = new List<ConfigItem>();

    // an item's value by its name or identifier, case ignored
    public object this[string key]
    {
        // A key that matches no item makes find return null, so this throws
        // NullReferenceException.
        get { return find(key).Value; }
    }

    ConfigItem find(string key)
    {
        // The first match in list order wins, so an item whose name equals a later item's
        // identifier hides that later item.
        return Items.Find(item => new[] { item.Name, item.Identifier }.Contains(key, StringComparer.OrdinalIgnoreCase));
    }

    public bool parseArguments(string[] args, out string info)
    {
        foreach (string arg in args)
        {
            int equals = arg.IndexOf('=');
            // equals > 1 needs at least one character between the dash and '=', so "-port=80"
            // gives key "port" and value "80". Arguments like "-=x" or "verbose" have no key and
            // count as unknown.
            ConfigItem item = arg.StartsWith("-") && equals > 1 ? find(arg.Substring(1, equals - 1)) : null;
            // Each argument is parsed in turn, so a repeated argument leaves the last value in
            // place.
            info = item == null ? string.Format("Unknown argument {0}", arg) : item.parse(arg.Substring(equals + 1));
            if (info != null)
                return false;
        }
        // Only items marked Mandatory can be missing; a ConfigItemInteger is never mandatory and
        // always holds its default.
        ConfigItem missing = Items.Find(item => item.Mandatory && item.Value == null);
        info = missing == null ? null : string.Format("Missing argument -{0} ({1})", missing.Identifier, missing.Description);
        return missing == null;
    }
}

public class ConfigItem
{
    public readonly string Name, Identifier, Description;
    public readonly bool Mandatory;
    public object Value { get; protected set; }

    public ConfigItem(string name, string identifier, string description, bool mandatory)
    {
        Name = name;
        Identifier = identifier;
        Description = description;
        Mandatory = mandatory;
    }

    // takes the value; returns an error message, or null
    internal virtual string parse(string value)
    {
        Value = value;
        return null;
    }
}

public class ConfigItemInteger : ConfigItem
{
    public int Minimum = int.MinValue, Maximum = int.MaxValue;

    public ConfigItemInteger(string name, string identifier, string description, int defaultValue)
        : base(name, identifier, description, false)
    {
        Value = defaultValue;
    }

    internal override string parse(string value)
    {
        int number;
        // TryParse fails on text like "1x" and on overflow. With Minimum 1 and Maximum 65535,
        // "70000" parses but fails the range check.
        if (!int.TryParse(value, out number) || number < Minimum || number > Maximum)
            return string.Format("Argument -{0} must be a whole number from {1} to {2}", Identifier, Minimum, Maximum);
        Value = number;
        return null;
    }
}
