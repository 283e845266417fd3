// A plain stand-in for MelonLoader, part of the game's host: the mod base class with its logger,
// the MelonInfo attribute that names a mod, and MelonPreferences kept in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            MelonInfoAttribute info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger(info != null ? info.Name : GetType().Name);
        }

        public MelonLogger LoggerInstance { get; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    public class MelonLogger
    {
        private readonly string source;

        public MelonLogger(string source)
        {
            this.source = source;
        }

        /// <summary>
        /// Writes only to the console, prefixed with the mod's name; MelonLoader's own logger also
        /// stamps the time and writes its log file.
        /// </summary>
        public void Msg(string message)
        {
            Console.WriteLine("[" + source + "] " + message);
        }

        public void Warning(string message)
        {
            Console.WriteLine("[" + source + "] [Warning] " + message);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        private static readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private static string filePath = Path.Combine("UserData", "MelonPreferences.cfg");

        // The host's start: forgets every category and reads the settings file at path.
        public static void Load(string path)
        {
            filePath = path;
            categories.Clear();
            saved.Clear();

            if (!File.Exists(path))
                return;

            string category = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int split = text.IndexOf('=');

                if (text.StartsWith("[") && text.EndsWith("]"))
                    category = text.Substring(1, text.Length - 2);
                else if (split > 0)
                    saved[category + "." + text.Substring(0, split).Trim()] = text.Substring(split + 1).Trim();
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = categories.Find(existing => existing.Identifier == identifier);
            if (category != null)
                return category;

            category = new MelonPreferences_Category(identifier, displayName);
            categories.Add(category);
            return category;
        }

        /// <summary>
        /// Writes plain unquoted key = value lines; MelonLoader writes this file as TOML, with
        /// strings in quotes.
        /// </summary>
        public static void Save()
        {
            var lines = new List<string>();
            foreach (MelonPreferences_Category category in categories)
            {
                lines.Add("[" + category.Identifier + "]");
                foreach (MelonPreferences_Entry entry in category.Entries)
                    lines.Add(entry.Identifier + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            File.WriteAllLines(filePath, lines);
        }

        internal static bool TryGetSaved(string category, string identifier, out string value)
        {
            return saved.TryGetValue(category + "." + identifier, out value);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }

        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            MelonPreferences_Entry existing = Entries.Find(entry => entry.Identifier == identifier);
            if (existing != null)
                return (MelonPreferences_Entry<T>)existing;

            T value = defaultValue;
            if (MelonPreferences.TryGetSaved(Identifier, identifier, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // A saved value that does not read as T leaves the default.
                }
            }

            var created = new MelonPreferences_Entry<T>(identifier, value);
            Entries.Add(created);
            return created;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        internal abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier)
        {
            Value = value;
        }

        public T Value { get; set; }

        internal override object BoxedValue => Value;
    }
}
