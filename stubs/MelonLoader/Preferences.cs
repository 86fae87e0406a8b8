// Stand-in for MelonLoader (the mod loader): preferences kept in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        static Dictionary<string, string> _saved;

        static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // The values read from the file at the first use, keyed "Category.Entry".
        internal static Dictionary<string, string> Saved
        {
            get
            {
                if (_saved != null) return _saved;
                _saved = new Dictionary<string, string>();
                if (!File.Exists(FilePath)) return _saved;
                string cat = "";
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) cat = line.Substring(1, line.Length - 2);
                    else if (line.Contains('=')) { int eq = line.IndexOf('='); _saved[cat + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
                }
                return _saved;
            }
        }

        /// <summary>
        /// display_name is ignored in this stub, while MelonLoader keeps it as the category's
        /// DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = Categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }

        internal static void Save()
        {
            foreach (var c in Categories) foreach (var e in c.Entries) Saved[c.Identifier + "." + e.Identifier] = e.Text;
            var sb = new StringBuilder();
            foreach (var g in Saved.GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('.'))))
            {
                sb.Append('[').Append(g.Key).Append("]\n");
                foreach (var kv in g) sb.Append(kv.Key.Substring(g.Key.Length + 1)).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        public string Identifier { get; }

        /// <summary>
        /// display_name and description are ignored in this stub, while MelonLoader keeps them on
        /// the entry as DisplayName and Description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(x => x.Identifier == identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.Saved.TryGetValue(Identifier + "." + identifier, out var text)) e.Text = text;
            Entries.Add(e);
            return e;
        }

        /// <summary>
        /// printmsg is ignored and nothing is logged here, unlike MelonLoader, which logs the save
        /// when printmsg is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Text { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) { Identifier = identifier; DefaultValue = Value = defaultValue; }
        /// <summary>
        /// Setting Value raises no change event in this stub, unlike MelonLoader, whose entries
        /// raise OnEntryValueChanged.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; }

        // TOML-like text: true/false, invariant numbers, quoted strings.
        internal override string Text
        {
            get => Value switch
            {
                bool b => b ? "true" : "false",
                string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => Value?.ToString() ?? "",
            };
            set
            {
                try
                {
                    object v = typeof(T) == typeof(string)
                        ? System.Text.RegularExpressions.Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1")
                        : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    Value = (T)v;
                }
                catch (FormatException) { }
            }
        }
    }
}
