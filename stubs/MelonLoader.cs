// Stand-in for MelonLoader, the mod loader: the mod base class, the attributes it finds a mod by,
// a console logger, and preferences kept in UserData/MelonPreferences.cfg as one "[Category]"
// heading a category and one "Name = value" line a setting.
using System.Globalization;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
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

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance? _logger;

        /// <summary>A logger marked with the name the mod's MelonInfo gives.</summary>
        public MelonLogger.Instance LoggerInstance
            => _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnLateInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            /// <summary>
            /// Messages go straight to the console with only the bracketed name, without the
            /// timestamp the real MelonLoader logger puts before each line.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");

            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");

            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        /// <summary>The preferences file, under the game's folder (the working directory).</summary>
        public static string FilePath { get; set; } = Path.Combine("UserData", "MelonPreferences.cfg");

        /// <summary>A category holds the values the file already has for it.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string? display_name = null)
            => new(identifier, ReadSection(identifier));

        /// <summary>
        /// This stub reads each "Name = value" line as plain text and keeps whatever follows the
        /// '=' as it is, whereas the real MelonLoader parses the file as TOML, where string values
        /// are quoted and the quotes are not part of the value.
        /// </summary>
        private static Dictionary<string, string> ReadSection(string identifier)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(FilePath))
            {
                return values;
            }
            string? section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (Heading(line) is string heading)
                {
                    section = heading;
                }
                else if (section == identifier && eq > 0)
                {
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>The category a "[Category]" line opens, or null for any other line.</summary>
        private static string? Heading(string line)
            => line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2).Trim() : null;

        /// <summary>Rewrites one category's section and keeps every other section of the file.</summary>
        internal static void WriteSection(string identifier, IEnumerable<string> lines)
        {
            var kept = new List<string>();
            if (File.Exists(FilePath))
            {
                bool inSection = false;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    if (Heading(raw.Trim()) is string heading)
                    {
                        inSection = heading == identifier;
                    }
                    if (!inSection)
                    {
                        kept.Add(raw);
                    }
                }
            }
            // The category's section always goes to the end of the file, after every kept section.
            kept.Add("[" + identifier + "]");
            kept.AddRange(lines);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllLines(FilePath, kept);
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _fromFile;
        /// <summary>One line of the file for each entry, written from the entry's current value.</summary>
        private readonly List<Func<string>> _lines = new();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> fromFile)
        {
            Identifier = identifier;
            _fromFile = fromFile;
        }

        public string Identifier { get; }

        /// <summary>Takes the value the file holds for the entry where it holds one that reads as T.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null,
            string? description = null)
        {
            var entry = new MelonPreferences_Entry<T>(default_value);
            if (_fromFile.TryGetValue(identifier, out var text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or OverflowException)
                {
                    Console.WriteLine($"[MelonLoader] [Warning] {Identifier}.{identifier}: '{text}' is not a {typeof(T).Name}, using the default.");
                }
            }
            _lines.Add(() => identifier + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.WriteSection(Identifier, _lines.Select(line => line()));
            if (printmsg)
            {
                Console.WriteLine("[MelonLoader] Saved " + Identifier + " to " + MelonPreferences.FilePath);
            }
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        internal MelonPreferences_Entry(T value) => Value = value;

        public T Value { get; set; }
    }
}
