using Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Tools
{
    public class XML
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType, null);
        private static ConcurrentDictionary<String, KeyValuePair<String, String>> CustomNameSpaces = new ConcurrentDictionary<String, KeyValuePair<String, String>>();

        public static bool verifyXML(String xmlFileName, params KeyValuePair<String, String>[] fileAndURIPair)
        {
            return verifyXML(System.Xml.Linq.XDocument.Load(xmlFileName), fileAndURIPair);
        }

        public static String RemoveInvalidHexa(String xml)
        {
            try
            {
                for (int i = 0; i < 0x20; ++i)
                {
                    // Tab, line feed and carriage return are valid XML characters and stay.
                    if (i == 0x09 || i == 0x0A || i == 0x0D) continue;
                    String hexaVal = i.ToString("X");
                    if (hexaVal.Length != 2)
                        hexaVal = String.Format("0{0}", hexaVal);
                    hexaVal = String.Format("&#x{0};", hexaVal);
                    xml = xml.Replace(hexaVal, "");
                }
                return xml;
            } catch (Exception e)
            {
                Log.Error("Error on removing invalid Hexa", e);
                return xml;
            }
        }

        /**
         * This function compares the namespace of a XDocument and the validator for the given URIs and
         * checks if the documen is valid.
         * @param xmlDocument The XDocument to validate
         * @param fileAndURIPair One array containing the files and the URI pair. The last one MUST be the
         *                       one for the validation document!
         * @return Validation result
         */
        public static bool verifyXML(XDocument xmlDocument, params KeyValuePair<String, String>[] fileAndURIPair)
        {
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            foreach (KeyValuePair<String, String> schemaPair in fileAndURIPair)
            {
                if (schemaPair.Key.StartsWith("res:"))
                {
                    String resString = schemaPair.Key.Split(':')[1];
                    schemaSet.Add(schemaPair.Value, new XmlTextReader(GetStreamFromString(Tools.Resource.ResourceManager.GetString(resString))));
                }
                else
                    using (var reader = new XmlTextReader(schemaPair.Key)) schemaSet.Add(schemaPair.Value, reader);
            }
            bool errors = false;
            if (xmlDocument.Root.GetDefaultNamespace() == null || String.IsNullOrEmpty(xmlDocument.Root.GetDefaultNamespace().ToString()) ||
                !xmlDocument.Root.GetDefaultNamespace().ToString().Equals(fileAndURIPair[fileAndURIPair.Length - 1].Value))
                return false;
            xmlDocument.Validate(schemaSet, (o, e) =>
            {
                errors = true;
                Log.Error("{0}", e.Message);
            });
            if (errors && !AppConfig.getBoolValue("WRITEINVALIDXMLSTOFS", false))
            {
                String tempString = xmlDocument.ToString();
                if (tempString != null)
                {
                    int length = Math.Min(1000, tempString.Length);
                    Log.Debug("Head 1000: {0}", tempString.Substring(0, length));
                }
            }
            return !errors;
        }

        private static Stream GetStreamFromString(String s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public static String GetXMLType(XDocument xmlDocument, String xmlType, String path)
        {
            String rootnameSpace = xmlDocument.Root.GetDefaultNamespace().ToString();
            Dictionary<String, NameSpaceHandler> handlers = new Dictionary<String, NameSpaceHandler>();

            KeyValuePair<String, String> DatatypePair = new KeyValuePair<string, string>(path + "\\Datatypes.xsd", @"http://www.schemas.example/Datatypes");
            KeyValuePair<String, String> MachinePair = new KeyValuePair<string, string>(path + "\\Machine.xsd", @"http://www.schemas.example/Machine");
            KeyValuePair<String, String> VMStatePair = new KeyValuePair<string, string>(path + "\\VMState.xsd", @"http://www.schemas.example/VMState");
            KeyValuePair<String, String> ADPair = new KeyValuePair<string, string>(path + "\\AD.xsd", @"http://www.schemas.example/AD");
            KeyValuePair<String, String> InventoryPair = new KeyValuePair<string, string>(path + "\\Inventory.xsd", @"http://www.schemas.example/Inventory");
            KeyValuePair<String, String> MasterPair = new KeyValuePair<string, string>(path + "\\DNAMaster.xsd", @"http://www.schemas.example/DNAMaster");
            KeyValuePair<String, String> ObjectPair = new KeyValuePair<string, string>(path + "\\DNAObject.xsd", @"http://www.schemas.example/DNAObject");
            KeyValuePair<String, String> WSUSPair = new KeyValuePair<string, string>(path + "\\WSUS.xsd", @"http://www.schemas.example/WSUS");
            KeyValuePair<String, String> ExchangePair = new KeyValuePair<string, string>(path + "\\ExchangeData.xsd", @"http://www.schemas.example/ExchangeData");
            KeyValuePair<String, String> CSPPair = new KeyValuePair<string, string>(path + "\\CSP.xsd", @"http://www.schemas.example/CSP");
            KeyValuePair<String, String> ConsumptionsPair = new KeyValuePair<string, string>(path + "\\Consumptions.xsd", @"http://www.schemas.example/Consumptions");
            KeyValuePair<String, String> ComwareConfigPair = new KeyValuePair<string, string>(path + "\\ComwareConfig.xsd", @"http://www.schemas.example/ComwareConfig");
            KeyValuePair<String, String> ExchangeLicAttrPair = new KeyValuePair<string, string>(path + "\\ExchangeLicAttributes.xsd", @"http://www.schemas.example/Attributes");
            handlers.Add(@"http://www.schemas.example/Inventory", new NameSpaceHandler { Type = "IV", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, MachinePair, VMStatePair, ADPair, InventoryPair } });
            handlers.Add(@"http://www.schemas.example/DNAMaster", new NameSpaceHandler { Type = "MR", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, MasterPair } });
            handlers.Add(@"http://www.schemas.example/DNAObject", new NameSpaceHandler { Type = "OB", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, ObjectPair } });
            handlers.Add(@"http://www.schemas.example/WSUS", new NameSpaceHandler { Type = "WS", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, WSUSPair } });
            handlers.Add(@"http://www.schemas.example/ExchangeData", new NameSpaceHandler { Type = "EX", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, ExchangePair } });
            handlers.Add(@"http://www.schemas.example/CSP", new NameSpaceHandler { Type = "SP", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, CSPPair } });
            handlers.Add(@"http://www.schemas.example/Consumptions", new NameSpaceHandler { Type = "NS", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, ConsumptionsPair } });
            handlers.Add(@"http://www.schemas.example/ComwareConfig", new NameSpaceHandler { Type = "WA", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, ComwareConfigPair } });
            handlers.Add(@"http://www.schemas.example/Attributes", new NameSpaceHandler { Type = "AT", ValidationSet = new KeyValuePair<string, string>[] { DatatypePair, ExchangeLicAttrPair } });

            if (xmlType == null && handlers.ContainsKey(rootnameSpace))
            {
                NameSpaceHandler handler = handlers[rootnameSpace];
                if (verifyXML(xmlDocument, handler.ValidationSet))
                    xmlType = handler.Type;
            }
            if (xmlType == null)
                xmlType = customXSDs(xmlDocument, path + "\\CustomXSD\\",
                    new[] {
                        DatatypePair,
                        MachinePair,
                        VMStatePair,
                        ADPair,
                        InventoryPair,
                        MasterPair,
                        ObjectPair,
                        WSUSPair,
                        ExchangePair,
                        CSPPair,
                        ConsumptionsPair,
                        ComwareConfigPair,
                        ExchangeLicAttrPair });
            if (xmlType == null || (!xmlType.Equals("IV") && !xmlType.Equals("MR") && !xmlType.Equals("OB") && !xmlType.Equals("WS") && !xmlType.Equals("EX") && !xmlType.Equals("SP")
                && !xmlType.Equals("NS") && !xmlType.Equals("WA") && !xmlType.Equals("AT") && (!(xmlType.StartsWith("C") && xmlType.Length == 2))))
                xmlType = null;
            return xmlType;
        }

        private static String customXSDs(XDocument xmlDocument, String path, params KeyValuePair<String, String>[] schemaPairs)
        {
            if (xmlDocument == null || path == null || !Directory.Exists(path) || schemaPairs == null || schemaPairs.Length == 0)
                return null;
            String nsPath = path + "CustomXsdNS.dat";
            if (!File.Exists(nsPath))
            {
                Log.Debug("NS-File not found {0}", nsPath);
                return null;
            }
            String defPath = path + "CustomXsdDef.dat";
            if (!File.Exists(defPath))
            {
                Log.Debug("Def-File not found {0}", defPath);
                return null;
            }
            //only first time. from now all custom-schemas added to ConcurrentDictionary
            if (CustomNameSpaces.IsEmpty)
                foreach (KeyValuePair<String, String> item in schemaPairs)
                    if (CustomNameSpaces.TryAdd(Path.GetFileName(item.Key), item))
                        Log.Debug("{0} added", Path.GetFileName(item.Key));
            //check if only default-schemas  in ConcurrentDictionary
            if (CustomNameSpaces.Count <= schemaPairs.Length)
                foreach (String line in File.ReadAllLines(nsPath))
                    if (!String.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                    {
                        String[] lineParts = line.Split('=');
                        if (lineParts.Length == 2)
                        {
                            var key = lineParts[0];
                            var val = lineParts[1];
                            KeyValuePair<String, String> customPair = new KeyValuePair<string, string>(path + key, val);
                            if (CustomNameSpaces.TryAdd(Path.GetFileName(customPair.Key), customPair))
                                Log.Debug("{0} added", Path.GetFileName(customPair.Key));
                        }
                    }
            foreach (String defCustomKey in File.ReadAllLines(defPath))
                if (!String.IsNullOrWhiteSpace(defCustomKey) && !defCustomKey.StartsWith("#"))
                {
                    String[] defCustomKeySplit = defCustomKey.Split('=');
                    if (defCustomKeySplit.Length == 2)
                    {
                        Char currDefKeyIndex = defCustomKeySplit[0].ToCharArray()[0];
                        String[] defCustomNS = defCustomKeySplit[1].Split(';');
                        KeyValuePair<String, String>[] customPairs = new KeyValuePair<string, string>[defCustomNS.Length];
                        for (int i = 0; i < defCustomNS.Length; i++)
                            CustomNameSpaces.TryGetValue(defCustomNS[i], out customPairs[i]);
                        if (customPairs.All(p => p.Key != null) && verifyXML(xmlDocument, customPairs))
                            return "C" + currDefKeyIndex;
                    }
                }
            return null;
        }
    }

    public class NameSpaceHandler
    {
        public String Type { get; set; }
        public KeyValuePair<String, String>[] ValidationSet { get; set; }
    }

    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

}

