// This stands in for Windows' WMI (System.Management) where Windows is not; it is not WMI. A query
// "SELECT a, b FROM Class [WHERE Property LIKE 'pattern' [OR ...]]" is answered from Class.txt in
// the current folder: its first line holds the property names, tab-separated, and each further
// line one instance; an empty field is null, and no file means no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string where = match.Groups[3].Value;
            string term = @"(\w+)\s+LIKE\s+'([^']*)'";
            // Anything other than SELECT with LIKE terms joined by OR throws NotSupportedException
            // here, whereas WMI accepts full WQL.
            if (!match.Success || !Regex.IsMatch(where, @"^(?:" + term + @"(?:\s+OR\s+" + term + ")*)?$", RegexOptions.IgnoreCase))
                throw new NotSupportedException("Query not supported: " + query);
            var conditions = new List<KeyValuePair<string, Regex>>();
            foreach (Match condition in Regex.Matches(where, term, RegexOptions.IgnoreCase))
            {
                // WQL's LIKE: % is any run of characters, _ any one character, without regard to case.
                string pattern = "^" + Regex.Escape(condition.Groups[2].Value).Replace("%", ".*").Replace("_", ".") + "$";
                conditions.Add(new KeyValuePair<string, Regex>(condition.Groups[1].Value,
                    new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)));
            }
            var instances = new List<ManagementObject>();
            string path = Path.Combine(Environment.CurrentDirectory, match.Groups[2].Value + ".txt");
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            string[] names = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            string[] selected = Array.ConvertAll(match.Groups[1].Value.Split(','), name => name.Trim());
            for (int line = 1; line < lines.Length; line++)
            {
                if (lines[line].Length == 0)
                    continue;
                string[] fields = lines[line].Split('\t');
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < names.Length; index++)
                    values[names[index]] = index < fields.Length && fields[index].Length > 0 ? fields[index] : null;
                if (conditions.Count > 0 && !conditions.Exists(c =>
                        values.ContainsKey(c.Key) && values[c.Key] != null && c.Value.IsMatch((string)values[c.Key])))
                    continue;
                var answer = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in selected)
                    answer[name] = values.ContainsKey(name) ? values[name] : null;
                instances.Add(new ManagementObject(answer));
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // A property that was not selected throws KeyNotFoundException here, unlike WMI, which
            // throws ManagementException.
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
