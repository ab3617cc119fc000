/*
 * Reads connection strings from the application configuration. When a name is not found, it adds a
 * sample entry named OracleReferenceSystem to the executable's .config file and saves it, unless
 * that entry is already there. GetConnectionStringByName lets errors from that write reach its
 * caller, while GetConnectionSettingByName swallows them and uses DefaultDBConName when the name
 * is null. ListDBConnections returns the names of the entries whose provider is
 * System.Data.OracleClient.
 */
using System;
using System.Configuration;

namespace Tools
{
    public class ServiceConfig
    {
        /// <summary>
        /// Read once, when the class is first used; later changes to the setting are not seen.
        /// </summary>
        public static readonly string defaultConnName = AppConfig.getStringValue("DefaultDBConName");
        public static string GetConnectionStringByName(string name)
        {
            string returnValue = null;
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings != null)
            {
                returnValue = settings.ConnectionString;
            }
            else
            {
				// returnValue stays null even after this write, since the saved entry is not read
				// back in this call.
				WriteConnectionConfig();
            }
            return returnValue;
        }

        public static ConnectionStringSettings GetConnectionSettingByName(string name)
        {
            name = name ?? defaultConnName;
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings != null) return settings;

            try
            {
                WriteConnectionConfig();
            }
            catch (Exception) { }

            return null;
        }

        private static void WriteConnectionConfig()
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var connectionStSection = config.GetSection("connectionStrings") as ConnectionStringsSection;
            // The sample is added once; adding it again would fail.
            if (connectionStSection.ConnectionStrings["OracleReferenceSystem"] != null) return;
            var testconn = new ConnectionStringSettings();
            testconn.ConnectionString = "Data Source=DEV;User Id=DC;Password=<password>;";
            testconn.Name = "OracleReferenceSystem";
            testconn.ProviderName = "System.Data.OracleClient";
            connectionStSection.ConnectionStrings.Add(testconn);
            // Removes any protected-configuration encryption from the section, so the saved file
            // holds the connection strings in plain text.
            connectionStSection.SectionInformation.UnprotectSection();
            config.Save();
        }
        public static string[] ListDBConnections()
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (ConnectionStringSettings conn in ConfigurationManager.ConnectionStrings)
            {
                // The provider name must match exactly, including case.
                if (conn != null && !string.IsNullOrWhiteSpace(conn.Name) && conn.ProviderName != null && conn.ProviderName.Equals("System.Data.OracleClient"))
                {
                    list.Add(conn.Name);
                }
            }
            return list.ToArray();
        }
    }
}
