/*
 * Builds a path in the application's base directory by appending FileName and then each of
 * moreNames. A backslash goes between two parts only when the text so far doesn't end with one and
 * the next part doesn't start with one. For example, base "C:\app\" with "cfg" and "a.txt" gives
 * "C:\app\cfg\a.txt".
 */
using System;
using System.Reflection;
using System.IO;
using Log;

namespace Tools
{
    public class PathTools
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns current Path and given Filename with added '\\' when missing in Parameterstrings
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public static string getExecutionPath(string FileName = null, params string[] moreNames)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            if(path != null && !path.EndsWith("\\")) {
                if(FileName == null || !FileName.StartsWith("\\")) {
                    path += "\\";
                }
            }
            if(FileName != null) path += FileName;
            foreach(string name in moreNames) {
                if(path != null && !path.EndsWith("\\")) {
                    if(name == null || !name.StartsWith("\\")) {
                        path += "\\";
                    }
                }
                // A null name adds no text but can still leave a trailing backslash from the step
                // above.
                if(name != null) path += name;
            }

            return path;
        }

    }
}
