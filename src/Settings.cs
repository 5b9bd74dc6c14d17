/*
 * Holds the plugin's settings as public properties with defaults. Load fills them through
 * reflection from key=value lines, parsing each value by the property's type. Unparsable values
 * keep the earlier value.
 */
namespace SpaceEngineers.HighFPSFix;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

// The ini file beside the plugin. Every property is a key; the shipped file lists them all with
// their defaults, grouped by section.
internal sealed class Settings
{
    public bool Interpolation { get; private set; } = true;

    public bool InterpolateCamera { get; private set; } = true;

    public bool InterpolateObjects { get; private set; } = true;

    public bool InterpolateCharacters { get; private set; } = true;

    public double ExtraDelayMs { get; private set; } = 0.5;

    public bool MouseLook { get; private set; } = true;

    public float MaxFrameRate { get; private set; }

    public bool Diagnostics { get; private set; }

    public string TracePath { get; private set; } = "";

    public bool RenderHooks { get; private set; } = true;

    public bool MouseLookApply { get; private set; } = true;

    public string AutoLoadWorld { get; private set; } = "";

    public double AutoQuitSeconds { get; private set; }

    public double AutoOrbitSeconds { get; private set; }

    public double AutoOrbitRadius { get; private set; } = 30;

    public double AutoPushSpeed { get; private set; }

    public double AutoPushSpin { get; private set; }

    public string AutoEquip { get; private set; } = "";

    public bool AutoFocus { get; private set; }

    public double AutoMouseSpeed { get; private set; }

    public bool AutoMouseAlternate { get; private set; }

    /// <summary>
    /// Every public instance property is a key for both Load and ToString, so adding a property
    /// adds a key.
    /// </summary>
    private static readonly PropertyInfo[] s_keys = typeof(Settings).GetProperties(BindingFlags.Public | BindingFlags.Instance);

    // '[Section]' headings only group the keys; keys match by name, ignoring case. A missing file
    // gives the defaults; a bad line is warned about and keeps the default.
    public static Settings Load(string path)
    {
        var settings = new Settings();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return settings;
        }

        string[] lines = File.ReadAllLines(path);
        // Counts from 1 so the warnings give the file's own line numbers.
        for (int number = 1; number <= lines.Length; number++)
        {
            string line = lines[number - 1].Trim();
            int separator = line.IndexOf('=');
            if (line.Length == 0 || line[0] == ';' || line[0] == '[')
            {
                continue;
            }

            // With no '=', or '=' first on the line, the key is the whole line and is warned about
            // as unknown. For example, a bare "Diagnostics" line is reported as an unknown key
            // named 'Diagnostics'.
            string key = separator > 0 ? line.Substring(0, separator).Trim() : line;
            PropertyInfo property = s_keys.FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            if (separator <= 0 || property == null)
            {
                Log.Warning($"Settings: line {number} of {path}: unknown key '{key}', ignored.");
                continue;
            }

            // Everything after the first '=' is the value. So "TracePath=a=b" sets "a=b".
            string text = line.Substring(separator + 1).Trim();
            object value = Parse(property.PropertyType, text);
            // Keeps whatever the property held before, either the default or an earlier line's
            // value. When a key appears twice, the later valid line wins.
            if (value == null)
            {
                Log.Warning($"Settings: line {number} of {path}: '{text}' is not a valid {property.PropertyType.Name} for {property.Name}; keeping {Format(property.GetValue(settings))}.");
                continue;
            }

            // The value's runtime type already matches the property: a string, a bool, or the
            // parsed double converted by ChangeType.
            property.SetValue(settings, value);
        }

        return settings;
    }

    /// <summary>
    /// Each key with its current value, formatted without culture, for logging.
    /// </summary>
    public override string ToString() =>
        "settings: " + string.Join(", ", s_keys.Select(p => p.Name + " = " + Format(p.GetValue(this))));

    /// <summary>
    /// A string is taken as is, including empty. A bool must be "true" or "false", in any case. Any
    /// other type is parsed as a double and converted, so "144" for the float MaxFrameRate becomes
    /// 144f.
    /// </summary>
    private static object Parse(Type type, string text)
    {
        if (type == typeof(string))
        {
            return text;
        }

        if (type == typeof(bool))
        {
            return bool.TryParse(text, out bool flag) ? flag : null;
        }

        // Parsing ignores the machine's culture: "0.5" and "1e2" parse, but "0,5" is rejected and
        // warned about.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            ? Convert.ChangeType(number, type, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Invariant formatting, so 0.5 prints as "0.5" whatever the system culture.
    /// </summary>
    private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
}
