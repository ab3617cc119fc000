/*
 * Wraps an XML string in a one-row DataSet for import. The table INIMPXML is built in code and the
 * XML is parsed to get its type. The row carries the client id, the document bytes, its name, the
 * import time and that type. Both out parameters are null if any step throws, including parsing
 * malformed XML.
 */
using System;
using System.Data;
using System.Reflection;
using System.Text;

using System.Xml;

namespace Tools
{
    public class DataSetTools
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        public static void GetDatasetFromXmlString(
            string xmldata,
            out DataSet ds,
            out string xmltype,
            string klient_id,
            string documentName)
        {
            try
            {
                ds = new DataSet();

                DataTable dt = new DataTable("INIMPXML");

                DataColumn c = dt.Columns.Add("KLIENT_ID", typeof(string));
                c.AllowDBNull = false;
                c.MaxLength = 16;

                DataColumn c2 = dt.Columns.Add("SID", typeof(Int16));

                // KLIENT_ID and SID together form the key; SID is always 0 here, so the one row is
                // keyed by the client id.
                dt.PrimaryKey = new DataColumn[] { c, c2 };

                dt.Columns.Add("DOCUMENT", System.Type.GetType("System.Byte[]"));


                c = dt.Columns.Add("DOCUMENT_NAME", typeof(string));
                c.MaxLength = 300;
                dt.Columns.Add("DATE_IMPORT", typeof(DateTime));


                c = dt.Columns.Add("TYP", typeof(string));
                c.MaxLength = 2;

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(xmldata);
                xmltype = XML.GetXMLType(xml.ToXDocument(),null,PathTools.getExecutionPath(null));

                DataRow dr = dt.NewRow();

                dr["KLIENT_ID"] = klient_id;
                dr["SID"] = (short)0;
                dr["DOCUMENT_NAME"] = documentName;
                Log.Debug("Load Data from xml string");

                // With ZipDocument enabled the column holds GZip-compressed UTF-8 bytes, otherwise
                // plain UTF-8 bytes, so readers must know which setting was used.
                if (AppConfig.getBoolValue("ZipDocument", false))
                {
                    dr["DOCUMENT"] = GZip.Zip(xmldata);
                }
                else
                {
                    dr["DOCUMENT"] = System.Text.Encoding.UTF8.GetBytes(xmldata);
                }


                dr["DATE_IMPORT"] = DateTime.Now;
                dr["TYP"] = xmltype;

                ds.Tables.Add(dt);
                dt.Rows.Add(dr);

                // AcceptChanges followed by SetAdded leaves the row in the Added state, so a data
                // adapter update treats it as an insert.
                dr.AcceptChanges();
                dr.SetAdded();
            }
            catch (Exception ex)
            {
                Log.Error("ERROR: {0}", ex);

                ds = null;
                xmltype = null;
            }
        }
    }
}
