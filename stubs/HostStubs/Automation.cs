// Stand-in for System.Management.Automation (PowerShell, which Mono lacks): a function that an
// added script defines becomes callable; what a command outputs comes from the host file's
// <powershell> section.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management.Automation
{
    public enum ActionPreference { SilentlyContinue }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class PSInvocationSettings
    {
        public ActionPreference? ErrorActionPreference { get; set; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T>
    {
        private readonly List<T> members;
        internal PSMemberInfoCollection(IEnumerable<T> members) { this.members = members.ToList(); }
        public IEnumerator<T> GetEnumerator() { return members.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return members.GetEnumerator(); }
    }

    public class PSObject
    {
        public PSObject(object obj) { BaseObject = obj; }
        public object BaseObject { get; private set; }

        /// <summary>A Hashtable has no properties of its own here; an ordered list of pairs does.</summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get
            {
                var pairs = BaseObject as IEnumerable<KeyValuePair<string, object>>;
                return new PSMemberInfoCollection<PSPropertyInfo>(pairs == null ? new PSPropertyInfo[0] : pairs.Select(p => new PSPropertyInfo(p.Key, p.Value)));
            }
        }

        public override string ToString() { return BaseObject == null ? string.Empty : BaseObject.ToString(); }
    }

    public class Command
    {
        internal Command(string name, bool isScript) { Name = name; IsScript = isScript; }
        internal string Name;
        internal bool IsScript;
        internal List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
    }

    public class PSCommand
    {
        internal List<Command> Commands = new List<Command>();
        public void Clear() { Commands.Clear(); }
    }

    internal class CompletedResult : IAsyncResult
    {
        public object AsyncState { get { return null; } }
        public Threading.WaitHandle AsyncWaitHandle { get { return new Threading.ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }

    public class PowerShell : IDisposable
    {
        private readonly HashSet<string> functions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private PowerShell() { Commands = new PSCommand(); }

        public PSCommand Commands { get; private set; }

        public static PowerShell Create() { return new PowerShell(); }

        /// <summary>
        /// The script is never run. Only the names of the functions it defines are recorded, and
        /// such a function outputs only what the host file lists for it, unlike PowerShell, which
        /// runs the script body.
        /// </summary>
        public PowerShell AddScript(string script)
        {
            Commands.Commands.Add(new Command(script, true));
            return this;
        }

        public PowerShell AddCommand(string cmdlet)
        {
            Commands.Commands.Add(new Command(cmdlet, false));
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            Commands.Commands.Last().Parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            Run(output);
            return output;
        }

        /// <summary>
        /// input and settings are ignored here, unlike PowerShell, which pipes input into the first
        /// command and honours ErrorActionPreference.
        /// </summary>
        public void Invoke<T>(IEnumerable input, IList<T> output, PSInvocationSettings settings)
        {
            var result = new Collection<PSObject>();
            Run(result);
            foreach (PSObject o in result) output.Add((T)(object)o);
        }

        /// <summary>
        /// Runs synchronously before returning an already completed result, unlike PowerShell,
        /// which runs the pipeline in the background.
        /// </summary>
        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<TOutput> output)
        {
            Invoke(input, output, null);
            return new CompletedResult();
        }

        /// <summary>
        /// Runs the pipeline: a script defines its functions; a command is a defined function or a
        /// command of the host file, each taking the previous command's output as its input.
        /// </summary>
        private void Run(Collection<PSObject> output)
        {
            List<PSObject> pipe = null;
            foreach (Command c in Commands.Commands)
            {
                if (c.IsScript)
                {
                    foreach (Match m in Regex.Matches(c.Name, @"(?im)^\s*function\s+([\w-]+)"))
                        functions.Add(m.Groups[1].Value);
                    continue;
                }
                pipe = Shell.Run(c.Name, c.Parameters, pipe, functions.Contains(c.Name)).ToList();
            }
            if (pipe != null) foreach (PSObject o in pipe) output.Add(o);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The commands of the host file: each &lt;command name&gt; lists what the command outputs on this
    /// host. An item's attributes are match keys: a parameter or, for pipeline input, an input
    /// object's property of that name must equal the attribute's value. Select-Object is built in.
    /// </summary>
    internal static class Shell
    {
        internal static IEnumerable<PSObject> Run(string command, List<KeyValuePair<string, object>> parameters, List<PSObject> input, bool defined)
        {
            if (string.Equals(command, "Select-Object", StringComparison.OrdinalIgnoreCase))
                return SelectObject(parameters, input ?? new List<PSObject>());
            XElement section = HostStubs.HostFile.Section("powershell");
            XElement found = section == null ? null : section.Elements("command")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), command, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                if (!defined)
                    throw new CommandNotFoundException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", command));
                return new PSObject[0];
            }
            // A command in a pipeline runs once for each input object, the first one once.
            IEnumerable<PSObject> runs = input ?? new List<PSObject> { null };
            return runs.SelectMany(i => found.Elements().Where(item => Matches(item, parameters, i)))
                .Select(item => new PSObject(Read(item))).ToList();
        }

        private static bool Matches(XElement item, List<KeyValuePair<string, object>> parameters, PSObject input)
        {
            foreach (XAttribute key in item.Attributes())
            {
                object given = null;
                foreach (var p in parameters)
                    if (string.Equals(p.Key, key.Name.LocalName, StringComparison.OrdinalIgnoreCase)) given = p.Value;
                if (given == null && input != null) given = Property(input, key.Name.LocalName);
                if (given != null && !string.Equals(given.ToString(), key.Value, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>&lt;value&gt; is a string, &lt;object&gt; an object with properties, &lt;hashtable&gt; a Hashtable.</summary>
        private static object Read(XElement item)
        {
            switch (item.Name.LocalName)
            {
                case "object":
                    return item.Elements("property").Select(p => new KeyValuePair<string, object>((string)p.Attribute("name"), Value(p))).ToList();
                case "hashtable":
                    var table = new Hashtable();
                    foreach (XElement p in item.Elements("property")) table[(string)p.Attribute("name")] = Value(p);
                    return table;
                default:
                    return item.Value;
            }
        }

        private static object Value(XElement property)
        {
            if ((string)property.Attribute("type") == "object[]") return property.Elements().Select(Read).ToArray();
            return property.Value;
        }

        private static object Property(PSObject o, string name)
        {
            PSPropertyInfo p = o.Properties.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            return p == null ? null : p.Value;
        }

        /// <summary>Select-Object -Property: each input object with only the named properties.</summary>
        private static IEnumerable<PSObject> SelectObject(List<KeyValuePair<string, object>> parameters, List<PSObject> input)
        {
            object names = parameters.Where(p => string.Equals(p.Key, "Property", StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
            IEnumerable<string> list = names is string ? new[] { (string)names } : ((IEnumerable)names ?? new object[0]).Cast<object>().Select(n => n.ToString());
            return input.Select(o => new PSObject(list.Select(n => new KeyValuePair<string, object>(n, Property(o, n))).ToList())).ToList();
        }
    }
}
