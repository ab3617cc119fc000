/*
 * Queries WMI's Win32_Bios class for the serial number and returns it trimmed. It returns an empty
 * string when the value is absent or the query fails, and the failure is logged only at debug
 * level.
 */
using System;
using System.Linq;
using Log;
using System.Reflection;

namespace Tools
{
  public class BiosSerialNumber
  {
    static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType, null);

    public static String Get()
    {
      try
      {
        using var searcher = new System.Management.ManagementObjectSearcher("select SerialNumber from Win32_Bios");
        using var results = searcher.Get();
        // First throws InvalidOperationException when no rows come back. The catch below handles
        // it, so the method returns an empty string.
        using var result = results.Cast<System.Management.ManagementObject>().First();
        if (result == null) return string.Empty;
        var properties = result.Properties;
        if (properties == null) return string.Empty;
        foreach (System.Management.PropertyData property in properties)
        {
          if (property.Name.Equals("SerialNumber"))
          {
            if (property.Value != null) {
              return property.Value.ToString().Trim();
            }
          }
        }
      }
      catch (Exception ex) { 
        Log.Debug("Error on Reading the Bios Guid. {0}", ex.Message);
      }
      return string.Empty;
    }


  }
}
