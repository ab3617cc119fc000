/*
 * Copies a stream from its current position to its end, in 16 KB reads, into a new byte array; an
 * empty stream gives an empty array and the input stays open.
 */
using System.IO;

using Log;

namespace Tools
{
    public class StreamTools
    {
        public static byte[] StreamToByteArray(Stream input)
        {
            byte[] readBuffer = new byte[16 * 1024];

            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(readBuffer, 0, readBuffer.Length)) > 0)
                {
                    ms.Write(readBuffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        
    }
}
