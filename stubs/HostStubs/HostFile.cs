// Stand-in support: the host description file that every stand-in of this assembly answers from.
// Its path comes from the environment variable SOLRALIX_HOST, else host.xml in the application
// folder. Without a file the host is a Windows host with nothing in it.
using System;
using System.IO;
using System.Xml.Linq;

namespace HostStubs
{
    public static class HostFile
    {
        public const string Variable = "SOLRALIX_HOST";

        /// <summary>The root element of the host file, read anew on each call, or null.</summary>
        public static XElement Root
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Variable);
                if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.xml");
                return File.Exists(path) ? XDocument.Load(path).Root : null;
            }
        }

        /// <summary>The named section of the host file, or null.</summary>
        public static XElement Section(string name)
        {
            XElement root = Root;
            return root == null ? null : root.Element(name);
        }
    }
}
