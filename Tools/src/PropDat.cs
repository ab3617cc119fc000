/*
 * Holds the lines of a key=value property file in memory, by default cpl24prop.dat in the Windows
 * folder unless a non-blank path is given. Read loads the file, or starts an empty list when it is
 * missing, and logs then rethrows read errors. Add, Remove and RemoveAll change only the list, and
 * Write saves it back. Remove and RemoveAll can also drop the same keys from AppConfig through
 * remoteKVP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Log;

namespace Tools
{
	public class PropDat
	{

        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        private string path = System.Environment.ExpandEnvironmentVariables("%WINDIR%\\cpl24prop.dat");

        /// <summary>
        /// Null until Read runs, so every other member depends on Read having been called first.
        /// </summary>
        List<string> CPL24PropDat;

        public PropDat(string vpath = null)
        {
            if (!string.IsNullOrWhiteSpace(vpath))
            {
                path = vpath;
            }
        }

        /// <summary>
        /// Read everything
        /// </summary>
        public void Read()
        {
            if(File.Exists(path)){
                try
                {
                    CPL24PropDat = new List<string>(File.ReadAllLines(path));
                }
                catch(Exception e)
                {
                    Log.Error("Error on Reading the CPL24prop.dat at {0}. Error: {1}", path, e.Message);
                    throw;
                }
            }
            else
            {
                Log.Info("CPL24prop.dat didn't exist under {0}", path);
                CPL24PropDat = new List<string>();    
            }
        }

        /// <summary>
        /// Write everything
        /// </summary>
        public void Write()
        {
            // Blank lines are dropped on save, so a Read and Write round trip removes empty lines
            // from the file.
            File.WriteAllLines(path, CPL24PropDat.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray());
        }

        /// <summary>
        /// Adds a key/value pair
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public void Add(string key, string value)
        {
            try
            {
                // No duplicate check: adding the same pair twice stores two lines, and Remove
                // later takes out only one of them.
                CPL24PropDat.Add(string.Format("{0}={1}", key, value));
            }
            catch (Exception e)
            {
                Log.Error("Error on adding the key{0} value{1} to cpl24prop.dat. {2}", key, value, e.Message);
            }
        }

        /// <summary>
        /// Removed a key/value pair
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public void Remove(string key, string value, bool RemDict)
        {     
            try
            {
                if(RemDict) AppConfig.remoteKVP(key);
                // Only a line exactly equal to "key=value" is removed, and only its first
                // occurrence; a line with another value for the key stays.
                CPL24PropDat.Remove(string.Format("{0}={1}", key, value));
            }
            catch(Exception e)
            {
                Log.Error("Error on removing the key{0} value{1} to cpl24prop.dat. {2}", key, value, e.Message);
            }
        }

        /// <summary>
        /// Removes All key/value pair
        /// </summary>
        public void RemoveAll(bool RemDict)
        {
            try
            {
                if (RemDict)
                {
                    foreach (string s in CPL24PropDat)
                    {
                        if (!String.IsNullOrWhiteSpace(s))
                        {
                            // The key is the text before the first '='; for example, "a=b=c"
                            // yields key "a".
                            string[] keyValue = s.Split('=');
                            if (keyValue != null && keyValue.Length > 0 && !string.IsNullOrWhiteSpace(keyValue[0])) AppConfig.remoteKVP(keyValue[0]);   
                        }
                    }
                }
                // The list is cleared even when RemDict is false; if remoteKVP throws partway
                // through, the catch runs and the list keeps its lines.
                CPL24PropDat = new List<string>();
                
            }
            catch (Exception e)
            {
                Log.Error("Error on removing everything from the cpl24prop.dat.{0}", e.Message);
            }
        }
	}
}
