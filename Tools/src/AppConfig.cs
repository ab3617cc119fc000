/*
 * Reads application settings from appSettings and lets key=value lines from the file named by
 * MyINIFileName override them. The override applies when the UseMyINI setting is true or after
 * setUseMyIni has been called. The file is loaded lazily into one shared concurrent dictionary
 * under a lock on the Log field. AddOrUpdate and remoteKVP change that same dictionary at run
 * time. The typed getters fetch a string through getStringValue and then parse it.
 */
using Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Tools
{
  public static class AppConfig
  {
    static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType, null);
    /// <summary>
    /// This runs during static initialization, while useMyIni still holds its default of false, so
    /// this first lookup reads only appSettings.
    /// </summary>
    static volatile bool useMyIni = AppConfig.getBoolValue("UseMyINI", false);
    static ConcurrentDictionary<String, String> myIniDict = null;

    public static string MyINIFileName = PathTools.getExecutionPath("my.ini", new string[0]);

    public static void setUseMyIni()
    {
      useMyIni = true;
    }
    public static void AddOrUpdate(string key, string value)
    {
      // my.ini is loaded first, or the values added here would keep it from ever being read.
      initMyini(key, null);
      if (myIniDict == null)
      {
        lock (Log)
        {
          if (myIniDict == null)
          {
            myIniDict = new ConcurrentDictionary<String, String>();
          }
        }
      }

      myIniDict[key] = value;
    }

    public static string getStringValue(string key, string defaultValue = null)
    {
      var ret = ConfigurationManager.AppSettings[key];

      ret = initMyini(key, ret);

      return ret != null ? ret : defaultValue;
    }

    /// <summary>
    /// Returns the my.ini value for the key if one exists, otherwise the value passed in. The
    /// check, lock and check again ensure the file is read at most once. If the file does not
    /// exist, the dictionary stays null and the existence check is repeated on each later call.
    /// </summary>
    private static string initMyini(string key, string ret)
    {
      if (!useMyIni) return ret;

      if (myIniDict == null)
      {
        lock (Log)
        {
          string myIni = Environment.ExpandEnvironmentVariables(MyINIFileName);
          if (myIniDict == null && File.Exists(myIni))
          {
            Log.Info("Load {0}", myIni);
            myIniDict = new ConcurrentDictionary<String, String>();
            foreach (string line in File.ReadLines(myIni))
            {
              if (!line.StartsWith("#") && !String.IsNullOrWhiteSpace(line) && line.Contains("="))
              {
                // Only the first '=' separates key from value, so "a=b=c" stores key "a" with
                // value "b=c". The key is not trimmed, and TryAdd keeps the first line when a key
                // appears twice.
                var tokens = line.Split('=');

                myIniDict.TryAdd(tokens[0], String.Join("=", tokens, 1, tokens.Length - 1));
              }
            }
          }
        }
      }

      if (myIniDict != null)
        if (myIniDict.ContainsKey(key))
        {
          return myIniDict[key];
        }

      return ret;
    }

    public static int getIntValue(string key, int valueIfKeyNotExists)
    {
      var value = getStringValue(key, null);
      value = initMyini(key, value);

      // A missing key and a non-numeric value both give valueIfKeyNotExists.
      return value != null ? (int.TryParse(value, out var result) ? result : valueIfKeyNotExists) : valueIfKeyNotExists;
    }

    public static int getIntValue(string key)
    {
      var value = getStringValue(key, null);
      value = initMyini(key, value);

      // raiseError always throws, so an unparsed default of 0 is never returned.
      if (value == null) raiseError(key, "int");

      if (!int.TryParse(value, out var result)) raiseError(key, "int");

      return result;
    }

    public static bool getBoolValue(string key, bool valueIfKeyNotExists = false)
    {
      var value = getStringValue(key, null);
      value = initMyini(key, value);

      // Only "true", in any letter case, counts as true. "1" or "yes" give false, not the default.
      return value != null ? value.Equals("true", StringComparison.CurrentCultureIgnoreCase) : valueIfKeyNotExists;
    }

    private static void raiseError(string key, string type)
    {
      var ex = new ArgumentException(string.Format("The key {0} was not found or is not an valid {1} value.", key, type));
      Log.Error("Error: ", ex);
      throw ex;
    }

    /// <summary>
    /// Removes the key from the my.ini dictionary only, so any appSettings value for that key
    /// becomes visible again.
    /// </summary>
    public static void remoteKVP(String Key)
    {
      if (myIniDict == null) return;

      String value;

      myIniDict.TryRemove(Key, out value);
    }
  }
}
