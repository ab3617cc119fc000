// Seeds Mono's own registry (Microsoft.Win32.Registry, no stand-in) with the <registry> section of a
// host description file, so that SolraLix reads the host's registry values. start.sh runs it:
//     mono SeedRegistry.exe host.xml
// Value types: string (REG_SZ), dword, qword, binary (hex digits, blanks allowed).
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

static class SeedRegistry
{
    static void Main(string[] args)
    {
        XElement registry = XDocument.Load(args[0]).Root.Element("registry");
        if (registry == null) return;
        foreach (XElement key in registry.Elements("key"))
        {
            string path = (string)key.Attribute("path");
            foreach (XElement v in key.Elements("value"))
            {
                string type = (string)v.Attribute("type") ?? "string";
                string text = v.Value;
                object value = text;
                var kind = RegistryValueKind.String;
                if (type == "dword") { value = int.Parse(text.Trim(), CultureInfo.InvariantCulture); kind = RegistryValueKind.DWord; }
                else if (type == "qword") { value = long.Parse(text.Trim(), CultureInfo.InvariantCulture); kind = RegistryValueKind.QWord; }
                else if (type == "binary")
                {
                    string hex = new string(text.Where(Uri.IsHexDigit).ToArray());
                    value = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                    kind = RegistryValueKind.Binary;
                }
                Registry.SetValue(path, (string)v.Attribute("name"), value, kind);
            }
        }
    }
}
