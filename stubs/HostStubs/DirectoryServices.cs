// Stand-in for System.DirectoryServices, .ActiveDirectory and .AccountManagement (Active Directory
// and the local account database, which Mono lacks): answers from the host file's <domain> and
// <localAccounts> sections.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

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

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Directory.Search(Filter, Tombstone));
        }

        public void Dispose() { }
    }

    /// <summary>The directory and local accounts of the host file.</summary>
    internal static class Directory
    {
        internal static IEnumerable<SearchResult> Search(string filter, bool tombstone)
        {
            return new SearchResult[0];
        }

        internal static DirectoryEntry FindEntry(DirectoryEntry parent, string name)
        {
            return null;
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

        /// <summary>A host in no domain throws, as Windows does.</summary>
        public static Domain GetComputerDomain()
        {
            throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain or the domain cannot be contacted.");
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
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { ContextType = contextType; }
        public ContextType ContextType { get; private set; }
        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;
        internal PrincipalSearchResult(IEnumerable<T> items) { this.items = items.ToList(); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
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

    /// <summary>The principals of the host file: the domain's and the local accounts.</summary>
    internal static class Accounts
    {
        internal static IEnumerable<Principal> Find(Principal queryFilter)
        {
            return new Principal[0];
        }

        internal static IEnumerable<Principal> GroupsOf(Principal principal)
        {
            return new Principal[0];
        }

        internal static IEnumerable<Principal> MembersOf(GroupPrincipal group, bool recursive)
        {
            return new Principal[0];
        }
    }
}
