// Stand-in for System.DirectoryServices, .ActiveDirectory and .AccountManagement (Active Directory
// and the local account database, which Mono lacks): answers from the host file's <domain> and
// <localAccounts> sections.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HostStubs;

namespace System.DirectoryServices
{
    public enum SearchScope { Subtree }

    public class PropertyValueCollection
    {
        internal PropertyValueCollection(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, object> values;
        internal PropertyCollection(Dictionary<string, object> values) { this.values = values; }

        public PropertyValueCollection this[string name]
        {
            get
            {
                object v;
                return new PropertyValueCollection(values.TryGetValue(name, out v) ? v : null);
            }
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;
        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        public DirectoryEntry Find(string name)
        {
            return Directory.FindEntry(parent, name);
        }
    }

    public class DirectoryEntry : IDisposable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntry(string path) { Path = path; }
        public string Path { get; private set; }
        public Guid Guid { get; internal set; }
        public DirectoryEntries Children { get { return new DirectoryEntries(this); } }
        public PropertyCollection Properties { get { return new PropertyCollection(values); } }
        public void Dispose() { }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(IEnumerable<object> values) { InnerList.AddRange(values.ToArray()); }
    }

    /// <summary>Keyed by lower-case attribute names; an absent attribute gives an empty collection.</summary>
    public class ResultPropertyCollection : DictionaryBase
    {
        internal void Add(string name, IEnumerable<object> values)
        {
            Dictionary.Add(name.ToLowerInvariant(), new ResultPropertyValueCollection(values));
        }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                return (ResultPropertyValueCollection)Dictionary[name.ToLowerInvariant()] ?? new ResultPropertyValueCollection(new object[0]);
            }
        }
    }

    public class SearchResult
    {
        internal SearchResult() { Properties = new ResultPropertyCollection(); }
        public ResultPropertyCollection Properties { get; private set; }
    }

    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(IEnumerable<SearchResult> results) { InnerList.AddRange(results.ToArray()); }
        public void Dispose() { }
    }

    public class DirectorySearcher : IDisposable
    {
        internal DirectorySearcher() { }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public bool Tombstone { get; set; }
        public bool Asynchronous { get; set; }
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }

        /// <summary>
        /// Scope, PageSize, SizeLimit and Asynchronous are ignored, and every search covers the
        /// whole domain section whichever controller made the searcher. The real searcher honours
        /// them.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Directory.Search(Filter, Tombstone));
        }

        public void Dispose() { }
    }

    /// <summary>One value of a directory object: typed as AD returns it, and its text in the host file.</summary>
    internal class DirValue
    {
        internal object Value;
        internal string Text;
    }

    /// <summary>An object of the host file's &lt;domain&gt; or &lt;localAccounts&gt;: its attributes by name.</summary>
    internal class DirObject
    {
        internal readonly Dictionary<string, List<DirValue>> Attributes = new Dictionary<string, List<DirValue>>(StringComparer.OrdinalIgnoreCase);

        internal List<DirValue> this[string name]
        {
            get
            {
                List<DirValue> values;
                return Attributes.TryGetValue(name, out values) ? values : new List<DirValue>();
            }
        }

        internal object First(string name)
        {
            return this[name].Select(v => v.Value).FirstOrDefault();
        }

        internal bool Is(string objectClass)
        {
            return this["objectClass"].Any(v => string.Equals(v.Text, objectClass, StringComparison.OrdinalIgnoreCase));
        }

        internal bool Deleted { get { return this["isDeleted"].Any(v => true.Equals(v.Value)); } }

        internal void Add(string name, DirValue value)
        {
            if (!Attributes.ContainsKey(name)) Attributes[name] = new List<DirValue>();
            Attributes[name].Add(value);
        }
    }

    /// <summary>The directory and local accounts of the host file.</summary>
    internal static class Directory
    {
        /// <summary>
        /// The objects of a section ("domain" or "localAccounts"), read anew. In the domain a
        /// group's member values are distinguished names, on the machine account names; memberOf
        /// is the back-link AD computes from them.
        /// </summary>
        internal static List<DirObject> Objects(string section)
        {
            string key = Key(section);
            var objects = new List<DirObject>();
            XElement root = HostFile.Section(section);
            if (root == null) return objects;
            foreach (XElement o in root.Elements("object"))
            {
                var obj = new DirObject();
                foreach (string c in ((string)o.Attribute("class") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    obj.Add("objectClass", new DirValue { Value = c, Text = c });
                foreach (XElement a in o.Elements("attribute"))
                {
                    string type = (string)a.Attribute("type") ?? "string";
                    var texts = type.EndsWith("[]") ? a.Elements("value").Select(v => v.Value) : new[] { a.Value };
                    foreach (string text in texts)
                        obj.Add((string)a.Attribute("name"), new DirValue { Value = Typed(type.TrimEnd('[', ']'), text), Text = text });
                }
                objects.Add(obj);
            }
            foreach (DirObject group in objects.Where(g => !g.Deleted && g.Is("group")))
                foreach (DirValue member in group["member"])
                    foreach (DirObject obj in objects.Where(x => Named(x, key, member.Text)))
                    {
                        string dn = group.First(key) as string;
                        obj.Add("memberOf", new DirValue { Value = dn, Text = dn });
                    }
            return objects;
        }

        /// <summary>The attribute that member values name: the DN in the domain, the name on the machine.</summary>
        internal static string Key(string section)
        {
            return section == "domain" ? "distinguishedName" : "name";
        }

        internal static bool Named(DirObject obj, string key, string name)
        {
            return string.Equals(obj.First(key) as string, name, StringComparison.OrdinalIgnoreCase);
        }

        private static object Typed(string type, string text)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "int": return int.Parse(text, inv);
                case "int64": return long.Parse(text, inv);
                case "bool": return bool.Parse(text);
                case "datetime": return DateTime.Parse(text, inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case "guid": return Guid.Parse(text).ToByteArray();
                case "bytes": return Convert.FromBase64String(text);
                case "sid":
                    var sid = new SecurityIdentifier(text);
                    var bytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(bytes, 0);
                    return bytes;
                default: return text;
            }
        }

        /// <summary>
        /// The domain's objects that match the LDAP filter. Deleted objects (isDeleted TRUE) come
        /// back only with tombstone set.
        /// </summary>
        internal static IEnumerable<SearchResult> Search(string filter, bool tombstone)
        {
            int pos = 0;
            Func<DirObject, bool> match = string.IsNullOrEmpty(filter) ? (o => true) : Parse(filter, ref pos);
            foreach (DirObject obj in Objects("domain"))
            {
                if ((obj.Deleted && !tombstone) || !match(obj)) continue;
                var result = new SearchResult();
                foreach (var kv in obj.Attributes) result.Properties.Add(kv.Key, kv.Value.Select(v => v.Value));
                yield return result;
            }
        }

        /// <summary>Parses one "(...)" of an LDAP filter: &amp;, |, ! and attribute=value.</summary>
        private static Func<DirObject, bool> Parse(string filter, ref int pos)
        {
            // Only &, |, ! and attribute=value are understood: no >=, <= or ~=, and no backslash
            // escapes. A "!" clause uses only its first part.
            if (filter[pos] != '(') throw new ArgumentException("Invalid filter: " + filter);
            pos++;
            char op = filter[pos];
            Func<DirObject, bool> result;
            if (op == '&' || op == '|' || op == '!')
            {
                pos++;
                var parts = new List<Func<DirObject, bool>>();
                while (filter[pos] == '(') parts.Add(Parse(filter, ref pos));
                if (op == '&') result = o => parts.All(p => p(o));
                else if (op == '|') result = o => parts.Any(p => p(o));
                else result = o => !parts[0](o);
            }
            else
            {
                int end = filter.IndexOf(')', pos);
                string item = filter.Substring(pos, end - pos);
                int eq = item.IndexOf('=');
                if (eq < 0) throw new ArgumentException("Invalid filter: " + filter);
                string name = item.Substring(0, eq), value = item.Substring(eq + 1);
                // objectCategory also matches by the class name its DN starts with, as AD maps
                // "person" to "CN=Person,CN=Schema,...".
                bool category = name.Equals("objectCategory", StringComparison.OrdinalIgnoreCase);
                result = o => o[name].Any(v => Like(v.Text, value) ||
                    (category && v.Text.Contains("=") && Like(v.Text.Split(',')[0].Substring(v.Text.IndexOf('=') + 1), value)));
                pos = end;
            }
            pos++;
            return result;
        }

        /// <summary>Case-insensitive match with * as a wildcard.</summary>
        internal static bool Like(string text, string pattern)
        {
            string regex = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
            return text != null && Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>A child of a WinNT:// entry: the local account of that name.</summary>
        internal static DirectoryEntry FindEntry(DirectoryEntry parent, string name)
        {
            DirObject obj = parent.Path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase)
                ? Objects("localAccounts").FirstOrDefault(o => Named(o, "name", name)) : null;
            if (obj == null) throw new COMException("The user name could not be found.");
            var entry = new DirectoryEntry(parent.Path + "/" + name);
            // Only the first value of each attribute is kept, unlike the real entry, which holds
            // all values.
            foreach (var kv in obj.Attributes) entry.values[kv.Key] = kv.Value.Select(v => v.Value).FirstOrDefault();
            return entry;
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class DomainController
    {
        internal DomainController(string name) { Name = name; }
        public string Name { get; private set; }
        public DirectorySearcher GetDirectorySearcher() { return new DirectorySearcher(); }
        public override string ToString() { return Name; }
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal DomainControllerCollection(IEnumerable<DomainController> dcs) { InnerList.AddRange(dcs.ToArray()); }
    }

    public class Domain
    {
        public string Name { get; internal set; }
        public DomainController PdcRoleOwner { get; internal set; }
        internal List<DomainController> Controllers = new List<DomainController>();
        internal Guid Guid;

        /// <summary>
        /// The host file's &lt;domain&gt;: its DNS name, GUID and controllers, the PDC role owner
        /// being the one marked pdc="true". A host in no domain throws, as Windows does.
        /// </summary>
        public static Domain GetComputerDomain()
        {
            XElement section = HostFile.Section("domain");
            if (section == null)
                throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain or the domain cannot be contacted.");
            var domain = new Domain { Name = (string)section.Attribute("name") };
            Guid.TryParse((string)section.Attribute("guid"), out domain.Guid);
            foreach (XElement c in section.Elements("controller"))
            {
                var dc = new DomainController((string)c.Attribute("name"));
                domain.Controllers.Add(dc);
                if ((bool?)c.Attribute("pdc") == true && domain.PdcRoleOwner == null) domain.PdcRoleOwner = dc;
            }
            return domain;
        }

        public DomainControllerCollection FindAllDiscoverableDomainControllers()
        {
            return new DomainControllerCollection(Controllers);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + Name) { Guid = Guid };
        }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { ContextType = contextType; }
        public ContextType ContextType { get; private set; }
        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        private readonly List<T> items;
        internal PrincipalSearchResult(IEnumerable<T> items) { this.items = items.ToList(); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context) { Context = context; }
        public PrincipalContext Context { get; private set; }
        public Guid? Guid { get; internal set; }
        public SecurityIdentifier Sid { get; internal set; }
        public string Name { get; set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public string DistinguishedName { get; internal set; }
        public string SamAccountName { get; internal set; }
        internal DirObject source;

        public PrincipalSearchResult<Principal> GetGroups()
        {
            return new PrincipalSearchResult<Principal>(Accounts.GroupsOf(this));
        }

        public void Dispose() { }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        protected AuthenticablePrincipal(PrincipalContext context) : base(context) { }
        public string HomeDirectory { get; internal set; }
        public string HomeDrive { get; internal set; }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) : base(context) { }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context) { }

        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            return new PrincipalSearchResult<Principal>(Accounts.MembersOf(this, recursive));
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;
        public PrincipalSearcher(Principal queryFilter) { this.queryFilter = queryFilter; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(Accounts.Find(queryFilter));
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The principals of the host file: a Domain context's come from &lt;domain&gt; (deleted objects
    /// left out), a Machine context's from &lt;localAccounts&gt;.
    /// </summary>
    internal static class Accounts
    {
        private static string Section(PrincipalContext context)
        {
            return context.ContextType == ContextType.Machine ? "localAccounts" : "domain";
        }

        private static List<DirObject> Objects(PrincipalContext context)
        {
            return Directory.Objects(Section(context)).Where(o => !o.Deleted).ToList();
        }

        private static bool IsGroup(DirObject obj) { return obj.Is("group"); }
        private static bool IsUser(DirObject obj) { return obj.Is("user") && !obj.Is("computer"); }

        private static string Text(DirObject obj, params string[] names)
        {
            return names.Select(n => obj.First(n)).FirstOrDefault(v => v != null) as string;
        }

        private static Principal ToPrincipal(DirObject obj, PrincipalContext context)
        {
            Principal p;
            if (IsGroup(obj))
                p = new GroupPrincipal(context);
            else
                p = new UserPrincipal(context) { HomeDirectory = Text(obj, "homeDirectory"), HomeDrive = Text(obj, "homeDrive", "HomeDirDrive") };
            var guid = obj.First("objectGUID") as byte[];
            var sid = obj.First("objectSid") as byte[];
            p.Guid = guid == null ? (Guid?)null : new Guid(guid);
            p.Sid = sid == null ? null : new SecurityIdentifier(sid, 0);
            p.Name = Text(obj, "name");
            p.DisplayName = Text(obj, "displayName", "FullName");
            p.Description = Text(obj, "description");
            p.DistinguishedName = Text(obj, "distinguishedName");
            p.SamAccountName = Text(obj, "sAMAccountName", "name");
            p.source = obj;
            return p;
        }

        /// <summary>Principals of the example's kind whose name matches its Name (* a wildcard).</summary>
        internal static IEnumerable<Principal> Find(Principal queryFilter)
        {
            // Of the query example only Name is used as a filter. The real searcher matches on
            // every property set on the example.
            Func<DirObject, bool> kind = queryFilter is GroupPrincipal ? (Func<DirObject, bool>)IsGroup : IsUser;
            return Objects(queryFilter.Context)
                .Where(o => kind(o) && (queryFilter.Name == null || Directory.Like(Text(o, "name"), queryFilter.Name)))
                .Select(o => ToPrincipal(o, queryFilter.Context)).ToList();
        }

        /// <summary>The groups whose member values name the principal.</summary>
        internal static IEnumerable<Principal> GroupsOf(Principal principal)
        {
            string key = Directory.Key(Section(principal.Context));
            List<DirObject> objects = Objects(principal.Context);
            string name = principal.source.First(key) as string;
            return objects.Where(g => IsGroup(g) && g["member"].Any(m => string.Equals(m.Text, name, StringComparison.OrdinalIgnoreCase)))
                .Select(g => ToPrincipal(g, principal.Context)).ToList();
        }

        /// <summary>The group's members; recursive expands nested groups into their members.</summary>
        internal static IEnumerable<Principal> MembersOf(GroupPrincipal group, bool recursive)
        {
            string key = Directory.Key(Section(group.Context));
            List<DirObject> objects = Objects(group.Context);
            var found = new List<DirObject>();
            var seen = new HashSet<DirObject>();
            var todo = new Queue<DirObject>();
            todo.Enqueue(group.source);
            while (todo.Count > 0)
            {
                DirObject g = todo.Dequeue();
                if (!seen.Add(g)) continue;
                foreach (DirValue m in g["member"])
                    foreach (DirObject member in objects.Where(o => Directory.Named(o, key, m.Text)))
                    {
                        if (recursive && IsGroup(member)) todo.Enqueue(member);
                        else if (!found.Contains(member)) found.Add(member);
                    }
            }
            return found.Select(o => ToPrincipal(o, group.Context)).ToList();
        }
    }
}
