// Stand-in for Windows Management Instrumentation (WMI), which Mono does not implement.
// A query is answered from the text file named by the environment variable WMI_INSTANCES:
// one instance a line, its class name, then tab-separated Property=Value fields.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        /// <summary>
        /// The scope argument is ignored here, while System.Management connects to that WMI
        /// namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            Match query = Regex.Match(queryString, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_INSTANCES")))
            {
                string[] fields = line.Split('\t');
                ManagementObject entity = new ManagementObject();
                for (int i = 1; i < fields.Length; i++)
                {
                    int equals = fields[i].IndexOf('=');
                    entity.Properties[fields[i].Substring(0, equals)] = fields[i].Substring(equals + 1);
                }
                if (string.Equals(fields[0], query.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && (!query.Groups[2].Success || string.Equals((string)entity.GetPropertyValue(query.Groups[2].Value), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(entity);
                }
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object GetPropertyValue(string propertyName)
        {
            string value;
            // A property the instance lacks gives null in this stub, whereas System.Management
            // throws a ManagementException.
            Properties.TryGetValue(propertyName, out value);
            return value;
        }
    }
}
