/*
 * Sends text messages and reads the account balance through an XML REST API whose base URL comes
 * from the SMSBaseUrl setting. Each call opens a new WebClient with version, accept and
 * bearer-token headers; the token comes from the Token setting or the constructor. An optional
 * sender element, built once from SenderID, is appended to every request. sendSMS makes one <to>
 * element per non-blank recipient, and sendSMSData posts the request and turns each
 * /response/data/message node into an SMSResult, which holds one recipient's outcome.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using System.Reflection;
using Log;

namespace Tools 
{
    /// <summary>
    /// Values are set only by the constructor; getResult leaves To or MessageID null when the
    /// response lacks those elements.
    /// </summary>
    public class SMSResult
    {
        private string _to;
        private string _msg_id;
        private bool _accepted;

        public SMSResult(string To, bool Accepted, string MSG_ID)
        {
            this._to = To;
            this._accepted = Accepted;
            this._msg_id = MSG_ID;
        }

        public string To { get { return _to; } }
        public bool Accepted { get { return _accepted; } }
        public string MessageID { get { return _msg_id; } }
    }

    public class SMS
    {
        private string _token;
        private string _from;
        // The setting SMSBaseUrl points the calls at another address (e.g. a stand-in on this machine).
        private static string url { get { return AppConfig.getStringValue("SMSBaseUrl", "https://api.clickatell.com/rest/"); } }
        private const string toFormat = "<to>{0}</to>";
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        /**
         * Constructors
         */
         public SMS()
         {
            _token = AppConfig.getStringValue("Token");
            setSenderID();
         }

        public SMS(string token)
        {
            _token = token;
            setSenderID();
        }

        private void setSenderID()
        {
            string sID = AppConfig.getStringValue("SenderID");
            if (string.IsNullOrWhiteSpace(sID))
            {
                _from = string.Empty;
                return;
            }
            // Built once per instance, so a later SenderID change reaches only instances created
            // afterwards.
            _from = string.Format("<from>{0}</from>", sID);
        }

        public double getBalance()
        {
            Log.Debug("getBalance()");
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("X-Version", "1");
                client.Headers.Add("Authorization", string.Format("Bearer {0}", _token));
                client.Headers.Add("Accept", "application/xml");
                XmlDocument xmlBalance = new XmlDocument();
                xmlBalance.LoadXml(client.DownloadString(url + "account/balance"));

                // A response without this node makes SelectSingleNode return null and the read
                // throw; network and XML errors also reach the caller.
                string s = xmlBalance.SelectSingleNode("/response/data/balance").InnerText;
                // A copy of the installed UI culture's number format with '.' as the decimal
                // separator, so "1234.56" parses as 1234.56 even where the culture writes a comma.
                NumberFormatInfo ni = (NumberFormatInfo)CultureInfo.InstalledUICulture.NumberFormat.Clone();
                ni.NumberDecimalSeparator = ".";
                return Double.Parse(s, ni);
            }
        }
        public SMSResult sendSMS(string msg, string to)
        {
            if (!check(to))
            {
                return null;
            }
            // string.Empty is the one extra recipient and check drops it, so the request has a
            // single <to> and [0] is its result; a response with no message nodes throws here.
            return sendSMS(msg, to, string.Empty)[0];
        }

        /// <summary>
        /// A blank first recipient returns null without any request; blank extra recipients are
        /// skipped.
        /// </summary>
        public SMSResult[] sendSMS(string msg, string to, params string[] moreTo)
        {
            if (!check(to))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(toFormat, to));
            foreach (string another in moreTo)
            {
                if (check(another)) { sb.Append(string.Format(toFormat, another)); }
            }
            return sendSMSData(msg, sb.ToString());
        }

        /// <summary>
        /// toDataXML must already be &lt;to&gt; elements; only msg is escaped, so characters such
        /// as &amp; and &lt; become entities.
        /// </summary>
        public SMSResult[] sendSMSData(string msg, string toDataXML)
        {
            Log.Debug("SendSMSData: {0} {1}", msg, toDataXML);
            using (WebClient client = new WebClient()) 
            {
                XmlDocument xml = new XmlDocument();
                string request = string.Format("<request><text>{0}</text>{1}{2}</request>", System.Security.SecurityElement.Escape(msg), toDataXML, _from);
                Log.Debug("request: {0}", request);
                client.Headers.Add("X-Version", "1");
                client.Headers.Add("Content-Type", "application/xml");
                client.Headers.Add("Accept", "application/xml");
                client.Headers.Add("Authorization", string.Format("Bearer {0}", _token));
				
				foreach (string header in client.Headers.AllKeys)
                {
                    // Header values are logged except Authorization, which shows *** instead of
                    // the token.
                    Log.Debug("Header: {0}\t->\t{1}", header, "Authorization".Equals(header, StringComparison.OrdinalIgnoreCase) ? "***" : client.Headers[header]);
                }
                // UploadString sends the request as a POST; an HTTP error status surfaces as a
                // WebException to the caller.
                string response = client.UploadString(url + "message", request);
                Log.Debug("response {0}", response);

                xml.LoadXml(response);
                XmlNodeList messages = xml.SelectNodes("/response/data/message");

                // One result per message node in document order; a response with no nodes gives an
                // empty array.
                SMSResult[] result = new SMSResult[messages.Count];
                for (int i = 0; i < messages.Count; i++)
                {
                    result[i] = getResult(messages.Item(i));
                }
                return result;
            }
        }

        private static SMSResult getResult(XmlNode curNode)
        {
            string to = null, messageId = null;
            bool accepted = false;
            for (int i = 0; i < curNode.ChildNodes.Count; i++)
            {
                XmlNode curChild = curNode.ChildNodes[i];
                // Accepted only when the element's inner XML is exactly "1"; "0", "true" or
                // anything else leaves it false, and other elements are ignored.
                if (curChild.Name.Equals("accepted") && curChild.InnerXml.Equals("1"))
                {
                    accepted = true;
                }
                else if (curChild.Name.Equals("to"))
                {
                    to = curChild.InnerXml;
                }
                else if (curChild.Name.Equals("apiMessageId"))
                {
                    messageId = curChild.InnerXml;
                }
            }
            return new SMSResult(to, accepted, messageId);
        }

        private bool check(string to) 
        {
            return !string.IsNullOrWhiteSpace(to);
        }
    }
}
