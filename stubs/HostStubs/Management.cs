// Stand-in for System.Management (WMI, which Mono lacks): runs the code's WQL against the class
// instances of the host file's <wmi> section.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HostStubs;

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
        /// <summary>
        /// Does nothing here, so no connection error ever comes from this call; System.Management
        /// connects to the namespace and throws when that fails.
        /// </summary>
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
        public object Value { get; private set; }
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

    public class ManagementBaseObject : IDisposable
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
            // Accepts any name; on a WMI object, setting a property the class does not define
            // throws.
            set
            {
                values.RemoveAll(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
                values.Add(new KeyValuePair<string, object>(name, value));
            }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public object GetPropertyValue(string name) { return this[name]; }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>The host file's instance this row comes from, for its related instances and methods.</summary>
        internal XElement source;

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(Wmi.Related(this, relatedClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Always returns an empty object whatever the method; System.Management gives the
            // method's declared input parameters and throws for an unknown method.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // The parameters and options are ignored; the result is only the host file's fixed
            // output for the method.
            return Wmi.Invoke(this, methodName, inParameters);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> rows) { this.rows = rows.ToList(); }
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

    /// <summary>
    /// The WMI repository of the host file: its &lt;wmi&gt; section holds namespaces, and these hold
    /// class instances with typed properties, related instances and method results.
    /// </summary>
    internal static class Wmi
    {
        private const string Cimv2 = @"root\cimv2";
        private static readonly Regex Select = new Regex(@"^\s*select\s+(?<props>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\G\s*(?<name>\w+)\s*=\s*(?:(?<num>[-+]?\d+)|(?<q>['""])(?<str>(?:\\.|(?!\k<q>).)*)\k<q>)\s*(?:and\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal static IEnumerable<ManagementObject> Query(string scope, string wql)
        {
            Match q = Select.Match(wql);
            if (!q.Success) throw new ManagementException("Invalid query");
            string ns = Namespace(scope);
            List<XElement> spaces = Spaces();
            List<string> known = spaces.Select(s => Namespace((string)s.Attribute("path"))).ToList();
            known.Add(Cimv2);
            if (!known.Any(k => Same(k, ns) || k.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new ManagementException("Invalid namespace");

            string cls = q.Groups["class"].Value;
            IEnumerable<ManagementObject> rows;
            if (Same(cls, "__namespace"))
            {
                rows = known.Where(k => k.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                    .Select(k => k.Substring(ns.Length + 1).Split('\\')[0])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(name =>
                    {
                        var row = new ManagementObject();
                        row["__RELPATH"] = "__NAMESPACE.Name=\"" + name + "\"";
                        row["Name"] = name;
                        return row;
                    });
            }
            else
            {
                rows = spaces.Where(s => Same(Namespace((string)s.Attribute("path")), ns))
                    .SelectMany(s => s.Elements("instance"))
                    .Where(i => Same((string)i.Attribute("class"), cls))
                    .Select(Row);
            }

            // WHERE: name = number or quoted string, joined by AND.
            var conditions = new List<Match>();
            string where = q.Groups["where"].Value;
            for (int at = 0; at < where.Length; )
            {
                Match c = Condition.Match(where, at);
                if (!c.Success) throw new ManagementException("Invalid query");
                conditions.Add(c);
                at = c.Index + c.Length;
            }
            rows = rows.Where(r => conditions.All(c => Matches(r, c))).ToList();

            string props = q.Groups["props"].Value.Trim();
            if (props == "*") return rows;
            string[] names = props.Split(',').Select(p => p.Trim()).ToArray();
            return rows.Select(r =>
            {
                var row = new ManagementObject { source = r.source };
                foreach (string name in names)
                {
                    var found = r.values.Where(kv => Same(kv.Key, name)).ToList();
                    // A named property that the instance does not carry reads as null.
                    row.values.Add(found.Count > 0 ? found[0] : new KeyValuePair<string, object>(name, null));
                }
                return row;
            }).ToList();
        }

        internal static IEnumerable<ManagementObject> Related(ManagementObject source, string relatedClass)
        {
            if (source.source == null) return new ManagementObject[0];
            var refs = source.source.Elements("related").Select(r => (string)r.Attribute("ref")).ToList();
            return Spaces().SelectMany(s => s.Elements("instance"))
                .Where(i => refs.Contains((string)i.Attribute("id")) && Same((string)i.Attribute("class"), relatedClass))
                .Select(Row).ToList();
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParameters)
        {
            XElement m = target.source == null ? null : target.source.Elements("method").FirstOrDefault(e => Same((string)e.Attribute("name"), method));
            if (m == null) throw new ManagementException("Invalid method");
            return Fill(new ManagementBaseObject(), m);
        }

        /// <summary>root\cimv2 for no scope; leading backslashes and a \\host part dropped.</summary>
        private static string Namespace(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return Cimv2;
            var parts = scope.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (scope.StartsWith(@"\\") && parts.Count > 1 && !Same(parts[0], "root")) parts.RemoveAt(0);
            return string.Join("\\", parts);
        }

        private static List<XElement> Spaces()
        {
            XElement wmi = HostFile.Section("wmi");
            return wmi == null ? new List<XElement>() : wmi.Elements("namespace").ToList();
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static ManagementObject Row(XElement instance)
        {
            return Fill(new ManagementObject { source = instance }, instance);
        }

        private static T Fill<T>(T target, XElement owner) where T : ManagementBaseObject
        {
            foreach (XElement p in owner.Elements("property"))
                target.values.Add(new KeyValuePair<string, object>((string)p.Attribute("name"), Value(p)));
            return target;
        }

        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "bool", typeof(bool) },
            { "uint8", typeof(byte) }, { "uint16", typeof(ushort) }, { "uint32", typeof(uint) }, { "uint64", typeof(ulong) },
            { "sint32", typeof(int) }, { "sint64", typeof(long) }
        };

        /// <summary>The property's value in its CIM type; an element without content is null.</summary>
        private static object Value(XElement p)
        {
            string type = ((string)p.Attribute("type") ?? "string").Trim().ToLowerInvariant();
            if (p.IsEmpty) return null;
            if (type == "object") return Fill(new ManagementBaseObject(), p.Element("instance"));
            if (type == "object[]") return p.Elements("instance").Select(i => Fill(new ManagementBaseObject(), i)).ToArray();
            if (!type.EndsWith("[]")) return Scalar(type, p.Value);
            var items = p.Elements("value").ToList();
            type = type.Substring(0, type.Length - 2);
            Array array = Array.CreateInstance(Clr(type), items.Count);
            for (int i = 0; i < items.Count; i++) array.SetValue(Scalar(type, items[i].Value), i);
            return array;
        }

        private static Type Clr(string type)
        {
            Type t;
            if (!Types.TryGetValue(type, out t)) throw new ManagementException("Type mismatch: " + type);
            return t;
        }

        private static object Scalar(string type, string text)
        {
            Type t = Clr(type);
            return t == typeof(string) ? text : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        private static bool Matches(ManagementObject row, Match literal)
        {
            var found = row.values.Where(kv => Same(kv.Key, literal.Groups["name"].Value)).ToList();
            if (found.Count == 0 || found[0].Value == null) return false;
            object value = found[0].Value;
            if (literal.Groups["num"].Success)
            {
                decimal number;
                return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
                    && number == decimal.Parse(literal.Groups["num"].Value, CultureInfo.InvariantCulture);
            }
            string text = Regex.Replace(literal.Groups["str"].Value, @"\\(.)", "$1");
            return Same(Convert.ToString(value, CultureInfo.InvariantCulture), text);
        }
    }
}
