/*
 * Splits a string at the first occurrence of a character and returns either side.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Tools
{
    public class IndexOf
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        public static string DoIndexOf(string value, char indexer, int returnIndex = 0)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    return String.Empty;
                }

                // Without the character, the whole value is returned whatever returnIndex is.
                if (!value.Contains(indexer))
                {
                    return value;
                }

                 // There are at most two parts. For "a=b=c" and '=', index 0 gives "a" and index 1
                 // gives "b=c". Any other index throws, is logged, and yields an empty string.
                 string[] parts = value.Split(new char[] { indexer}, 2);

                if (parts[returnIndex] != null)
                {
                    return parts[returnIndex];
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: {0} on looking for the index {1} in {2}", e.InnerException, indexer, value);
            }
            return String.Empty;
        }
    }
}
