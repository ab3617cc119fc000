/*
 * Wraps XML data in a hand-built SOAP envelope and posts it to the first configured target URL,
 * reporting success only when the reply contains the expected OK result element. The envelope is
 * built by string concatenation in a fixed order: head, gzipped base64 payload, escaped preshared
 * key and client id, then the remaining targets as a string array, then footer. connectionTest
 * reuses the same constants, rewriting the element names with Replace, and omits the payload.
 * transferFile reads a file and passes its text to transferData, retrying when reading throws
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Log;
using Tools;
using Encoding = System.Text.Encoding;

namespace FileTransfer
{
    public class FileTransfer
    {
        /// <summary>
        /// The envelope fragments must be appended in declaration order; connectionTest depends on
        /// the exact substrings "&lt;sendXMLData", "&lt;xmlgzData&gt;", "&lt;/xmlgzData&gt;" and
        /// "&lt;/sendXMLData&gt;" appearing here.
        /// </summary>
        private const string head =
            @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body><sendXMLData xmlns=""http://tempuri.org/""><xmlgzData>";

        private const string psk1 = @"</xmlgzData><presharedKey>";
        private const string psk2 = @"</presharedKey><klient_id>";
        private const string klient = @"</klient_id>";

        private const string targets =
            @"<targets xmlns:a=""http://schemas.microsoft.com/2003/10/Serialization/Arrays"" xmlns:i=""http://www.w3.org/2001/XMLSchema-instance"">";

        private const string target1 = @"<a:string>";
        private const string target2 = @"</a:string>";
        private const string footer = @"</targets></sendXMLData></s:Body></s:Envelope>";

        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        private string password, klient_id;
        /// <summary>
        /// Element 0 is the URL actually posted to; elements 1 onward are only listed inside the
        /// envelope's targets element.
        /// </summary>
        private string[] TargetArray;

        /// <summary>
        /// https is enforced when httpsRequired is set to true, requires 
        /// https to be present in the targets.
        /// </summary>
        private bool HttpsRequired;

        public FileTransfer(string Password, string Klient_Id, string Target, bool httpsRequired = false)
        {
            password = Password;
            klient_id = Klient_Id;
            // Entries are not trimmed, so with https required each comma-separated piece itself
            // must begin with "https" (checked ignoring case), otherwise the constructor throws
            // before any field is used.
            TargetArray = Target.Split(',');
            HttpsRequired = httpsRequired;

            if (httpsRequired)
            {
                for (int i = 0; i < TargetArray.Length; i++)
                {
                    string target = TargetArray[i];
                    if (!target.StartsWith("https", StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new ArgumentException("https is required in target " + target);
                    }
                }
            }
        }

        public FileTransfer(Login login, bool httpsRequired = false) : this(login.getPassword(), login.getKlientID(), login.getTarget(), httpsRequired) {}

        public bool transferData(string xmldata)
        {
            string body = head;
            // Base64 output contains no XML-special characters, so unlike the key and client id it
            // needs no escaping.
            body += Convert.ToBase64String(GZip.Zip(xmldata));
            {
                body += psk1;
                // Escape replaces characters such as < and & so that the key cannot break the
                // surrounding XML.
                body += SecurityElement.Escape(password);
                body += psk2;
                body += SecurityElement.Escape(klient_id);
                body += klient;
            }

            body += targets;
            var target = TargetArray[0];
            for (int i = 1; i < TargetArray.Length; i++)
            {
                body += target1;
                body += TargetArray[i];
                body += target2;
            }
            body += footer;

            try
            {
                string userAgent = "CPL24ScriptAgent";
                try
                {
                    userAgent = string.Format("{1}/{0}", Assembly.GetCallingAssembly().GetName().Version.ToString(), Assembly.GetCallingAssembly().GetName().Name);
                }
                catch (Exception e)
                {
                    Log.Error("UserAgent konnte nicht ausgelesen werden", e);
                }
                List<KeyValuePair<string, string>> extraHeaders = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("SOAPAction", "\"http://tempuri.org/IService1/sendXMLData\""),
                    new KeyValuePair<string, string>("User-Agent", userAgent)
                };
                // Any exception from the request or URI parsing is caught below and turns into
                // false rather than propagating.
                var response = Tools.Download.PostString(new Uri(target), body, extraHeaders, Encoding.UTF8, "text/xml");

                Log.Info("Response: {0}",response);
                // Success is a substring match on the reply text, so a null or differently
                // formatted reply counts as failure.
                return (response != null && response.Contains("<sendXMLDataResult>OK</sendXMLDataResult>"));
            }
            catch (Exception e)
            {
                Log.Error("Error: {0}", e);
                return false;
            }
        }

        public bool connectionTest()
        {
            // Renames the opening body element and drops the payload's opening tag; the matching
            // closing tag is stripped from psk1 below.
            string body = head.Replace("<sendXMLData", "<connectionTest");
            body = body.Replace("<xmlgzData>", "");
            {
                body += psk1.Replace("</xmlgzData>", "");
                body += SecurityElement.Escape(password);
                body += psk2;
                body += SecurityElement.Escape(klient_id);
                body += klient;
            }

            body += targets;
            var target = TargetArray[0];
            for (int i = 1; i < TargetArray.Length; i++)
            {
                body += target1;
                body += TargetArray[i];
                body += target2;
            }
            // Closes the renamed element so the envelope stays well formed.
            body += footer.Replace("</sendXMLData>", "</connectionTest>");

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    httpClient.DefaultRequestHeaders.Add("SOAPAction", "\"http://tempuri.org/IService1/connectionTest\"");

                    string userAgent = "CPL24ScriptAgent";
                    try
                    {
                        userAgent = string.Format("{1}/{0}", Assembly.GetCallingAssembly().GetName().Version.ToString(), Assembly.GetCallingAssembly().GetName().Name);
                    }
                    catch (Exception e)
                    {
                        Log.Error("UserAgent konnte nicht ausgelesen werden", e);
                    }
                    httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);

                    // The task is waited on synchronously; failures surface as exceptions that the
                    // catch below turns into false. The HTTP status code is not checked, only the
                    // reply text.
                    var returnTask = httpClient.PostAsync(target, new StringContent(body, Encoding.UTF8, "text/xml"));
                    returnTask.Wait();

                    var resultTask = returnTask.Result.Content.ReadAsStringAsync();
                    resultTask.Wait();

                    var response = resultTask.Result;

                    Log.Info("Response: {0}",response);
                    return (response != null && response.Contains("<connectionTestResult>OK</connectionTestResult>"));
                }
                catch (Exception e)
                {
                    Log.Error("Error: {0}", e);
                    return false;
                }
            }
        }

        /**
         * Sometimes it can happen that the xml file is still locked (because of the Antivirus software that just scanned it). When we get an exception
         * it would be foolish to just assume, that there was a problem with the transmission.
         * We will try it 3 times with a pause of 30 secs on IO exceptions.
         */

        public bool transferFile(string filename)
        {
            // Three attempts in total; only IOException is retried, other exceptions from reading
            // propagate to the caller.
            int _try = 0;
            string data;
            for (; _try < 3; _try++)
            {
                try
                {
                    data = File.ReadAllText(filename, Encoding.UTF8);
                    // A successful read returns immediately with transferData's result, so
                    // transfer failures are not retried.
                    return transferData(data);
                }
                catch (IOException e)
                {
                    Log.Warn(string.Format("IO Error. Try {0}/{1}", _try, 20), e);
                    // The 30 second pause also runs after the last failed read, just before
                    // returning false.
                    System.Threading.Thread.Sleep(30000);
                }
            }
            return false;
        }
    }
}
