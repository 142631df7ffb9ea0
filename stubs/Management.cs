// Stand-in for the Windows management service (namespace System.Management), whose NuGet package
// throws PlatformNotSupportedException off Windows. The machine's objects are kept in this process:
// Win32_Share's Create and Delete add and remove shares, and WQL queries select the kept objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Each object keeps its properties in a case-insensitive dictionary, and reading a name that
    /// was never set gives null here, whereas the System.Management indexer throws a
    /// ManagementException. Create copies the in-parameters into a new object in the static
    /// Instances list and returns 22 when an object of the same class and Name is already kept;
    /// Delete removes the object it is called on. The searcher reads only the FROM class and every
    /// Prop = 'value' equality, and requires all of them, whatever else the WHERE clause says.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out var value) ? value : null; }
            set { properties[propertyName] = value; }
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            this[propertyName] = propertyValue;
        }

        internal IEnumerable<KeyValuePair<string, object>> Properties => properties;

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// The objects the machine holds, such as its network shares.
        /// </summary>
        internal static readonly List<ManagementObject> Instances = new List<ManagementObject>();

        internal string ClassName { get; set; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var outParameters = new ManagementBaseObject();
            switch (methodName)
            {
                case "Create":
                    if (Instances.Any(x => x.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase) && string.Equals((string)x["Name"], (string)inParameters["Name"], StringComparison.OrdinalIgnoreCase)))
                    {
                        outParameters["ReturnValue"] = 22u;
                        break;
                    }

                    var instance = new ManagementObject { ClassName = ClassName };
                    foreach (var property in inParameters.Properties)
                    {
                        instance[property.Key] = property.Value;
                    }

                    Instances.Add(instance);
                    outParameters["ReturnValue"] = 0u;
                    break;
                case "Delete":
                    Instances.Remove(this);
                    outParameters["ReturnValue"] = 0u;
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }

            return outParameters;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
            ClassName = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject { ClassName = ClassName };
        }
    }

    public class WqlObjectQuery
    {
        public WqlObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly WqlObjectQuery query;

        public ManagementObjectSearcher(WqlObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Returns the kept objects of the queried class whose properties equal every
        /// "Prop = 'value'" condition of the query.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            var className = Regex.Match(query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var conditions = Regex.Matches(query.QueryString, @"(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'")
                .Select(m => new { Name = m.Groups[1].Value, Value = Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1") })
                .ToList();

            return ManagementObject.Instances
                .Where(x => x.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase))
                .Where(x => conditions.All(c => string.Equals(x[c.Name] as string, c.Value, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}
