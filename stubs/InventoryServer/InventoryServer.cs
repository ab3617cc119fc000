// Stand-in for the inventory server that FileTransfer sends to (SOAP operations sendXMLData and
// connectionTest). Not the real server: a small HTTP listener on 127.0.0.1 that checks the
// preshared key and client id it was started with, unpacks xmlgzData and keeps each received XML
// as a file. It also writes the login.dat a client of it needs, encrypted the way
// Tools.AES.AESDecrypt reads it. Each request is told as one line on standard output.
//
//   InventoryServer.exe --port P --key K --client C --folder DIR [--write-login PATH [--url URL]]
//   InventoryServer.exe --write-login PATH --key K --client C --url URL   (writes login.dat only)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace InventoryServer
{
    internal static class Server
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Tempuri = "http://tempuri.org/";
        private static Dictionary<string, string> options = new Dictionary<string, string>();

        private static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            string port = Option("port", null);
            string url = Option("url", port == null ? null : "http://127.0.0.1:" + port + "/");
            if (options.ContainsKey("write-login"))
            {
                WriteLogin(options["write-login"], Option("key", ""), Option("client", ""), url);
                Console.WriteLine("login.dat written to {0} (target {1})", options["write-login"], url);
            }
            if (port == null) return 0;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on {0}", url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, e.Message);
                    Answer(context, 500, "text/plain", e.Message);
                }
            }
        }

        private static string Option(string name, string fallback)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : fallback;
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            if (request.HttpMethod == "POST") Inventory(context, body);
            else Answer(context, 404, "text/plain", "not found");
        }

        /// <summary>sendXMLData and connectionTest: the operation is the first element of the SOAP body.</summary>
        private static void Inventory(HttpListenerContext context, string body)
        {
            var doc = new XmlDocument();
            doc.LoadXml(body);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", Soap);
            ns.AddNamespace("t", Tempuri);
            ns.AddNamespace("a", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
            XmlElement operation = (XmlElement)doc.SelectSingleNode("/s:Envelope/s:Body/t:*", ns);
            string name = operation.LocalName;
            string key = Text(operation, "t:presharedKey", ns);
            string client = Text(operation, "t:klient_id", ns);
            var targets = operation.SelectNodes("t:targets/a:string", ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();

            string result = "OK", file = null;
            if (client != Option("client", "")) result = "UNKNOWN_CLIENT";
            else if (key != Option("key", "")) result = "WRONG_KEY";
            else if (name == "sendXMLData")
            {
                try
                {
                    byte[] xml;
                    using (var zipped = new GZipStream(new MemoryStream(Convert.FromBase64String(Text(operation, "t:xmlgzData", ns))), CompressionMode.Decompress))
                    using (var plain = new MemoryStream())
                    {
                        zipped.CopyTo(plain);
                        xml = plain.ToArray();
                    }
                    file = Keep(client, xml);
                }
                catch (Exception)
                {
                    result = "BAD_DATA";
                }
            }
            else if (name != "connectionTest") result = "UNKNOWN_OPERATION";

            Console.WriteLine("{0} {1} client={2} targets=[{3}] -> {4}{5}", name, context.Request.Url.AbsolutePath, client,
                string.Join(",", targets), result, file == null ? "" : " " + file);
            Answer(context, 200, "text/xml; charset=utf-8", string.Format(
                "<s:Envelope xmlns:s=\"{0}\"><s:Body><{1}Response xmlns=\"{2}\"><{1}Result>{3}</{1}Result></{1}Response></s:Body></s:Envelope>",
                Soap, name, Tempuri, result));
        }

        private static string Text(XmlNode node, string path, XmlNamespaceManager ns)
        {
            XmlNode found = node.SelectSingleNode(path, ns);
            return found == null ? null : found.InnerText;
        }

        /// <summary>Keeps the received XML as CLIENT-N.xml in the folder, N counting up.</summary>
        private static string Keep(string client, byte[] xml)
        {
            string folder = Option("folder", ".");
            Directory.CreateDirectory(folder);
            string file;
            int n = 1;
            while (File.Exists(file = Path.Combine(folder, client + "-" + n + ".xml"))) n++;
            File.WriteAllBytes(file, xml);
            return file;
        }

        private static void Answer(HttpListenerContext context, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// login.dat: password, client id and target, one line each, AES-128 CBC with a zero IV and
        /// zero padding under the key of Tools.AES, as hex text.
        /// </summary>
        private static void WriteLogin(string path, string password, string client, string target)
        {
            string hex = (string)typeof(Tools.AES).GetField("key", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 128;
                aes.Key = Tools.AES.StringToByteArray(hex);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.Zeros;
                aes.IV = new byte[16];
                var lines = new StringBuilder();
                foreach (string text in new[] { password, client, target })
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                    byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                    lines.Append(BitConverter.ToString(cipher).Replace("-", "")).Append("\r\n");
                }
                File.WriteAllText(path, lines.ToString());
            }
        }
    }
}
