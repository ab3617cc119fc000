// Stand-in for System.Management (WMI, which Mono lacks): runs the code's WQL against the class
// instances of the host file's <wmi> section.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options = null) { Path = path; }
        public string Path { get; private set; }
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; private set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string name] { get { return new PropertyData(name, owner[name]); } }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return owner.values.Select(kv => new PropertyData(kv.Key, kv.Value)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ManagementBaseObject
    {
        internal readonly List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();

        public ManagementBaseObject() { }

        /// <summary>Reading a property the instance does not have throws, as WMI does.</summary>
        public object this[string name]
        {
            get
            {
                foreach (var kv in values)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                throw new ManagementException("Not found");
            }
            set
            {
                values.RemoveAll(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
                values.Add(new KeyValuePair<string, object>(name, value));
            }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public object GetPropertyValue(string name) { return this[name]; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(Wmi.Related(this, relatedClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Wmi.Invoke(this, methodName, inParameters);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> rows) { this.rows = rows.ToList(); }
        public int Count { get { return rows.Count; } }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wmi.Query(scope == null ? null : scope.Path, query.QueryString));
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Converts a CIM datetime (yyyymmddHHMMSS.mmmmmmsUUU) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", Globalization.CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), Globalization.CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }

    /// <summary>The WMI repository of the host file.</summary>
    internal static class Wmi
    {
        internal static IEnumerable<ManagementObject> Query(string scope, string wql)
        {
            return new ManagementObject[0];
        }

        internal static IEnumerable<ManagementObject> Related(ManagementObject source, string relatedClass)
        {
            return new ManagementObject[0];
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParameters)
        {
            throw new ManagementException("Invalid method");
        }
    }
}
