// Stand-in for WMI (System.Management), with only the members that ExecSccm uses. It answers
// "SELECT * FROM <Class>" with the instances stored in a repository folder named by the
// WMI_REPOSITORY environment variable: the namespace root\ccm\Policy\Machine is the folder
// root/ccm/Policy/Machine, and a class is the file <Class>.txt in it. In that file instances are
// separated by blank lines; each line is Name=Value, or Name[]=Value once for each entry of an
// array of strings. The first property of an instance names it in its path.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query)
            : base(query)
        {
        }
    }

    public class ManagementObject
    {
        readonly string path;
        readonly Dictionary<string, object> properties;

        internal ManagementObject(string path, Dictionary<string, object> properties)
        {
            this.path = path;
            this.properties = properties;
        }

        /// <summary>
        /// A property that is not defined gives null in this stub, unlike System.Management, which
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public override string ToString()
        {
            return path;
        }
    }

    /// <summary>
    /// Unlike the library's collection, this one has no Count and is not disposable.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the exact form SELECT * FROM Class is accepted; a WHERE clause or a property
            // list throws Invalid query here, though WMI accepts them.
            Match select = Regex.Match(query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = select.Groups[1].Value;
            string namespaceDir = Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? "",
                scope.Path.Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(namespaceDir))
            {
                throw new ManagementException("Invalid namespace");
            }
            string classFile = Path.Combine(namespaceDir, className + ".txt");
            if (!File.Exists(classFile))
            {
                throw new ManagementException("Invalid class");
            }

            List<ManagementObject> objects = new List<ManagementObject>();
            Dictionary<string, object> properties = null;
            string key = null;
            foreach (string line in File.ReadAllLines(classFile).Concat(new[] { "" }))
            {
                if (line.Trim().Length == 0)
                {
                    if (properties != null)
                    {
                        objects.Add(new ManagementObject("\\\\" + Environment.MachineName + "\\" + scope.Path + ":" + className + "." + key, properties));
                        properties = null;
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                string name = line.Substring(0, equals);
                string value = line.Substring(equals + 1);
                if (properties == null)
                {
                    properties = new Dictionary<string, object>();
                    key = name + "=\"" + value + "\"";
                }
                if (name.EndsWith("[]"))
                {
                    name = name.Substring(0, name.Length - 2);
                    object entries;
                    properties[name] = properties.TryGetValue(name, out entries) ? ((string[])entries).Concat(new[] { value }).ToArray() : new[] { value };
                }
                else
                {
                    properties[name] = value;
                }
            }
            return new ManagementObjectCollection(objects);
        }
    }
}
