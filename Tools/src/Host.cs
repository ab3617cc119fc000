/*
 * Identifies the machine. getHostUUID asks WMI for the hardware UUID in
 * Win32_ComputerSystemProduct, and getHostID joins that UUID with the machine and domain names.
 */
using System;
using System.Reflection;

namespace Tools
{
    public class Host
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        public static string getHostID()
        {
            // For example, UUID U, machine HOST and domain CORP give "U__HOST.CORP"; when no UUID
            // is found, the default passed here is used in its place.
            return getHostUUID("00000000-0000-0000-0000-000000000000") + "__" + Environment.MachineName + "." + Environment.UserDomainName;
        }

        public static string getHostUUID(string defaultValue = "00000000-0000-0000-0000-000000000000")
        {
            try
            {
                string machineName = "localhost";
                var connection = new System.Management.ConnectionOptions();
                var scope = new System.Management.ManagementScope(string.Format("\\\\{0}\\root\\CIMV2", machineName), connection);
                //Make the connection
                scope.Connect();
                //Query system for the hardware UUID
                var query = new System.Management.ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var searcher = new System.Management.ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();

                // The first object with a non-null UUID wins. If none has one, or if connecting or
                // querying throws (logged only at Debug), defaultValue is returned.
                foreach (var m in results)
                {
                    using var mo = m as System.Management.ManagementObject;
                    var ret = mo.Properties["UUID"].Value;
                    if (ret != null)
                    {
                        return ret.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug("Error: {0}", e);
            }
            return defaultValue;
        }
    }
}
