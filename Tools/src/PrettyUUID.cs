/*
 * Rewrites a UUID string: dashes are removed and the hex text is cut into two-character pairs. The
 * pair order is reversed within the first three groups (pairs 3 to 0, 5 to 4, 7 to 6), while the
 * last two groups keep their order. For example, "00112233-4455-6677-8899-AABBCCDDEEFF" becomes
 * "33221100-5544-7766-8899-AABBCCDDEEFF".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Log;

namespace Tools
{
    /// <summary>
    /// Introduced for conversion cpl UUID
    /// </summary>
    public class PrettyUUID
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        ///Convert UUID string to Pretty UUID format
        public static string ConvertToPrettyUUID(string UUID)
        {
            if(string.IsNullOrWhiteSpace(UUID)) return null;
            try
            {
                UUID = UUID.Replace("-", "");
                char[] UUIDChars = UUID.ToCharArray();
                List<string> UUIDSequences = new List<string>();
                string sequence = string.Empty;
                for (int i = 1; i < UUIDChars.Length + 1; i++)
                {
                    sequence += UUIDChars[i-1].ToString();
                    if (i % 2 == 0)
                    {
                        UUIDSequences.Add(sequence);
                        // Setting null is harmless because the next += treats null as an empty
                        // string; a trailing odd character never forms a pair and is dropped.
                        sequence = null;
                    }
                }
                string[] UUidSeq = UUIDSequences.ToArray();
                // Fewer than 16 pairs throws here; the error is logged and the dash-free input is
                // returned as it is.
                UUID = UUidSeq[3] + UUidSeq[2] + UUidSeq[1] + UUidSeq[0] + "-" + UUidSeq[5] + UUidSeq[4] + "-" + UUidSeq[7] + UUidSeq[6] + "-" + UUidSeq[8] + UUidSeq[9] + "-" + UUidSeq[10] + UUidSeq[11] + UUidSeq[12] + UUidSeq[13] + UUidSeq[14] + UUidSeq[15];
            }
            catch (Exception ex)
            {
                Log.Error("Error while converting to PrettyUUID", ex);
            }
            return UUID;
        }
    }
}
