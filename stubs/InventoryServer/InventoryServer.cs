// Stand-in for the inventory server that FileTransfer sends to (SOAP operations sendXMLData and
// connectionTest). Not the real server: a small HTTP listener on 127.0.0.1 that checks the
// preshared key and client id it was started with, unpacks xmlgzData and keeps each received XML
// as a file. It also writes the login.dat a client of it needs, encrypted the way
// Tools.AES.AESDecrypt reads it. Each request is told as one line on standard output.
// It also stands in for the Clickatell REST API that Tools.SMS calls (rest/account/balance and
// rest/message, with its own token and balance), and for the web servers that Tools.Download and
// Tools.Update fetch from: a GET serves a file of the files folder, a POST to /echo answers its body.
//
//   InventoryServer.exe --port P --key K --client C --folder DIR [--write-login PATH [--url URL]]
//                       [--files DIR] [--sms-token TOKEN --sms-balance CREDITS]
//   InventoryServer.exe --write-login PATH --key K --client C --url URL   (writes login.dat only)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace InventoryServer
{
    internal static class Server
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Tempuri = "http://tempuri.org/";
        private static Dictionary<string, string> options = new Dictionary<string, string>();
        private static double balance;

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
            balance = double.Parse(Option("sms-balance", "0"), CultureInfo.InvariantCulture);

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
            string path = request.Url.AbsolutePath;
            if (path.StartsWith("/rest/")) Sms(context, path.Substring(6), body);
            else if (path == "/echo" && request.HttpMethod == "POST")
            {
                Console.WriteLine("POST /echo {0}: {1}", request.ContentType, body);
                Answer(context, 200, request.ContentType ?? "text/plain", body);
            }
            else if (request.HttpMethod == "POST") Inventory(context, body);
            else Serve(context, path);
        }

        /// <summary>A GET answers the file of that path under the files folder.</summary>
        private static void Serve(HttpListenerContext context, string path)
        {
            string file = Path.Combine(Option("files", "."), Uri.UnescapeDataString(path).TrimStart('/'));
            bool found = !path.Contains("..") && File.Exists(file);
            byte[] bytes = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
            Console.WriteLine("GET {0} -> {1}", path, found ? bytes.Length + " bytes" : "404");
            Answer(context, found ? 200 : 404, "application/octet-stream", bytes);
        }

        /// <summary>
        /// Clickatell's account/balance and message. The bearer token must be the one the stand-in
        /// was started with. Each well-formed &lt;to&gt; number (digits, an optional leading +) is
        /// accepted while the balance lasts and costs one credit.
        /// </summary>
        private static void Sms(HttpListenerContext context, string call, string body)
        {
            string told = "refused";
            var reply = new StringBuilder("<response>");
            if (context.Request.Headers["Authorization"] != "Bearer " + Option("sms-token", ""))
            {
                Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, call, told);
                Answer(context, 401, "application/xml", "<response><error><code>001</code><description>Authentication failed</description></error></response>");
                return;
            }
            if (call == "account/balance")
            {
                told = balance.ToString(CultureInfo.InvariantCulture);
                reply.AppendFormat("<data><balance>{0}</balance></data>", told);
            }
            else if (call == "message")
            {
                XElement request = XDocument.Parse(body).Root;
                reply.Append("<data>");
                var numbers = new List<string>();
                foreach (XElement to in request.Elements("to"))
                {
                    bool accepted = Regex.IsMatch(to.Value, @"^\+?[0-9]{6,15}$") && balance >= 1;
                    if (accepted) balance -= 1;
                    numbers.Add(to.Value + (accepted ? "" : "(not accepted)"));
                    reply.AppendFormat("<message><accepted>{0}</accepted><to>{1}</to>{2}</message>", accepted ? 1 : 0, SecurityElement.Escape(to.Value),
                        accepted ? "<apiMessageId>" + Guid.NewGuid().ToString("N") + "</apiMessageId>" : "<error><code>105</code><description>Invalid destination address</description></error>");
                }
                reply.Append("</data>");
                told = string.Format("from={0} to=[{1}] text={2} balance={3}", (string)request.Element("from"), string.Join(",", numbers),
                    (string)request.Element("text"), balance.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Console.WriteLine("{0} {1} -> 404", context.Request.HttpMethod, call);
                Answer(context, 404, "application/xml", "<response><error><code>404</code><description>Unknown call</description></error></response>");
                return;
            }
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, call, told);
            Answer(context, 200, "application/xml", reply.Append("</response>").ToString());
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
            Answer(context, status, type, Encoding.UTF8.GetBytes(text));
        }

        private static void Answer(HttpListenerContext context, int status, string type, byte[] bytes)
        {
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
