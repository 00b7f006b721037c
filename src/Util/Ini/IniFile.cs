using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EldeTra.Util.Ini
{
    /// <summary>
    /// One value of the ini file, kept as its text. A missing key gives an empty value.
    /// </summary>
    public struct IniValue
    {
        private readonly string value;

        public IniValue(string value)
        {
            // null is stored as "", so parsing never sees null.
            this.value = value ?? "";
        }

        public static implicit operator IniValue(string value) => new IniValue(value);

        public static implicit operator IniValue(bool value) => new IniValue(value ? "true" : "false");

        public static implicit operator IniValue(int value) => new IniValue(value.ToString());

        /// <summary>
        /// The ?? is still needed: default(IniValue) skips the constructor and leaves value null.
        /// </summary>
        public override string ToString() => value ?? "";

        public bool ToBool(bool valueIfInvalid)
        {
            // Accepts "true" or "false" in any case; "1" or "yes" give valueIfInvalid.
            return bool.TryParse(ToString().Trim(), out bool result) ? result : valueIfInvalid;
        }

        public int ToInt(int valueIfInvalid)
        {
            return int.TryParse(ToString().Trim(), out int result) ? result : valueIfInvalid;
        }
    }

    /// <summary>
    /// The keys of one [section], in the order they were added.
    /// </summary>
    public class IniSection
    {
        private readonly Dictionary<string, IniValue> values = new Dictionary<string, IniValue>();
        internal readonly List<string> keys = new List<string>();

        public IniValue this[string key]
        {
            // Reading a missing key does not add it, so it is not saved.
            get { return values.TryGetValue(key, out IniValue value) ? value : new IniValue(""); }
            set
            {
                // keys keeps first-insertion order; overwriting a key keeps its place. Keys are
                // case-sensitive.
                if (!values.ContainsKey(key))
                {
                    keys.Add(key);
                }
                values[key] = value;
            }
        }
    }

    /// <summary>
    /// [section] and key=value lines in UTF-8; blank lines and ';' comments are skipped.
    /// </summary>
    public class IniFile
    {
        private readonly Dictionary<string, IniSection> sections = new Dictionary<string, IniSection>();
        private readonly List<string> order = new List<string>();

        /// <summary>
        /// Reading a section creates it and puts it in order; Save skips the ones left without
        /// keys.
        /// </summary>
        public IniSection this[string section]
        {
            get
            {
                if (!sections.TryGetValue(section, out IniSection found))
                {
                    found = new IniSection();
                    sections[section] = found;
                    order.Add(section);
                }
                return found;
            }
        }

        public void Load(string path, bool append)
        {
            // With append, loaded keys overwrite equal keys and new sections and keys go after the
            // existing ones.
            if (!append)
            {
                sections.Clear();
                order.Clear();
            }

            // Lines before the first [section] go into the unnamed "" section, which Save writes
            // without a header.
            IniSection current = this[""];
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[]" selects the unnamed "" section.
                    current = this[line.Substring(1, line.Length - 2).Trim()];
                    continue;
                }
                int eq = line.IndexOf('=');
                // A line with no '=' or starting with '=' is dropped; the split is at the first
                // '=', so "a=b=c" gives key "a" and value "b=c".
                if (eq > 0)
                {
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save(string path, FileMode mode)
        {
            // mode is passed through: Create replaces the file, while OpenOrCreate overwrites from
            // the start and leaves any longer old tail.
            using (var stream = new FileStream(path, mode, FileAccess.Write))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                foreach (var name in order)
                {
                    var section = sections[name];
                    if (section.keys.Count == 0)
                    {
                        continue;
                    }
                    if (name.Length > 0)
                    {
                        writer.WriteLine("[" + name + "]");
                    }
                    foreach (var key in section.keys)
                    {
                        writer.WriteLine(key + "=" + section[key].ToString());
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