namespace Tools.Consumption
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.schemas.example/Consumptions")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.schemas.example/Consumptions", IsNullable = false)]
    public class Consumptions
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Consumption")]
        public ConsumptionsConsumption[] Consumption { get; set; }

        public static String GetStringFromConsumptions(Consumptions consumptions)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Consumptions));
            using (var textWriter = new Utf8StringWriter())
            {
                xmlSerializer.Serialize(textWriter, consumptions);
                return textWriter.ToString();
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.schemas.example/Consumptions")]
    public class ConsumptionsConsumption
    {
        private ConsumptionsConsumptionItem[] itemField;

        private string srcField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Item")]
        public ConsumptionsConsumptionItem[] Item
        {
            get
            {
                return this.itemField;
            }
            set
            {
                this.itemField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Src
        {
            get
            {
                return this.srcField;
            }
            set
            {
                this.srcField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.schemas.example/Consumptions")]
    public class ConsumptionsConsumptionItem
    {
        private string idField;

        private decimal qtyField;

        private string qtyTypeField;

        private string grp1Field;

        private string grp2Field;

        private string grp3Field;

        private string grp4Field;

        private string grp5Field;

        private System.DateTime timeStampField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal Qty
        {
            get
            {
                return this.qtyField;
            }
            set
            {
                this.qtyField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string QtyType
        {
            get
            {
                return this.qtyTypeField;
            }
            set
            {
                this.qtyTypeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Grp1
        {
            get
            {
                return this.grp1Field;
            }
            set
            {
                this.grp1Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Grp2
        {
            get
            {
                return this.grp2Field;
            }
            set
            {
                this.grp2Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Grp3
        {
            get
            {
                return this.grp3Field;
            }
            set
            {
                this.grp3Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Grp4
        {
            get
            {
                return this.grp4Field;
            }
            set
            {
                this.grp4Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token")]
        public string Grp5
        {
            get
            {
                return this.grp5Field;
            }
            set
            {
                this.grp5Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeStamp
        {
            get { return DateTimeTools.DateTimeToXMLString(timeStampField); }
            set { /* do nothing */ }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public System.DateTime Time
        {
            get
            {
                return this.timeStampField;
            }
            set
            {
                this.timeStampField = value;
            }
        }
    }
}
